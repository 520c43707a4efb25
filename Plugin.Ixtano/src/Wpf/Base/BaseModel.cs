using Serilog;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Plugin.Ixtano.App.Wpf.Base
{
    /// <summary>
    /// Модель окна. Не использует типы WPF: модели работают и без окна.
    /// </summary>
    public abstract class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public BaseViewModel ViewModel { get; set; }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Выполняет действие в фоне; пока оно идёт, окно занято.
        /// </summary>
        protected Task RunLoadingOperation(Action action)
        {
            var viewModel = ViewModel;
            viewModel?.SetBusy(true);
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
                finally
                {
                    viewModel?.SetBusy(false);
                }
            });
        }
    }
}
