/*
 * Wraps a delegate as an ICommand that can always execute. Execute passes the command parameter
 * straight to the delegate given to the constructor.
 */
using System;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;

namespace WebServicesManagement.ViewModels
{
    public class ActionCommand : ICommand
    {
        private Action<Object> _action;

        public ActionCommand(Action<Object> action)
        {
            _action = action;
        }

        #region ICommand Members

        /// <summary>
        /// Nothing in this class raises this event, which fits CanExecute returning true for every
        /// parameter.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action(parameter);
        }
        #endregion
    }
}
