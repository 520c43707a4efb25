/*
 * Backs the Ixtano settings window, where the menu and organization endpoints are configured and
 * tested before saving. The properties edit a config loaded once at construction. CheckAccess
 * calls both endpoints with those current, unsaved values and records a None, Success or Fail
 * status for each. Saving needs three things in turn: valid text in the window's boxes, Success
 * from both checks, and a confirmed permission popup. It then stores the config, re-caches it and
 * closes the view session.
 */
using Clients.Ixtano.Clients;
using Clients.Ixtano.Models;
using LazyCache;
using Plugin.Ixtano.App.Helpers;
using Plugin.Ixtano.App.Helpers.Config;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Enums;
using Plugin.Ixtano.App.Wpf.ValidationRules;
using Plugin.Ixtano.App.Wpf.Views.Configs;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;

namespace Plugin.Ixtano.App.Wpf.Models.Configs
{
    internal class IxtanoConfiguratorModel : BaseModel
    {
        private readonly IViewManager _viewManager;
        private readonly IxtanoConfig _ixtanoConfig;
        /// <summary>
        /// Results of the last access check for each endpoint. Both start at None, and
        /// CanConfigSave needs both to be Success.
        /// </summary>
        private AccessStatus _accessMenuItems;
        private AccessStatus _accessOrganization;

        /// <summary>
        /// The setters write into the loaded IxtanoConfig instance and notify only on change.
        /// Editing a field leaves the access statuses as they are.
        /// </summary>
        public string MenuToken
        {
            get => _ixtanoConfig.MenuToken;
            set
            {
                if (_ixtanoConfig.MenuToken != value)
                {
                    _ixtanoConfig.MenuToken = value;
                    OnPropertyChanged();
                }
            }
        }
        public string OrganizationToken
        {
            get => _ixtanoConfig.OrganizationToken;
            set
            {
                if (_ixtanoConfig.OrganizationToken != value)
                {
                    _ixtanoConfig.OrganizationToken = value;
                    OnPropertyChanged();
                }
            }
        }

        public string MenuUrl
        {
            get => _ixtanoConfig.MenuUrl;
            set
            {
                if (_ixtanoConfig.MenuUrl != value)
                {
                    _ixtanoConfig.MenuUrl = value;
                    OnPropertyChanged();
                }
            }
        }

        public string OrganizationUrl
        {
            get => _ixtanoConfig.OrganizationUrl;
            set
            {
                if (_ixtanoConfig.OrganizationUrl != value)
                {
                    _ixtanoConfig.OrganizationUrl = value;
                    OnPropertyChanged();
                }
            }
        }

        public AccessStatus AccessMenuItems
        {
            get => _accessMenuItems;
            set
            {
                if (_accessMenuItems != value)
                {
                    _accessMenuItems = value;
                    OnPropertyChanged();
                }
            }
        }

        public AccessStatus AccessOrganization
        {
            get => _accessOrganization;
            set
            {
                if (_accessOrganization != value)
                {
                    _accessOrganization = value;
                    OnPropertyChanged();
                }
            }
        }

        public IxtanoConfiguratorModel() {}

        /// <summary>
        /// The statuses are set through the properties rather than the fields, so bound views
        /// receive a notification for None.
        /// </summary>
        public IxtanoConfiguratorModel(IViewManager viewManager)
        {
            _ixtanoConfig = IxtanoConfigHelper.Load();
            _viewManager = viewManager;
            AccessMenuItems = AccessStatus.None;
            AccessOrganization = AccessStatus.None;
        }

        /// <summary>
        /// Builds a fresh client from the current config fields, so the check tests what the user
        /// has typed, not what is stored. Success means at least one menu item came back. An empty
        /// result or any exception gives Fail, and an exception is logged, not rethrown.
        /// </summary>
        public void MenuItemsCheckAccess()
        {
            try
            {
                var client = new MenuItemsClient(_ixtanoConfig, Log.Logger, PluginContext.AppCache);
                if (client.GetMenuItems().Any())
                {
                    AccessMenuItems = AccessStatus.Success;
                }
                else
                {
                    AccessMenuItems = AccessStatus.Fail;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                AccessMenuItems = AccessStatus.Fail;
            }
        }

        /// <summary>
        /// Applies the same rule as MenuItemsCheckAccess to the organization endpoint: a non-empty
        /// result is Success, while an empty result or an exception is Fail.
        /// </summary>
        public void OrganizationCheckAccess()
        {
            try
            {
                var client = new OrganizationClient(_ixtanoConfig, Log.Logger, PluginContext.AppCache);
                if (client.GetOrganizations().Any())
                {
                    AccessOrganization = AccessStatus.Success;
                }
                else
                {
                    AccessOrganization = AccessStatus.Fail;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                AccessOrganization = AccessStatus.Fail;
            }
        }

        /// <summary>
        /// Runs both checks one after the other inside a single loading operation. Each check
        /// catches its own exceptions, so a failing menu check does not prevent the organization
        /// check.
        /// </summary>
        public void CheckAccess()
        {
            RunLoadingOperation(() =>
            {
                MenuItemsCheckAccess();
                OrganizationCheckAccess();
            });
        }

        /// <summary>
        /// Gates the check command using the raw text of IxtanoConfiguratorView's boxes. Both
        /// tokens must be non-blank, the menu URL must pass ServerAddressValidationRule, and the
        /// organization URL only needs to be non-blank. A null config, another window type or any
        /// exception gives false.
        /// </summary>
        public bool CanCheckAccess()
        {
            try
            {
                if (_ixtanoConfig == null)
                {
                    return false;
                }

                if (!(ViewModel.Window is IxtanoConfiguratorView window))
                {
                    return false;
                }

                var menuTokenValidRes =
                    new NotNullStringValidationRule().Validate(window.MenuTokenTextBox.Text, null);
                if (!menuTokenValidRes.IsValid)
                {
                    return false;
                }

                var organizationTokenValidRes =
                    new NotNullStringValidationRule().Validate(window.OrganizationTokenTextBox.Text, null);
                if (!organizationTokenValidRes.IsValid)
                {
                    return false;
                }

                var menuUrlValidRes =
                    new ServerAddressValidationRule().Validate(window.MenuUrlTextBox.Text, null);
                if (!menuUrlValidRes.IsValid)
                {
                    return false;
                }

                var organizationUrlValidRes =
                    new NotNullStringValidationRule().Validate(window.OrganizationUrlTextBox.Text, null);
                if (!organizationUrlValidRes.IsValid)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ConfigSave()
        {
            if (ViewModel.ShowCheckPermissionPopup(_viewManager))
            {
                // IxtanoConfig is the only config written here. It is re-cached under its key with
                // a one-minute expiry before the view session closes.
                RunLoadingOperation(() =>
                {
                    IxtanoConfigHelper.Save(_ixtanoConfig);
                    PluginContext.AppCache.Remove("IxtanoConfig");
                    PluginContext.AppCache.Add("IxtanoConfig", _ixtanoConfig, DateTimeOffset.Now.AddMinutes(1));
                    PluginContext.ViewSession.Close();
                });
            }
        }

        /// <summary>
        /// Saving needs valid input plus a Success result from both checks. For example, valid
        /// fields with menu Success and organization Fail keep Apply disabled.
        /// </summary>
        public bool CanConfigSave()
        {
            if (!CanCheckAccess())
            {
                return false;
            }

            if (AccessMenuItems != AccessStatus.Success)
            {
                return false;
            }
            
            if (AccessOrganization != AccessStatus.Success)
            {
                return false;
            }
            
            return true;
        }
    }
}
