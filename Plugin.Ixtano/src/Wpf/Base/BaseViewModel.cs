/*
 * Base view model that re-raises its model's PropertyChanged events as its own and carries a busy
 * flag exposed as IsIdle. BaseModel.RunLoadingOperation sets the flag through SetBusy around
 * background work. When a window is attached, the change is posted to that window's dispatcher,
 * where IsIdle is announced and command states are requeried. It also checks a user-entered pin
 * through PluginContext.Operations.
 */
using Resto.Front.Api.UI;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Input;

namespace Plugin.Ixtano.App.Wpf.Base
{
    /// <summary>
    /// Модель представления: отдаёт окну изменения своей модели как свои.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private BaseModel _model;
        // System.Windows.Window; поле без типа WPF, чтобы класс загружался и без WPF.
        private object _window;
        private bool _isBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        public BaseModel Model
        {
            get => _model;
            set
            {
                // The old model is unsubscribed so that, once replaced, it no longer forwards its
                // events through this view model.
                if (_model != null)
                {
                    _model.PropertyChanged -= OnModelPropertyChanged;
                }

                _model = value;
                if (_model != null)
                {
                    _model.PropertyChanged += OnModelPropertyChanged;
                }

                // An empty name tells bindings that all properties may have changed, since any
                // forwarded property now comes from the new model.
                OnPropertyChanged(string.Empty);
            }
        }

        public Window Window
        {
            get => _window as Window;
            set => _window = value;
        }

        /// <summary>
        /// Окно не занято фоновой операцией.
        /// </summary>
        public bool IsIdle => !_isBusy;

        /// <summary>
        /// Запрашивает пин-код и проверяет его; неверный или отменённый пин-код даёт false.
        /// </summary>
        public bool ShowCheckPermissionPopup(IViewManager viewManager)
        {
            var pin = viewManager.ShowPasswordPopup("Введите пин-код");
            if (string.IsNullOrEmpty(pin))
            {
                return false;
            }

            try
            {
                return PluginContext.Operations.AuthenticateByPin(pin) != null;
            }
            catch (AuthenticationException)
            {
                viewManager.ShowErrorPopup("Неверный пин-код");
                return false;
            }
        }

        internal void SetBusy(bool busy)
        {
            _isBusy = busy;
            // Without a window, only the flag changes: IsIdle shows the new value on the next
            // read, but no change is announced.
            if (_window != null)
            {
                ShowBusy();
            }
        }

        /// <summary>
        /// Единственное место, где занятость модели доходит до окна WPF.
        /// </summary>
        private void ShowBusy()
        {
            // BeginInvoke queues the work on the window's UI thread, because SetBusy(false) is
            // called from the background task. InvalidateRequerySuggested makes commands
            // re-evaluate whether they can run.
            Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                OnPropertyChanged(nameof(IsIdle));
                CommandManager.InvalidateRequerySuggested();
            }));
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }
    }
}
