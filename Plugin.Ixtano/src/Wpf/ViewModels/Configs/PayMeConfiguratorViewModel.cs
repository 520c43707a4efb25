/*
 * Exposes the PayMe settings model to its view. Each property forwards to the typed Model with a
 * fallback when none is attached: the plugin default for the wait time and None for the single
 * access status. The commands are bound to the model's check, save and validation methods, plus a
 * close command.
 */
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Enums;
using Plugin.Ixtano.App.Wpf.Models.Configs;

namespace Plugin.Ixtano.App.Wpf.ViewModels.Configs
{
    internal sealed class PayMeConfiguratorViewModel : BaseViewModel
    {
        /// <summary>
        /// Hides base.Model and returns null when the stored model has a different type.
        /// </summary>
        public new PayMeConfiguratorModel Model => base.Model as PayMeConfiguratorModel;

        public string Server
        {
            get => Model?.Server;
            set => Model.Server = value;
        }

        public string CashRegisterId
        {
            get => Model?.CashRegisterId;
            set => Model.CashRegisterId = value;
        }

        public string CashRegisterPassword
        {
            get => Model?.CashRegisterPassword;
            set => Model.CashRegisterPassword = value;
        }

        public int WaitingForPaymentInMinutes
        {
            // Falls back to the plugin-wide default wait time when there is no model.
            get => Model?.WaitingForPaymentInMinutes ?? IxtanoPluginConfig.Default.WaitingForPaymentInMinutes;
            set => Model.WaitingForPaymentInMinutes = value;
        }

        public AccessStatus Access
        {
            get => Model?.Access ?? AccessStatus.None;
            set => Model.Access = value;
        }

        /// <summary>
        /// The check and apply commands are rebuilt on every read from the current Model's methods.
        /// </summary>
        public RelayCommand CheckAccessCommand =>
            new RelayCommand(Model.CheckAccess, Model.CanCheckAccess);

        public RelayCommand ApplyCommand =>
            new RelayCommand(Model.ConfigSave, Model.CanConfigSave);

        public RelayCommand CloseCommand =>
            new RelayCommand(Window.Close);

        public PayMeConfiguratorViewModel()
        {
            base.Model = new PayMeConfiguratorModel();
        }
    }
}
