/*
 * Clients of this program's Ixtano service: GET MenuUrl and GET OrganizationUrl, each with
 * "Authorization: Bearer {token}", answer JSON arrays. Both are cached for a minute under URL and
 * token; a failure is logged, gives an empty list and is not cached.
 */
namespace Clients.Ixtano.Clients
{
    using Common;
    using Interfaces;
    using LazyCache;
    using Models;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Shared by both clients. GetList does the cached GET, and Config is open to subclasses so
    /// each can pick its own URL and token.
    /// </summary>
    public abstract class IxtanoClientBase
    {
        protected readonly IIxtanoConfig Config;
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;

        protected IxtanoClientBase(IIxtanoConfig config, ILogger logger, IAppCache appCache)
        {
            Config = config;
            _logger = logger;
            _appCache = appCache;
        }

        protected IReadOnlyList<T> GetList<T>(string url, string token)
            where T : class
        {
            try
            {
                // The key joins the element type, URL and token, e.g.
                // Ixtano.ProductDto|{MenuUrl}|{MenuToken}, so a changed token or URL misses the
                // cache. Null entries of the JSON array are dropped before caching, and the expiry
                // is absolute, one minute after the call.
                return _appCache.GetOrAdd($"Ixtano.{typeof(T).Name}|{url}|{token}",
                    () => JsonHttp.GetWithBearer<List<T>>(url, token).Where(item => item != null).ToList(), DateTimeOffset.Now.AddMinutes(1));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ixtano {Url}: {Error}", url, ex.Message);
                return new List<T>();
            }
        }
    }

    public class MenuItemsClient : IxtanoClientBase, IMenuItemsClient
    {
        public MenuItemsClient(IIxtanoConfig config, ILogger logger, IAppCache appCache)
            : base(config, logger, appCache)
        {
        }

        public IReadOnlyList<ProductDto> GetMenuItems() => GetList<ProductDto>(Config.MenuUrl, Config.MenuToken);

        /// <summary>
        /// Linear search over the cached menu. The result is null both when the id is absent and
        /// when the menu could not be fetched; the caller cannot tell these apart.
        /// </summary>
        public ProductDto GetProduct(Guid productId) => GetMenuItems().FirstOrDefault(product => product.Id == productId);
    }

    public class OrganizationClient : IxtanoClientBase, IOrganizationClient
    {
        public OrganizationClient(IIxtanoConfig config, ILogger logger, IAppCache appCache)
            : base(config, logger, appCache)
        {
        }

        public IReadOnlyList<OrganizationDto> GetOrganizations() => GetList<OrganizationDto>(Config.OrganizationUrl, Config.OrganizationToken);

        public OrganizationDto GetOrganization(string terminalId)
        {
            // Both sides are trimmed and compared ignoring case, so " T1 " matches "t1".
            // Organizations with null TerminalIds are skipped, and the first match wins. A null
            // terminalId throws as soon as any id is compared.
            return GetOrganizations().FirstOrDefault(organization =>
                organization.TerminalIds?.Any(id => string.Equals(id?.Trim(), terminalId.Trim(), StringComparison.OrdinalIgnoreCase)) == true);
        }
    }
}
