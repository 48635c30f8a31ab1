using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WebServicesManagement.Models
{
    /// <summary>
    /// Allows the ability to set the AsyncResult 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class AsyncResult<T>
    {
        private T _ResultData;
        private Exception _Exception;
        private object _AsyncState;

        private object _lock = new object();
        private AsyncResultState _state;

        /// <summary>
        /// This gets the result data that was set, but this should likely
        /// not be accessed by the callee of AsyncResult. They should use GetResult to
        /// safely grab the data and check for errors.
        /// </summary>
        public T ResultData
        {
            get
            {
                lock (_lock)
                {
                    return _ResultData;
                }
            }
        }

        public Exception Exception
        {
            get
            {
                lock (_lock)
                {
                    return _Exception;
                }
            }
        }

        public object AsyncState
        {
            get
            {
                lock (_lock)
                {
                    return _AsyncState;
                }
            }
        }

        public AsyncResultState State
        {
            get
            {
                lock (_lock)
                {
                    return _state;
                }
            }
        }

        private AsyncResult()
        {
            throw new NotImplementedException();
        }
        public AsyncResult(T initialResultData, Object asyncState)
        {
            this._ResultData = initialResultData;
            this._Exception = null;

            this._AsyncState = asyncState;

            this._state = AsyncResultState.UNSET;
        }

        public void SetSuccess(T data)
        {
            lock (_lock)
            {
                _ResultData = data;
                // Clears any earlier error, so the last Set call decides the outcome.
                _Exception = null;

                _state = AsyncResultState.SUCCESSSET;
            }
        }

        public void SetError(Exception e)
        {
            lock (_lock)
            {
                // ResultData keeps its earlier value; GetResult throws the exception instead.
                _Exception = e;

                _state = AsyncResultState.ERRORSET;
            }
        }

        /// <summary>
        /// Throws while unset, and rethrows the stored exception on error, which resets its stack
        /// trace to here.
        /// </summary>
        public T GetResult()
        {
            lock (_lock)
            {
                if (_state == AsyncResultState.UNSET)
                {
                    throw new Exception("No result has been set.");
                }

                if (_Exception == null)
                {
                    return _ResultData;
                }
                else
                {
                    throw _Exception;
                }
            }
        }
    }

    /// <summary>
    /// Similar to AsyncResult, this class only represents whether or not an operation as completed, and it if succeed.
    /// This class does NOT have a method that allow the ability to set a result.
    /// </summary>
    public class AsyncResult : AsyncResult<object>
    {
        public AsyncResult(Object asyncState) : base(null, asyncState)
        {

        }

        /// <summary>
        /// Marks completion with a null result for operations that produce no value.
        /// </summary>
        public void SetSuccess()
        {
            SetSuccess(null);
        }
    }

}
