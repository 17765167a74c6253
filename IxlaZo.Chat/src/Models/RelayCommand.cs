using System;
using System.Windows.Input;

namespace IxlaZo.Chat.Models
{
    /// <summary>A command that runs an action; always executable (the chat's buttons disable themselves).</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }

    /// <summary>A command whose parameter (e.g. the conversation a list row binds) is passed to the action; another type passes default.</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter is T t ? t : default);
    }
}
