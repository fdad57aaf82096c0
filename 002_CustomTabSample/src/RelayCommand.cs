/*
 * Adapts delegates to WPF's ICommand. Execute calls the given action, and CanExecute returns true
 * when no predicate was given. CanExecuteChanged passes handlers to
 * CommandManager.RequerySuggested, so WPF asks CanExecute again on its own schedule.
 */
using System;
using System.Windows.Input;

namespace CustomTabSample
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object>? _canExecute;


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
