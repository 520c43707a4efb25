/*
 * Adds three buttons to the plugins menu, each opening a configurator view for PayMe, Click or
 * Ixtano through the plugin's view session. Each view gets the view manager supplied by the button
 * callback; the receipt printer argument is ignored. All registrations are kept in one composite,
 * so disposing the handler removes the buttons together. Errors while opening a view are logged
 * and not rethrown to the host.
 */
namespace Plugin.Ixtano.App.Handlers
{
    using System;
    using System.Reactive.Disposables;
    using System.Windows;

    public sealed class PluginButtonsHandler : IDisposable
    {
        readonly IDisposable _subscription;

        internal PluginButtonsHandler()
        {
            // Order here is the order the buttons are registered in the menu.
            _subscription = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор PayMe", OpenPayMeConfigurator),
                PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор Click", OpenClickConfigurator),
                PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор Ixtano", OpenIxtanoConfigurator),
            };
        }

        private void OpenClickConfigurator((Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IReceiptPrinter _) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => Wpf.Views.Configs.ClickConfiguratorView.Generator(arg.viewManager));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        private void OpenPayMeConfigurator((Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IReceiptPrinter _) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => Wpf.Views.Configs.PayMeConfiguratorView.Generator(arg.viewManager));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        private void OpenIxtanoConfigurator((Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IReceiptPrinter _) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => Wpf.Views.Configs.IxtanoConfiguratorView.Generator(arg.viewManager));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
