/*
 * Registers the plugin's services in Ninject: a singleton cache, the Front API objects exposed by
 * PluginContext, a singleton view session, config objects, and the Click, PayMe and Ixtano
 * clients. Bindings without a scope are transient, so each resolution runs the factory again.
 * Config bindings go through the shared cache, so a loaded config is reused until its one-minute
 * expiry. Client bindings are singletons built from the configs and the cache obtained through
 * PluginContext.
 */
using Awesome.Iiko.ViewSession;
using Awesome.Iiko.ViewSession.Enums;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Clients.Click.Clients;
using Clients.Click.Interfaces;
using Clients.Click.Models;
using Clients.PayMe.Clients;
using Clients.PayMe.Interfaces;
using Clients.PayMe.Models;
using LazyCache;
using Ninject.Modules;
using Plugin.Ixtano.App.Helpers.Config;
using Plugin.Ixtano.App.Interfaces;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class PluginContextModule : NinjectModule
    {
        /// <inheritdoc/>
        public override void Load()
        {
            // One CachingService instance is shared by every resolution, so cached entries survive
            // between requests.
            Bind<IAppCache>().ToMethod(context => new CachingService()).InSingletonScope();
            #region Bind Front.Api

            // No scope is given, so each resolution reads the current PluginContext property
            // rather than keeping an earlier value.
            Bind<Resto.Front.Api.ILog>().ToMethod(context => Resto.Front.Api.PluginContext.Log);
            // Because this binding is transient, every resolution of ICredentials calls
            // AuthenticateByPin again.
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
            Bind<IServiceProvider>().ToMethod(context => Resto.Front.Api.PluginContext.Services);
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => Resto.Front.Api.PluginContext.Integration);

            #endregion

            Kernel.Bind<IViewSession>()
                .ToMethod(context => new ViewSession(ProcessAttachingType.WpfAppForPlugin)).InSingletonScope();

            #region Bind Config

            // GetOrAdd runs IxtanoPluginConfigHelper.Load only when the cache has no entry under
            // this key. The expiry is absolute, one minute after insertion, so the first
            // resolution after that reloads the config.
            Kernel.Bind<IIxtanoPluginConfig>().ToMethod(context =>
                PluginContext.AppCache.GetOrAdd(nameof(IxtanoPluginConfig), IxtanoPluginConfigHelper.Load, DateTimeOffset.Now.AddMinutes(1)));

            #endregion

            // These helpers only register bindings; their factories run at resolution time, so the
            // order of these calls does not affect what the factories see.
            ClickServicesLoad();
            PayMeServicesLoad();
            IxtanoServicesLoad();
        }

        private void ClickServicesLoad()
        {
            #region Bind ClickClients

            Kernel.Bind<IClickConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd(nameof(ClickConfig),
                ClickConfigHelper.Load, DateTimeOffset.Now.AddMinutes(1)));

            // The client is created once, on first resolution, with the config
            // PluginContext.ClickConfig returns at that moment.
            Kernel.Bind<IMerchantClient>()
                .ToMethod(context => new MerchantClient(PluginContext.ClickConfig, Log.Logger, PluginContext.AppCache)).InSingletonScope();

            #endregion
        }

        private void PayMeServicesLoad()
        {
            #region Bind PayMeClients

            Kernel.Bind<IPayMeConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd(nameof(PayMeConfig),
                PayMeConfigHelper.Load, DateTimeOffset.Now.AddMinutes(1)));

            // Built once on first resolution, with the PayMe config returned at that moment.
            Kernel.Bind<IReceiptClient>()
                .ToMethod(context => new ReceiptClient(PluginContext.PayMeConfig, Log.Logger, PluginContext.AppCache)).InSingletonScope();

            #endregion
        }

        private void IxtanoServicesLoad()
        {
            #region Bind IxtanoClients

            Kernel.Bind<IIxtanoConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd(nameof(IxtanoConfig),
                IxtanoConfigHelper.Load, DateTimeOffset.Now.AddMinutes(1)));

            // Built once on first resolution; this client and the organization client below both
            // take the Ixtano config returned at their creation.
            Kernel.Bind<IMenuItemsClient>()
                .ToMethod(context => new MenuItemsClient(PluginContext.IxtanoConfig, Log.Logger, PluginContext.AppCache)).InSingletonScope();

            Kernel.Bind<IOrganizationClient>()
                .ToMethod(context => new OrganizationClient(PluginContext.IxtanoConfig, Log.Logger, PluginContext.AppCache)).InSingletonScope();

            #endregion
        }

    }
}
