namespace NationalInstruments.Config.Software.Models
{
    using System;

    /// <summary>
    /// EventArgs for a QueryCompletedCallback.
    /// </summary>
    public class QueryCompletedArgs
    {
        /// <summary>
        /// Initializes a new instance of a QueryCompletedArgs class.
        /// </summary>
        /// <param name="state">The inner state carrying values from the request.</param>
        /// <param name="errorCode">The error code returned by the query.</param>
        /// <param name="message">The message returned by the query, if any.</param>
        /// <param name="ex">The exception thrown by the query, if any.</param>
        public QueryCompletedArgs(QueryState state, QueryErrorCode errorCode, string message = null, Exception ex = null)
        {
            // Message and Exception default to null. Success callbacks pass only the state and
            // QueryErrorCode.None, and failure callbacks often pass an exception with a null
            // message, so consumers must check both for null before use.
            this.State = state;
            this.ErrorCode = errorCode;
            this.Message = message;
            this.Exception = ex;
        }

        /// <summary>
        /// Gets the inner state carrying values from the request.
        /// </summary>
        /// <value>The QueryState with values from the request.</value>
        public QueryState State { get; private set; }

        /// <summary>
        /// Gets the error code, if any, returned by the query.
        /// </summary>
        /// <value>The QueryErrorCode returned by the query.</value>
        public QueryErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Gets the message, if any, returned by the query.
        /// </summary>
        /// <value>The message returned by the query, if any.</value>
        public string Message { get; private set; }

        /// <summary>
        /// Gets an Exception, if any, returned by the query.
        /// </summary>
        /// <value>The thrown Exception.</value>
        public Exception Exception { get; private set; }
    }
}
