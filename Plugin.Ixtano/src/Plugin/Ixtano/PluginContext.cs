/*
 * Gives static access to the plugin's services through a Ninject kernel built from
 * PluginContextModule when the class is first used. Each property asks the kernel again on every
 * read and stores nothing. After SetModule or ResetModule, later reads follow the new bindings.
 * Whether two reads return the same instance depends on the module's scoping.
 */
using System;
using Awesome.Iiko.ViewSession;
using Clients.Ixtano.Interfaces;
using Clients.Click.Interfaces;
using Clients.PayMe.Interfaces;
using LazyCache;
using Ninject;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using ILog = Resto.Front.Api.ILog;

namespace Plugin.Ixtano
{
    public static class PluginContext
    {
        /// <summary>
        /// This field is set during type initialization, so an exception thrown while building the
        /// module surfaces as a TypeInitializationException on first access to any member.
        /// </summary>
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());

        /// <summary>
        /// Every service property below goes through this getter, so they all resolve against
        /// whichever module the controller holds at the time of the read.
        /// </summary>
        public static IKernel Kernel => Controller.Kernel;

        public static ILog IikoLogger => Kernel.Get<ILog>();

        public static IAppCache AppCache => Kernel.Get<IAppCache>();

        public static ICredentials Credentials => Kernel.Get<ICredentials>();

        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();

        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();

        public static IOperationService Operations => Kernel.Get<IOperationService>();

        public static INotificationService Notifications => Kernel.Get<INotificationService>();

        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();

        public static IViewSession ViewSession => Kernel.Get<IViewSession>();

        public static IMerchantClient MerchantClient => Kernel.Get<IMerchantClient>();

        public static IReceiptClient ReceiptClient => Kernel.Get<IReceiptClient>();

        public static IOrganizationClient OrganizationClient => Kernel.Get<IOrganizationClient>();
        public static IMenuItemsClient MenuItemsClient => Kernel.Get<IMenuItemsClient>();

        public static IClickConfig ClickConfig => Kernel.Get<IClickConfig>();

        public static IPayMeConfig PayMeConfig => Kernel.Get<IPayMeConfig>();

        public static IIxtanoConfig IxtanoConfig => Kernel.Get<IIxtanoConfig>();

        public static IIxtanoPluginConfig IxtanoPluginConfig => Kernel.Get<IIxtanoPluginConfig>();

        public static void ResetModule()
        {
            Controller.ResetModule();
        }

        /// <summary>
        /// Only reads made after the swap see the new bindings; objects callers already obtained
        /// are still the ones they hold.
        /// </summary>
        public static void SetModule(Ninject.Modules.NinjectModule module)
        {
            Controller.SetModule(module);
        }

        public static void Initialize()
        {
        }
    }
}
