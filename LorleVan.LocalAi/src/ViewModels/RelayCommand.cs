/*
 * Runs the delegate given as execute and asks the optional predicate whether it may run; change
 * notices come from WPF's CommandManager, not from the command itself.
 */
using System;
using System.Windows.Input;

namespace LorleVan.LocalAi.ViewModels
{
    /// <summary>ICommand over delegates; WPF re-queries CanExecute through CommandManager.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to RequerySuggested, which WPF raises on input and focus
            // changes, so CanExecute is asked again then.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Without a predicate the command can always run.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }
}
