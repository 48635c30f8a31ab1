/*
 * Holds three display strings for an installation (directory, install time and version) and
 * notifies bound views when they change. Each setter compares the new value with the stored one
 * and raises PropertyChanged only on a real change, passing the property's name as text.
 */
using System.ComponentModel;

namespace WebServicesManagement.Models
{
    public class Statistics : INotifyPropertyChanged
    {
        public Statistics()
        {

        }
        private string _directory;
        public string Directory
        {
            get { return _directory; }
            set
            {
                if (_directory != value)
                {
                    _directory = value;
                    // The string passed must match the property name exactly, or bindings to it
                    // will not refresh.
                    OnPropertyChanged("Directory");
                }
            }
        }
        private string _installTime;
        public string InstallTime
        {
            get { return _installTime; }
            set
            {
                if (_installTime != value)
                {
                    _installTime = value;
                    OnPropertyChanged("InstallTime");
                }
            }
        }
        private string _labViewVersion;
        public string LabViewVersion
        {
            get { return _labViewVersion; }
            set
            {
                if (_labViewVersion != value)
                {
                    _labViewVersion = value;
                    OnPropertyChanged("LabViewVersion");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so the setters still work before any view has
            // bound.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
