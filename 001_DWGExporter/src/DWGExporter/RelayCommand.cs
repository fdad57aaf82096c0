/*
 * Wraps delegates as a WPF ICommand: Execute calls the action, CanExecute is true when no
 * predicate was given, and CanExecuteChanged is forwarded to CommandManager.RequerySuggested so
 * WPF re-queries commands on its own.
 */
using System;
using System.Windows.Input;

namespace DWGExporter
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
