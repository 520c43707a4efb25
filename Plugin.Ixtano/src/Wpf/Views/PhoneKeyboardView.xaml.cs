using System;
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.ViewModels;

// Вывести как окно. Так как при обрыве связи будет возможность закрыть окно.
namespace Plugin.Ixtano.App.Wpf.Views
{
    /// <summary>
    /// Логика взаимодействия для PhoneKeyboardView.xaml
    /// </summary>
    public partial class PhoneKeyboardView
    {
        public PhoneKeyboardView()
        {
            InitializeComponent();
        }

        public static Window Generator(string title, string description, Action<string> onApply, Action onGoToBack)
        {
            var view = new PhoneKeyboardView();
            var model = new PhoneKeyboardModel(title, description, onApply, onGoToBack);
            var viewModel = new PhoneKeyboardViewModel();

            return MvvmFactory.CreateWindow<PhoneKeyboardView>(model, viewModel, view);
        }
    }
}
