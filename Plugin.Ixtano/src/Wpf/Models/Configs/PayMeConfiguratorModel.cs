/*
 * Backs the PayMe settings window: it loads the PayMe connection settings and the plug-in settings
 * and exposes them as bindable properties. It also tracks whether the current credentials were
 * confirmed against the server. Editing the server, register id or password resets that state to
 * None, and CheckAccess sets it to Success or Fail by querying the server. CanConfigSave reports
 * true only after a Success while the window's text boxes still pass validation. ConfigSave writes
 * both settings objects to storage, refreshes their cache entries and closes the view session.
 * ViewModel must be attached, as MvvmFactory.CreateWindow does, before the Can methods can return
 * true.
 */
using Clients.PayMe.Clients;
using Clients.PayMe.Models;
using LazyCache;
using Plugin.Ixtano.App.Helpers.Config;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Enums;
using Plugin.Ixtano.App.Wpf.ValidationRules;
using Plugin.Ixtano.App.Wpf.Views.Configs;
using Resto.Front.Api.UI;
using Serilog;
using System;

namespace Plugin.Ixtano.App.Wpf.Models.Configs
{
    internal class PayMeConfiguratorModel : BaseModel
    {
        private readonly IViewManager _viewManager;
        private readonly PayMeConfig _payMeConfig;
        private readonly IxtanoPluginConfig _ixtanoPluginConfig;
        /// <summary>
        /// Whether the current server, register id and password were confirmed by CheckAccess; it
        /// is not saved with the settings.
        /// </summary>
        private AccessStatus _access;

        public string Server
        {
            get => _payMeConfig.Server;
            set
            {
                if (_payMeConfig.Server != value)
                {
                    _payMeConfig.Server = value;
                    // Any credential change invalidates an earlier check, so CanConfigSave stays
                    // false until CheckAccess succeeds again for the new value.
                    Access = AccessStatus.None;
                    OnPropertyChanged();
                }
            }
        }

        public string CashRegisterId
        {
            get => _payMeConfig.CashRegisterId;
            set
            {
                if (_payMeConfig.CashRegisterId != value)
                {
                    _payMeConfig.CashRegisterId = value;
                    Access = AccessStatus.None;
                    OnPropertyChanged();
                }
            }
        }

        public string CashRegisterPassword
        {
            get => _payMeConfig.CashRegisterPassword;
            set
            {
                if (_payMeConfig.CashRegisterPassword != value)
                {
                    _payMeConfig.CashRegisterPassword = value;
                    Access = AccessStatus.None;
                    OnPropertyChanged();
                }
            }
        }

        public int WaitingForPaymentInMinutes
        {
            get => _ixtanoPluginConfig.WaitingForPaymentInMinutes;
            set
            {
                if (_ixtanoPluginConfig.WaitingForPaymentInMinutes != value)
                {
                    // Unlike the credential setters, this leaves Access as it is, because the wait
                    // time plays no part in the server check.
                    _ixtanoPluginConfig.WaitingForPaymentInMinutes = value;
                    OnPropertyChanged();
                }
            }
        }

        public AccessStatus Access
        {
            get => _access;
            set
            {
                if (_access != value)
                {
                    _access = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Leaves both config fields null, so CanCheckAccess and CanConfigSave return false for an
        /// instance made this way.
        /// </summary>
        public PayMeConfiguratorModel() {}

        public PayMeConfiguratorModel(IViewManager viewManager)
        {
            _payMeConfig = PayMeConfigHelper.Load();
            _ixtanoPluginConfig = IxtanoPluginConfigHelper.Load();
            _viewManager = viewManager;
            // Saving therefore always needs a check made in this window.
            Access = AccessStatus.None;
        }

        public void CheckAccess()
        {
            RunLoadingOperation(() =>
            {
                try
                {
                    // Проверка несуществующего чека: ответ без ошибки X-Auth означает, что касса принята
                    var client = new ReceiptClient(_payMeConfig, Log.Logger, PluginContext.AppCache);
                    // The id is the first 24 of the 32 hex digits of a new GUID, so
                    // 3f2504e04f8911d39a0c0305e82c3301 gives 3f2504e04f8911d39a0c0305.
                    var response = client.CheckReceipt(Guid.NewGuid().ToString("N").Substring(0, 24));
                    // Success needs a response with Data. An error inside Data still counts as
                    // Success unless it is flagged as bad authentication, while a null response or
                    // null Data gives Fail.
                    if (response?.Data != null && response.Data.Error?.IsBadAuth != true)
                    {
                        Access = AccessStatus.Success;
                    }
                    else
                    {
                        Access = AccessStatus.Fail;
                    }
                }
                catch (Exception e)
                {
                    // Client or network failures are logged and reported as Fail rather than
                    // propagated to the caller.
                    Log.Error(e, e.Message);
                    Access = AccessStatus.Fail;
                }
            });
        }

        public bool CanCheckAccess()
        {
            try
            {
                if (_payMeConfig == null)
                {
                    return false;
                }

                if (_ixtanoPluginConfig == null)
                {
                    return false;
                }

                // The values are validated as typed in the window's text boxes, not as stored in
                // the config. A null ViewModel throws here and ends in the catch below, which
                // returns false.
                if (!(ViewModel.Window is PayMeConfiguratorView window))
                {
                    return false;
                }

                var serverAddressValidRes =
                    new ServerAddressValidationRule().Validate(window.ServerTextBox.Text, null);
                if (!serverAddressValidRes.IsValid)
                {
                    return false;
                }

                var cashRegisterIdValidRes =
                    new NotNullStringValidationRule().Validate(window.CashRegisterIdTextBox.Text, null);
                if (!cashRegisterIdValidRes.IsValid)
                {
                    return false;
                }

                var cashRegisterPasswordValidRes =
                    new NotNullStringValidationRule().Validate(window.CashRegisterPasswordTextBox.Text, null);
                if (!cashRegisterPasswordValidRes.IsValid)
                {
                    return false;
                }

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
                // Any exception, such as a null ViewModel or a missing control, counts as invalid
                // input.
                return false;
            }
        }

        public void ConfigSave()
        {
            // Nothing is saved, cached or closed unless the permission popup returns true.
            if (ViewModel.ShowCheckPermissionPopup(_viewManager))
            {
                RunLoadingOperation(() =>
                {
                    PayMeConfigHelper.Save(_payMeConfig);
                    // Remove then Add leaves the cache holding the object just saved, with an
                    // expiry one minute from now; the plug-in config below is handled the same
                    // way.
                    PluginContext.AppCache.Remove(nameof(PayMeConfig));
                    PluginContext.AppCache.Add(nameof(PayMeConfig), _payMeConfig, DateTimeOffset.Now.AddMinutes(1));

                    IxtanoPluginConfigHelper.Save(_ixtanoPluginConfig);
                    PluginContext.AppCache.Remove(nameof(IxtanoPluginConfig));
                    PluginContext.AppCache.Add(nameof(IxtanoPluginConfig), _ixtanoPluginConfig, DateTimeOffset.Now.AddMinutes(1));

                    // The session is closed only after both configs are written and cached.
                    PluginContext.ViewSession.Close();
                });
            }
        }

        public bool CanConfigSave()
        {
            // The text boxes are validated again because they can change after a successful check
            // without resetting Access, as the wait time does.
            if (!CanCheckAccess())
            {
                return false;
            }

            return Access == AccessStatus.Success;
        }
    }
}
