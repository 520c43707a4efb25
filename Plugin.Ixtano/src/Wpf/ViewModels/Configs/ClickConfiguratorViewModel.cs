/*
 * Exposes the Click settings model to its view. Each property forwards to the typed Model and
 * returns null, 0 or the plugin default wait time when no model is attached. Apply is bound to the
 * model's save method and its validation gate.
 */
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.Configs;

namespace Plugin.Ixtano.App.Wpf.ViewModels.Configs
{
    internal class ClickConfiguratorViewModel : BaseViewModel
    {
        /// <summary>
        /// Hides base.Model and returns null when the stored model has a different type.
        /// </summary>
        public new ClickConfiguratorModel Model => base.Model as ClickConfiguratorModel;

        public string Server
        {
            get => Model?.Server;
            set => Model.Server = value;
        }

        public int ServiceId
        {
            get => Model?.ServiceId ?? 0;
            set => Model.ServiceId = value;
        }

        public int MerchantId
        {
            get => Model?.MerchantId ?? 0;
            set => Model.MerchantId = value;
        }

        public string SecretKey
        {
            get => Model?.SecretKey;
            set => Model.SecretKey = value;
        }

        public int MerchantUserId
        {
            get => Model?.MerchantUserId ?? 0;
            set => Model.MerchantUserId = value;
        }


        public int WaitingForPaymentInMinutes
        {
            get => Model?.WaitingForPaymentInMinutes ?? IxtanoPluginConfig.Default.WaitingForPaymentInMinutes;
            set => Model.WaitingForPaymentInMinutes = value;
        }

        /// <summary>
        /// A new command is built on every read, wrapping the current Model's methods.
        /// </summary>
        public RelayCommand ApplyCommand =>
            new RelayCommand(Model.ConfigSave, Model.CanConfigSave);

        public RelayCommand CloseCommand =>
            new RelayCommand(Window.Close);

        /// <summary>
        /// Starts with a model made by the parameterless constructor, whose configs are null.
        /// </summary>
        public ClickConfiguratorViewModel()
        {
            base.Model = new ClickConfiguratorModel();
        }
    }
}
