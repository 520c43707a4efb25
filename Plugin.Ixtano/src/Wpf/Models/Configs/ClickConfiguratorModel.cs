/*
 * Backs the Click settings window. It loads the Click settings and the plugin-wide settings once
 * at construction and exposes their fields as change-notifying properties that write straight into
 * those loaded objects. Saving is gated twice: CanConfigSave checks the raw text in the window's
 * boxes against the validation rules, and ConfigSave runs only after the permission popup agrees.
 * A confirmed save writes both configs to storage, replaces their cache entries with the saved
 * objects and closes the view session.
 */
using Clients.Click.Models;
using LazyCache;
using Plugin.Ixtano.App.Helpers;
using Plugin.Ixtano.App.Helpers.Config;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.ValidationRules;
using Plugin.Ixtano.App.Wpf.Views.Configs;
using Resto.Front.Api.UI;
using System;

namespace Plugin.Ixtano.App.Wpf.Models.Configs
{
    internal class ClickConfiguratorModel : BaseModel
    {
        /// <summary>
        /// Passed to the permission popup in ConfigSave. It stays null after the parameterless
        /// constructor.
        /// </summary>
        private readonly IViewManager _viewManager;
        private readonly ClickConfig _clickConfig;
        private readonly IxtanoPluginConfig _ixtanoPluginConfig;

        /// <summary>
        /// The setters write directly into the loaded config object and raise a change notification
        /// only when the value differs. Nothing reaches storage until ConfigSave.
        /// </summary>
        public string Server
        {
            get => _clickConfig.Server;
            set
            {
                if (_clickConfig.Server != value)
                {
                    _clickConfig.Server = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ServiceId
        {
            get => _clickConfig.ServiceId;
            set
            {
                if (_clickConfig.ServiceId != value)
                {
                    _clickConfig.ServiceId = value;
                    OnPropertyChanged();
                }
            }
        }

        public int MerchantId
        {
            get => _clickConfig.MerchantId;
            set
            {
                if (_clickConfig.MerchantId != value)
                {
                    _clickConfig.MerchantId = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SecretKey
        {
            get => _clickConfig.SecretKey;
            set
            {
                if (_clickConfig.SecretKey != value)
                {
                    _clickConfig.SecretKey = value;
                    OnPropertyChanged();
                }
            }
        }

        public int MerchantUserId
        {
            get => _clickConfig.MerchantUserId;
            set
            {
                if (_clickConfig.MerchantUserId != value)
                {
                    _clickConfig.MerchantUserId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// This value lives in the plugin-wide config rather than the Click config. That is why
        /// ConfigSave saves and re-caches both objects.
        /// </summary>
        public int WaitingForPaymentInMinutes
        {
            get => _ixtanoPluginConfig.WaitingForPaymentInMinutes;
            set
            {
                if (_ixtanoPluginConfig.WaitingForPaymentInMinutes != value)
                {
                    _ixtanoPluginConfig.WaitingForPaymentInMinutes = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Leaves every field null, so CanConfigSave returns false for a model built this way.
        /// </summary>
        public ClickConfiguratorModel() {}

        /// <summary>
        /// Loads both configs here, and the properties then edit these same instances.
        /// </summary>
        public ClickConfiguratorModel(IViewManager viewManager)
        {
            _clickConfig = ClickConfigHelper.Load();
            _ixtanoPluginConfig = IxtanoPluginConfigHelper.Load();
            _viewManager = viewManager;
        }

        public void ConfigSave()
        {
            // Nothing is saved or cached if the permission popup returns false.
            if (ViewModel.ShowCheckPermissionPopup(_viewManager))
            {
                RunLoadingOperation(() =>
                {
                    ClickConfigHelper.Save(_clickConfig);
                    // Each config is saved first. Its cache entry under a fixed key is then
                    // dropped and re-added with the just-saved object and an absolute expiry one
                    // minute from now.
                    PluginContext.AppCache.Remove("ClickConfig");
                    PluginContext.AppCache.Add("ClickConfig", _clickConfig, DateTimeOffset.Now.AddMinutes(1));

                    IxtanoPluginConfigHelper.Save(_ixtanoPluginConfig);
                    PluginContext.AppCache.Remove("IxtanoPluginConfig");
                    PluginContext.AppCache.Add("IxtanoPluginConfig", _ixtanoPluginConfig, DateTimeOffset.Now.AddMinutes(1));

                    // The session closes only after both configs are stored and cached.
                    PluginContext.ViewSession.Close();
                });
            }
        }

        public bool CanConfigSave()
        {
            try
            {
                if (_clickConfig == null)
                {
                    return false;
                }

                if (_ixtanoPluginConfig == null)
                {
                    return false;
                }

                // Validation reads the text boxes of the attached ClickConfiguratorView rather
                // than the model. Text that the int properties cannot hold, such as "12a" in the
                // service id box, still blocks saving. Any other window type yields false.
                if (!(ViewModel.Window is ClickConfiguratorView window))
                {
                    return false;
                }

                var serverAddressValidRes =
                    new ServerAddressValidationRule().Validate(window.ServerTextBox.Text, null);
                if (!serverAddressValidRes.IsValid)
                {
                    return false;
                }

                var serviceIdValidRes =
                    new NotNullIntValidationRule().Validate(window.ServiceIdTextBox.Text, null);
                if (!serviceIdValidRes.IsValid)
                {
                    return false;
                }

                var merchantIdValidRes =
                    new NotNullIntValidationRule().Validate(window.MerchantIdTextBox.Text, null);
                if (!merchantIdValidRes.IsValid)
                {
                    return false;
                }

                var secretKeyValidRes =
                    new NotNullStringValidationRule().Validate(window.SecretKeyTextBox.Text, null);
                if (!secretKeyValidRes.IsValid)
                {
                    return false;
                }

                var merchantUserIdValidRes =
                    new NotNullIntValidationRule().Validate(window.MerchantUserIdTextBox.Text, null);
                if (!merchantUserIdValidRes.IsValid)
                {
                    return false;
                }

                // The wait time must parse as an int from 1 to 60. For example "0" or "61" blocks
                // saving, while "15" passes.
                var waitingForPaymentInMinutesValidRes =
                    new WaitingForPaymentInMinutesValidationRule().Validate(window.WaitingForPaymentInMinutesTextBox.Text, null);
                if (!waitingForPaymentInMinutesValidRes.IsValid)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception while reading the window or validating counts as "cannot save"
                // instead of reaching the command.
                return false;
            }
        }
    }
}
