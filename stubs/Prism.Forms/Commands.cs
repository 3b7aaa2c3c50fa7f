// Stand-in for Prism.Core's Prism.Commands.DelegateCommand (non-generic): an ICommand over an Action.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            this.canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        /// <summary>Runs the action synchronously.</summary>
        public void Execute() => executeMethod();

        // The project never raises CanExecuteChanged (its canExecute delegates are constant).
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute(object parameter) => canExecuteMethod();

        void ICommand.Execute(object parameter) => Execute();
    }
}
