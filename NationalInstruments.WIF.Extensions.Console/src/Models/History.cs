using System;
using System.ComponentModel;

namespace NationalInstruments.WIF.Extensions.Console.Models
{
    /// <CodeGenSummary Revision="1">
    /// The History class holds a data model.
    /// </CodeSummary>
    public class History : INotifyPropertyChanged
    {
        uint _historyLength = 0;

        /// <CodeGenSummary Revision="1">
        /// Initializes a new instance of the History class.
        /// </CodeSummary>
        public History(uint historyLength)
        {
            // Going through the setter validates the constructor argument as well.
            HistoryLength = historyLength;
        }

        // Must be implmented by DataContext object for binding
#region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

#endregion

        public uint HistoryLength
        {
            get { return _historyLength; }
            set
            {
                // Both bounds are inclusive. An out-of-range value throws, which the TwoWay
                // binding with ValidatesOnExceptions reports as a validation error, leaving the
                // old length in place.
                if (value <= Constants.Values.MaxHistoryLength && value >= Constants.Values.MinHistoryLength)
                {
                    _historyLength = value;
                    OnPropertyChanged("HistoryLength");
                }
                else
                {
                    throw new ArgumentOutOfRangeException(StringLibrary.RangeViolationException);
                }
            }
        }

        protected void OnPropertyChanged(string p)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(p));
        }
    }
}
