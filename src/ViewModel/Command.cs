/*
 * An ICommand whose enabled state is set from outside through ExecuteEnabled. Each change raises
 * CanExecuteChanged, so a bound control asks CanExecute again, and Execute passes the parameter
 * straight to the action.
 */
using System;
using System.Windows.Input;

namespace LorbeLio.ViewModel
{
    /// <summary>
    /// Runs an action with the command parameter; ExecuteEnabled tells the bound control whether
    /// it may.
    /// </summary>
    public class Command : ICommand
    {
        public event EventHandler CanExecuteChanged;

        private readonly Action<object> _action;
        private bool _executeEnabled;

        public Command(Action<object> action, bool executeEnabled)
        {
            _action = action;
            _executeEnabled = executeEnabled;
        }

        public bool ExecuteEnabled
        {
            get { return _executeEnabled; }
            set
            {
                // Setting the same value raises no event, so bound controls are not asked again
                // for nothing.
                if (_executeEnabled == value)
                {
                    return;
                }

                _executeEnabled = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanExecute(object parameter)
        {
            return _executeEnabled;
        }

        /// <summary>
        /// Execute does not look at ExecuteEnabled, and the parameter reaches the action unchanged.
        /// </summary>
        public void Execute(object parameter)
        {
            _action(parameter);
        }
    }
}
