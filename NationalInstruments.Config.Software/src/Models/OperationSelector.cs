using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace NationalInstruments.Config.Software.Models {
    /// <summary>
    /// A class that contains a list of available software operations and a current selection.
    /// </summary>
    public class OperationSelector<T> : INotifyPropertyChanged where T : class {
        /// <summary>
        /// Constructs a selector with no operations and no selection.
        /// </summary>
        public OperationSelector() {
            // Starts empty rather than null so callers can enumerate without a check.
            AvailableOperations = new List<T>();
        }

        /// <summary>
        /// Constructs a OperationSelector
        /// </summary>
        public OperationSelector(List<T> availableOperations, T initialSelectedOperation) {
            // The caller's list is stored as is, not copied, and may be null; this constructor
            // never checks either argument.
            AvailableOperations = availableOperations;
            SelectedOperation = initialSelectedOperation;
        }

        /// <summary>
        /// A list of operations that are available.
        /// </summary>
        public List<T> AvailableOperations {
            get;
            internal set;
        }

        T _selectedOperation;
        /// <summary>
        /// The currently-selected operation.
        /// </summary>
        public T SelectedOperation {
            get {
                return _selectedOperation;
            }
            set {
                // Reference comparison, so assigning the same instance again raises no event; an
                // equal but distinct instance does.
                if (_selectedOperation != value) {
                    _selectedOperation = value;
                    OnPropertyChanged("SelectedOperation");
                }
            }
        }

        /// <summary>
        /// Backing field for the explicit event accessors below; null when nobody is subscribed.
        /// </summary>
        PropertyChangedEventHandler _propertyChangedHandlers;
        /// <summary>
        /// A property of the object has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler previousHandlers;
                PropertyChangedEventHandler currentHandlers = _propertyChangedHandlers;
                do {
                    previousHandlers = currentHandlers;
                    // Lock-free add: CompareExchange installs the combined list only if no other
                    // thread changed the field since it was read; otherwise the returned value is
                    // retried.
                    currentHandlers = System.Threading.Interlocked.CompareExchange(
                        ref _propertyChangedHandlers,
                        (PropertyChangedEventHandler)Delegate.Combine(previousHandlers, value),
                        currentHandlers);
                } while (currentHandlers != previousHandlers);
            }

            remove {
                PropertyChangedEventHandler previousHandlers;
                PropertyChangedEventHandler currentHandlers = _propertyChangedHandlers;
                do {
                    previousHandlers = currentHandlers;
                    // Same retry loop as add, so a concurrent subscribe or unsubscribe is never
                    // lost.
                    currentHandlers = System.Threading.Interlocked.CompareExchange(
                        ref _propertyChangedHandlers,
                        (PropertyChangedEventHandler)Delegate.Remove(previousHandlers, value),
                        currentHandlers);
                } while (currentHandlers != previousHandlers);
            }
        }

        /// <summary>
        /// Call this when a variable with the given name has changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            // Copying the field first means a handler removed on another thread after the null
            // check cannot cause a null invocation.
            var propHandler = _propertyChangedHandlers;
            if (propHandler != null) {
                propHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
