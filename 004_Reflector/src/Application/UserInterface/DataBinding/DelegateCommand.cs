using System;
using System.Windows.Input;

namespace Reflector.Application.UserInterface.DataBinding
{
    /// <summary>
    /// A WPF command that runs a delegate; it can run while the optional predicate says so, and
    /// WPF asks again whenever its command manager re-queries.
    /// </summary>
    internal sealed class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return (this.canExecute == null) || this.canExecute();
        }

        public void Execute(object parameter)
        {
            if (this.CanExecute(parameter))
            {
                this.execute();
            }
        }
    }
}
