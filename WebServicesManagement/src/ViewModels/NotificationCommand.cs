/*
 * Wraps an action delegate and a can-execute predicate as an ICommand, and raises
 * CanExecuteChanged whenever a supplied INotifyPropertyChanged object reports a property change.
 * Execute checks the predicate again and throws instead of running the action when it returns
 * false.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.ComponentModel;

namespace WebServicesManagement.ViewModels
{
    /// <summary>
    /// A command whose sole purpose is to 
    /// relay its functionality to other
    /// objects by invoking delegates. Its
    /// CanExecuteChanged event is raised
    /// whenever a property of the observed
    /// object changes.
    /// </summary>
    public class NotificationCommand : ICommand
    {

        #region Fields

        public delegate void CommandDelegate(object parameter);
        public delegate bool CanExecuteDelegate(object parameter);
        CommandDelegate _action;
        CanExecuteDelegate _canExecute;

        #endregion // Fields

        #region Constructors

        public NotificationCommand(INotifyPropertyChanged inpc, CommandDelegate action, CanExecuteDelegate canExecute)
        {
            _action = action;
            _canExecute = canExecute;
            // Any property name triggers a re-query, because the handler ignores which property
            // changed. The observed object keeps this command reachable through the handler for as
            // long as the subscription stands.
            inpc.PropertyChanged += ObservedObjectPropertyChanged;
        }

        #endregion // Constructors

        void ObservedObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a null invocation.
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
                handler(this, new EventArgs());
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // The predicate runs again here, so it should give the same answer the UI last
            // received from CanExecute.
            if (!CanExecute(parameter))
                throw new InvalidOperationException("CanExecute is false for passed parameter");
            _action(parameter);
        }

        #endregion // ICommand Members
    }
}
