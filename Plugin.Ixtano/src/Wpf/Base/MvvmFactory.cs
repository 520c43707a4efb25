using System.Windows;

namespace Plugin.Ixtano.App.Wpf.Base
{
    public static class MvvmFactory
    {
        /// <summary>
        /// Связывает модель, модель представления и окно и возвращает окно.
        /// </summary>
        public static TView CreateWindow<TView>(BaseModel model, BaseViewModel viewModel, TView view)
            where TView : Window
        {
            model.ViewModel = viewModel;
            viewModel.Model = model;
            viewModel.Window = view;
            view.DataContext = viewModel;
            return view;
        }
    }
}
