/*
 * Extends ObservableCollection so that a batch of items can be added or removed without a change
 * notification for each item. The batch is announced afterwards as a single Reset. A flag shared
 * by both bulk methods is checked in the OnCollectionChanged override to hold notifications back
 * during each loop.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace WebServicesManagement.ViewModels
{
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        private bool _suppressNotification;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification="Base class implementation does not throw ArgumentNullException")]
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // While the flag is set, the events from each Add or Remove are dropped, so listeners
            // never see the collection halfway through a batch.
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        public void AddAll(IEnumerable<T> list)
        {
            if (list == null)
                throw new System.ArgumentNullException("list");

            _suppressNotification = true;

            foreach (T item in list)
            {
                Add(item);
            }
            _suppressNotification = false;
            // One Reset replaces the suppressed Add events, so three items give listeners one
            // event instead of three.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void RemoveAll(IEnumerable<T> list)
        {
            if (list == null)
                throw new System.ArgumentNullException ("list");

            _suppressNotification = true;

            foreach (T item in list)
            {
                Remove(item);
            }
            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
