/*
 * Wraps a delegate as a WPF ICommand: Execute passes the command parameter to the stored action,
 * and CanExecute asks the optional predicate, ignoring the parameter. Re-evaluation is driven by
 * WPF's CommandManager.RequerySuggested, not by the command itself.
 */
using System;
using System.Windows.Input;

namespace Plugin.Ixtano.App.Wpf.Base
{
    /// <summary>
    /// Команда из действия и необязательного условия доступности.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(parameter => execute(), canExecute)
        {
        }

        public RelayCommand(Action<object> execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
