/*
 * Stand-in for the outside Ixtano service: the menu (GET /api/menu) and the organizations
 * (GET /api/organizations), JSON arrays, each checking its own bearer token. The start and the
 * tests set the products and organizations it serves.
 */
namespace Stubs.Servers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    public class IxtanoProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Ikpu { get; set; }
        public long Units { get; set; }
        public string PackageCode { get; set; }
    }

    public class IxtanoOrganization
    {
        public string Inn { get; set; }
        public string Name { get; set; }
        /// <summary>Ids of the host terminals it serves.</summary>
        public List<string> TerminalIds { get; set; } = new List<string>();
    }

    public class IxtanoServer : StandInServer
    {
        private List<IxtanoProduct> _menu = new List<IxtanoProduct>();
        private List<IxtanoOrganization> _organizations = new List<IxtanoOrganization>();

        public IxtanoServer(string menuToken = "ixtano-menu-token", string organizationToken = "ixtano-organization-token")
        {
            MenuToken = menuToken;
            OrganizationToken = organizationToken;
        }

        public string MenuToken { get; }
        public string OrganizationToken { get; }
        public string MenuUrl => BaseUrl + "/api/menu";
        public string OrganizationUrl => BaseUrl + "/api/organizations";

        public void SetMenu(IEnumerable<IxtanoProduct> products)
        {
            lock (Sync)
                _menu = products.ToList();
        }

        public void SetOrganizations(IEnumerable<IxtanoOrganization> organizations)
        {
            lock (Sync)
                _organizations = organizations.ToList();
        }

        protected override (int Status, string Text, string ContentType) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var menu = path == "/api/menu";
            if (request.HttpMethod != "GET" || (!menu && path != "/api/organizations"))
                return Json(404, new { error = "Not found" });
            if (request.Headers["Authorization"] != "Bearer " + (menu ? MenuToken : OrganizationToken))
                return Json(401, new { error = "Invalid token" });

            return menu
                ? Json(200, _menu.Select(p => new { id = p.Id, name = p.Name, ikpu = p.Ikpu, units = p.Units, package_code = p.PackageCode }))
                : Json(200, _organizations.Select(o => new { inn = o.Inn, name = o.Name, terminal_ids = o.TerminalIds ?? new List<string>() }));
        }
    }
}
