using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WebServicesManagement.Models
{
    /// <summary>
    /// This TaskCounter is used to count the number of asynchronous tasks that need to finish for
    /// some routine to finish such as refreshing something, and it detects the busy state of that
    /// as well.
    /// 
    /// The count is protected much that operations on count and BusyState caanot be in parallel with each other.
    /// </summary>
    public class TaskCounter : IPublicTaskCounter
    {
        /// <summary>
        /// Gets the current number of tasks left.
        /// </summary>
        public int Count 
        { 
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            } 
        }


        /// <summary>
        /// Detects whether any tasks have stayed in progress (i.e. TaskCounter.Count  > 0)
        /// </summary>
        public bool IsBusy
        { 
            get
            {
                lock(_lock)
                {
                    return _count > 0;
                }
            } 
        }


        #region Events

        /// <summary>
        /// Event called when ANY change of the counter has occured (i.e. Begin/EndTask).
        /// </summary>
        public event TaskCounterStateChangedEventHandler TaskCountChanged;

        /// <summary>
        /// Event called only when the counter enters the busy state (count = 0 becomes count > 0) and leaves
        /// the busy state (count > 0 becomes count = 0).
        /// </summary>
        public event TaskCounterStateChangedEventHandler BusyStatusChanged;

        #endregion

        // This object is responsible for locking access to protecting the task count
        private readonly object _lock = new object();

        /// <summary>
        /// The core of what this object does. Lets it keep track of how many things
        /// are running.
        /// </summary>
        private int _count;


        /// <summary>
        /// Initialize the task counter to be specific count
        /// </summary>
        /// <param name="initialTaskCount">
        /// 
        /// </param>
        public TaskCounter(int initialTaskCount)
        {
            // The initial count is not checked; starting negative stays not busy until BeginTask
            // raises the count above zero.
            _count = initialTaskCount;
        }

        /// <summary>
        /// Initialize the task counter to be specific count
        /// </summary>
        public TaskCounter()
            : this(0)
        {
        }

        /// <summary>
        /// This function notifys this object that a asynchronous task has begun, so raise the counter.
        /// 
        /// It also fires the TaskCountChanged and BusyStatusChanged event if the counter had 0 tasks and 
        /// a task was begun or the counter had tasks and now has zero tasks.
        /// </summary>
        public void BeginTask()
        {
            // Both events are raised while the lock is held, so handlers run on the calling thread
            // and any counter call they make on another thread waits until they return.
            lock (_lock)
            {
                var oldCount = _count;
                bool oldBusyState = oldCount > 0;

                ++_count;

                // The delta is always +1 here and -1 in EndTask; it is passed so that one handler
                // can serve both calls.
                int delta = _count - oldCount;
                bool newBusyState = _count > 0;

                // Fire the TaskCountChanged anyway
                if (TaskCountChanged != null)
                {
                    TaskCountChanged(this, delta, _count, newBusyState);
                }

                // Fire the BusyStateChanged event if it has changed
                if (BusyStatusChanged != null && oldBusyState != newBusyState)
                {
                    BusyStatusChanged(this, delta, _count, newBusyState);
                }
            }
        }
        /// <summary>
        /// This fucntion notifies this object that an asynchronous task has ended,
        /// and thus the task total needs to be decremented.
        /// 
        /// It also fires the TaskCountChanged and BusyStatusChanged event if the counter had 1 task and 
        /// a task has ended (i.e. now has 0 tasks)
        /// 
        /// It is an error to call this when there is no tasks going in progress, and it
        /// will cause an exception.
        /// </summary>
        /// <exception cref="Exception">
        /// If there are no tasks in progress when this is called.
        /// </exception>
        public void EndTask()
        {
            // Make tis call atomic using lock
            lock (_lock)
            {

                // Ending with no open task throws before any state changes, so a stray EndTask
                // never drives the count negative.
                if (_count <= 0)
                {
                    // Throw an exception if we are calling the end task function
                    // without anything going ont.
                    throw new Exception("Unable to decrement task count since it is currently "
                        + _count.ToString() + ".");
                }

                var oldCount = _count;
                bool oldBusyState = oldCount > 0;

                _count--;
                
                int delta = _count - oldCount;
                bool newBusyState = _count > 0;

                // Fire the TaskCountChanged anyway
                if (TaskCountChanged != null)
                {
                    TaskCountChanged(this, delta, _count, newBusyState);
                }

                // Fire the BusyStateChanged event if it has changed
                if (BusyStatusChanged != null && oldBusyState != newBusyState)
                {
                    BusyStatusChanged(this, delta, _count, newBusyState);
                }
            }
        }
    }
}
