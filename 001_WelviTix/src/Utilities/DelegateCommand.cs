/*
 * Adapts plain delegates to ICommand so views can bind to them: the owner passes an action and an
 * optional predicate, bound controls call CanExecute to decide whether they are enabled, and
 * Execute runs the action only when the predicate allows it. When the state behind the predicate
 * changes, the owner must call RaiseCanExecuteChanged so bound controls ask CanExecute again;
 * nothing here raises that event on its own. The generic form passes the command parameter
 * through, cast to T.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace WelviTix.Utilities
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeInternal;
        private readonly Func<bool> canExecuteInternal;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            executeInternal = execute ?? throw new ArgumentNullException("Action was null.");
            if (canExecute != null) canExecuteInternal = canExecute;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate given, the command is always executable; the parameter is ignored.
            return canExecuteInternal == null || canExecuteInternal();
        }

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter))
                executeInternal();
        }

    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeInternal;
        private readonly Predicate<T> canExecuteInternal;

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            this.executeInternal = execute ?? throw new ArgumentNullException(nameof(execute));

            if (canExecute != null)
                this.canExecuteInternal = canExecute;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter) => this.canExecuteInternal == null || this.canExecuteInternal((T)parameter);

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter))
                executeInternal((T)parameter);
        }

    }
}
