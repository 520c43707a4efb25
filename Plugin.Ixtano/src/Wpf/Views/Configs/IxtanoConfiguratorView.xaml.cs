/*
 * Code-behind for the Ixtano settings window. Generator builds a ClickConfiguratorModel-style trio
 * of view, IxtanoConfiguratorModel bound to the given view manager, and view model, and lets
 * MvvmFactory join them into a window. Each call yields a separate window.
 */
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.ViewModels.Configs;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    /// <summary>
    /// Interaction logic for IxtanoConfiguratorView.xaml
    /// </summary>
    public partial class IxtanoConfiguratorView
    {
        public IxtanoConfiguratorView()
        {
            InitializeComponent();
        }

        public static Window Generator(IViewManager viewManager)
        {
            var view = new IxtanoConfiguratorView();
            var model = new IxtanoConfiguratorModel(viewManager);
            var viewModel = new IxtanoConfiguratorViewModel();

            return MvvmFactory.CreateWindow<IxtanoConfiguratorView>(model, viewModel, view);
        }
    }
}
