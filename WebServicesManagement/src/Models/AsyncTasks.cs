using System;

namespace WebServicesManagement.Models
{
    // Async Result State:

    public enum AsyncResultState { UNSET, SUCCESSSET, ERRORSET };



    //  Async Result delegates:

    public delegate void AsyncResultCallback(AsyncResult ar);
    /// <summary>
    /// Generic form of the result callback; the handler receives the typed AsyncResult&lt;T&gt; so
    /// it can read the value without casting.
    /// </summary>
    public delegate void AsyncResultCallback<T>(AsyncResult<T> ar);


    // Public Counter interface

    public interface IPublicTaskCounter
    {
        /// <summary>
        /// Number of tasks currently tracked by the counter.
        /// </summary>
        Int32 Count { get; }
        Boolean IsBusy { get; }
        /// <summary>
        /// Handlers get the signed change in count and the new total, e.g. going from 2 to 3 tasks
        /// passes diff 1 and total 3.
        /// </summary>
        event TaskCounterStateChangedEventHandler TaskCountChanged;
        /// <summary>
        /// Raised only when IsBusy flips, whereas TaskCountChanged is raised on every change to
        /// Count.
        /// </summary>
        event TaskCounterStateChangedEventHandler BusyStatusChanged;
    }

    
    // Task Counter state changed event handler:

    public delegate void TaskCounterStateChangedEventHandler(IPublicTaskCounter sender, Int32 taskCountDiff, Int32 taskCountTotal, Boolean isBusy);
}
