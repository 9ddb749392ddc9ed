/*
 * Provides ICommand implementations that forward Execute and CanExecute to delegates supplied at
 * construction. The non-generic RelayCommand adapts parameterless delegates onto the generic one
 * by discarding the command parameter.
 */
using System;
using System.Windows.Input;

namespace OutlookExpanderStyle
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _action;
        private readonly Func<T, bool> _canExecute;
        public RelayCommand(Action<T> action) : this(action, null)
        {
        }
        public RelayCommand(Action<T> action, Func<T, bool> canExecute)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            _action = action;
            // A missing predicate becomes one that returns true, so CanExecute never calls a null
            // delegate.
            _canExecute = canExecute ?? ((T anything) => true);
        }
        public bool CanExecute(object parameter)
        {
            // The parameter from the binding is cast to T; a value of another type throws
            // InvalidCastException.
            return _canExecute((T)parameter);
        }
        /// <summary>
        /// Raised only by RaiseCanExecuteChanged, so bound controls re-query CanExecute only when
        /// the owner calls it.
        /// </summary>
        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            _action((T)parameter);
        }
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }

    public class RelayCommand : RelayCommand<object>
    {
        private static Action<object> SafeConvert(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return delegate (object unused)
            {
                action();
            };
        }
        /// <summary>
        /// Null passes through unchanged, and the base constructor then substitutes its always-true
        /// predicate.
        /// </summary>
        private static Func<object, bool> SafeConvert(Func<bool> canExecute)
        {
            if (canExecute == null)
            {
                return null;
            }
            return (object unused) => canExecute();
        }
        public RelayCommand(Action action) : this(action, null)
        {
        }
        public RelayCommand(Action action, Func<bool> canExecute) : base(RelayCommand.SafeConvert(action), RelayCommand.SafeConvert(canExecute))
        {
        }
    }
}
