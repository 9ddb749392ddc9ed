using System;
using System.Windows.Input;

namespace OutlookExpanderStyle
{

    /// <summary>
    /// ICommand that forwards to a delegate. Without a predicate it can always execute.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> execute = null;
        readonly Predicate<T> predicate = null;

        public RelayCommand(Action<T> execute) : this(execute, null)
        {
        }
        public RelayCommand(Action<T> execute, Predicate<T> predicate)
        {
            this.execute = execute ?? throw new ArgumentNullException("execute");
            this.predicate = predicate;
        }

        /// <summary>
        /// Hooking RequerySuggested lets WPF re-check CanExecute after input, with no manual raise.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(Object parameter)
        {
            return predicate == null ? true : predicate((T)parameter);
        }
        public void Execute(Object parameter)
        {
            execute((T)parameter);
        }
    }
}
