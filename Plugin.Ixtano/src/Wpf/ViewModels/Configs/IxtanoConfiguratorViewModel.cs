/*
 * Exposes the Ixtano settings model to its view. The properties forward to the typed Model,
 * falling back to null or None when it is absent. Three commands are offered: check access, gated
 * by the input rules; apply, which also needs both checks to have succeeded; and close.
 */
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Enums;
using Plugin.Ixtano.App.Wpf.Models.Configs;

namespace Plugin.Ixtano.App.Wpf.ViewModels.Configs
{
    internal sealed class IxtanoConfiguratorViewModel : BaseViewModel
    {
        /// <summary>
        /// Hides base.Model and returns null when the stored model has a different type.
        /// </summary>
        public new IxtanoConfiguratorModel Model => base.Model as IxtanoConfiguratorModel;

        public string MenuUrl
        {
            get => Model?.MenuUrl;
            set => Model.MenuUrl = value;
        }

        public string MenuToken
        {
            get => Model?.MenuToken;
            set => Model.MenuToken = value;
        }

        public string OrganizationUrl
        {
            get => Model?.OrganizationUrl;
            set => Model.OrganizationUrl = value;
        }

        public string OrganizationToken
        {
            get => Model?.OrganizationToken;
            set => Model.OrganizationToken = value;
        }

        public AccessStatus AccessMenuItems
        {
            // Falls back to None, which matches the model's initial state before any check.
            get => Model?.AccessMenuItems ?? AccessStatus.None;
            set => Model.AccessMenuItems = value;
        }

        public AccessStatus AccessOrganization
        {
            get => Model?.AccessOrganization ?? AccessStatus.None;
            set => Model.AccessOrganization = value;
        }

        /// <summary>
        /// Each read builds a new command bound to the current Model's methods.
        /// </summary>
        public RelayCommand CheckAccessCommand =>
            new RelayCommand(Model.CheckAccess, Model.CanCheckAccess);

        public RelayCommand ApplyCommand =>
            new RelayCommand(Model.ConfigSave, Model.CanConfigSave);

        public RelayCommand CloseCommand =>
            new RelayCommand(Window.Close);

        public IxtanoConfiguratorViewModel()
        {
            base.Model = new IxtanoConfiguratorModel();
        }
    }
}
