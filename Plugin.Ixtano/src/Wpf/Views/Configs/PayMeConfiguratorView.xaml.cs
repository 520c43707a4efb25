/*
 * Code-behind for the PayMe settings window. Generator creates a new view, a
 * PayMeConfiguratorModel holding the given view manager and a new view model, then has MvvmFactory
 * assemble and return the window.
 */
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.ViewModels.Configs;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    public partial class PayMeConfiguratorView
    {
        public PayMeConfiguratorView()
        {
            InitializeComponent();
        }

        public static Window Generator(IViewManager viewManager)
        {
            var view = new PayMeConfiguratorView();
            var model = new PayMeConfiguratorModel(viewManager);
            var viewModel = new PayMeConfiguratorViewModel();

            return MvvmFactory.CreateWindow<PayMeConfiguratorView>(model, viewModel, view);
        }
    }
}
