/*
 * Holds the view state for the browser: whether an update is running, the current path, and three
 * display flags for the WebDAV-missing notice, the login or permissions error and the
 * invalid-password error. Each setter stores the value and raises PropertyChanged only when it
 * differs from the current one, so bound views are not refreshed by repeated identical
 * assignments.
 */
using System.ComponentModel;

namespace FileBrowser.ViewModels
{
    public class RootViewModel : INotifyPropertyChanged
    {
        private bool _updating;
        private string _currentPath;
        private bool _displayWebDAVNotInstalled;
        private bool _displayLoginOrPermissionsError;
        private bool _displayInvalidPasswordError;

        public RootViewModel()
        {
            // Updating already defaults to false, so this assignment changes nothing and raises no
            // event.
            Updating = false;
        }

        public bool Updating
        {
            get
            {
                return this._updating;
            }
            set
            {
                if (value != this._updating)
                {
                    this._updating = value;
                    OnPropertyChanged("Updating");
                }
            }
        }

        /// <summary>
        /// Compared by string value, and it starts as null. Setting null again later raises
        /// nothing.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                return this._currentPath;
            }
            set
            {
                if (value != this._currentPath)
                {
                    this._currentPath = value;
                    OnPropertyChanged("CurrentPath");
                }
            }
        }

        /// <summary>
        /// The three Display flags are independent: nothing here keeps them mutually exclusive or
        /// clears one when another is set.
        /// </summary>
        public bool DisplayWebDAVNotInstalled
        {
            get
            {
                return this._displayWebDAVNotInstalled;
            }
            set
            {
                if (value != this._displayWebDAVNotInstalled)
                {
                    this._displayWebDAVNotInstalled = value;
                    OnPropertyChanged("DisplayWebDAVNotInstalled");
                }
            }
        }

        public bool DisplayLoginOrPermissionsError
        {
            get
            {
                return this._displayLoginOrPermissionsError;
            }
            set
            {
                if (value != this._displayLoginOrPermissionsError)
                {
                    this._displayLoginOrPermissionsError = value;
                    OnPropertyChanged("DisplayLoginOrPermissionsError");
                }
            }
        }

        public bool DisplayInvalidPasswordError
        {
            get
            {
                return this._displayInvalidPasswordError;
            }
            set
            {
                if (value != this._displayInvalidPasswordError)
                {
                    this._displayInvalidPasswordError = value;
                    OnPropertyChanged("DisplayInvalidPasswordError");
                }
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached. The string passed must match the property name
        /// exactly, or bindings will not update.
        /// </summary>
        public void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
