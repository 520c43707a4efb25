/*
 * Code-behind for the Click settings window. Generator creates a new view, a
 * ClickConfiguratorModel holding the given view manager and a new view model, then has MvvmFactory
 * assemble and return the window.
 */
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.ViewModels.Configs;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    public partial class ClickConfiguratorView
    {
        public ClickConfiguratorView()
        {
            InitializeComponent();
        }

        public static Window Generator(IViewManager viewManager)
        {
            var view = new ClickConfiguratorView();
            var model = new ClickConfiguratorModel(viewManager);
            var viewModel = new ClickConfiguratorViewModel();

            return MvvmFactory.CreateWindow<ClickConfiguratorView>(model, viewModel, view);
        }
    }
}
