/*
 * Wraps a parameterless action as a WPF command that can always run; Execute ignores its
 * parameter, and CanExecuteChanged is never raised.
 */
using System;
using System.Windows.Input;

namespace Sytaro.ConfigurationManager.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _action;
        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action.Invoke();
        }
    }
}
