namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// State carried along with a web query: its completion callback, request and user data.
    /// </summary>
    public class QueryState
    {
        /// <summary>
        /// QueryUserData stays null with this overload, and WebRequestObject is set separately
        /// after construction.
        /// </summary>
        public QueryState(QueryCompletedCallback callBack)
        {
            QueryCallback = callBack;
        }

        public QueryState(QueryCompletedCallback callback, object userData) : this(callback)
        {
            UserData = userData;
        }

        public QueryCompletedCallback QueryCallback { get; private set; }

        /// <summary>
        /// This is a public field, not a property, so it can be assigned at any point before or
        /// after the request starts.
        /// </summary>
        public System.Net.WebRequest WebRequestObject;

        public object UserData { get; private set; }
    }
}
