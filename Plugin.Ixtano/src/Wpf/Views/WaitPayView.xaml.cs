using System;
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.ViewModels;

// Вывести как окно. Так как при обрыве связи будет возможность закрыть окно.
namespace Plugin.Ixtano.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для WaitPayView.xaml
    /// </summary>
    public partial class WaitPayView
    {
        public WaitPayView()
        {
            InitializeComponent();
        }

        public static Window Generator(string title, string description, Action<Window> onStart,
            Action onPaid, Action onCancel, Func<bool> checkPay)
        {
            var view = new WaitPayView();
            var model = new WaitPayModel(title, description, onPaid, onCancel, checkPay);
            var viewModel = new WaitPayViewModel();

            onStart(view);

            return MvvmFactory.CreateWindow<WaitPayView>(model, viewModel, view);
        }
    }
}
