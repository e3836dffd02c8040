// Stands in for Prism (Prism.Commands): an ICommand that runs a delegate and asks a delegate whether it can run.
using System;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;
        private readonly SynchronizationContext synchronizationContext;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            if (executeMethod == null || canExecuteMethod == null)
                throw new ArgumentNullException(executeMethod == null ? nameof(executeMethod) : nameof(canExecuteMethod));
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
            synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute()
        {
            executeMethod();
        }

        public bool CanExecute()
        {
            return canExecuteMethod();
        }

        public void Execute(object parameter)
        {
            Execute();
        }

        public bool CanExecute(object parameter)
        {
            return CanExecute();
        }

        // Tells the bound controls to ask CanExecute again, on the thread that made the command (the UI thread).
        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler == null)
                return;
            if (synchronizationContext != null && synchronizationContext != SynchronizationContext.Current)
                synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }
    }
}
