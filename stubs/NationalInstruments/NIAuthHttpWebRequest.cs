// Stand-in for the shell's sign-in client: the web request it creates, an HTTP request to the
// target that carries the client's session. It counts the requests whose answer has not yet been
// handed on, so that the host runner can wait for them.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace NationalInstruments.Security.Authentication.Client
{
    public class NIAuthHttpWebRequest : WebRequest
    {
        private static int _pending;
        private readonly HttpWebRequest _request;

        internal NIAuthHttpWebRequest(Uri requestUri, string session)
        {
            _request = (HttpWebRequest)Create(requestUri);
            if (session != null)
            {
                _request.Headers[HttpRequestHeader.Cookie] = NIAuthenticator.SessionCookie + "=" + session;
            }
        }

        /// <summary>Operations begun whose callback has not yet returned.</summary>
        internal static int Pending
        {
            get { return Volatile.Read(ref _pending); }
        }

        public override Uri RequestUri
        {
            get { return _request.RequestUri; }
        }

        public override string Method
        {
            get { return _request.Method; }
            set { _request.Method = value; }
        }

        public override WebHeaderCollection Headers
        {
            get { return _request.Headers; }
            set { _request.Headers = value; }
        }

        public override string ContentType
        {
            get { return _request.ContentType; }
            set { _request.ContentType = value; }
        }

        public override long ContentLength
        {
            get { return _request.ContentLength; }
            set { _request.ContentLength = value; }
        }

        public override ICredentials Credentials
        {
            get { return _request.Credentials; }
            set { _request.Credentials = value; }
        }

        public override bool UseDefaultCredentials
        {
            get { return _request.UseDefaultCredentials; }
            set { _request.UseDefaultCredentials = value; }
        }

        public override int Timeout
        {
            get { return _request.Timeout; }
            set { _request.Timeout = value; }
        }

        public override void Abort()
        {
            _request.Abort();
        }

        public override Stream GetRequestStream()
        {
            return _request.GetRequestStream();
        }

        public override WebResponse GetResponse()
        {
            return _request.GetResponse();
        }

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            return Track(callback, tracked => _request.BeginGetRequestStream(tracked, state));
        }

        public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return _request.EndGetRequestStream(asyncResult);
        }

        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            return Track(callback, tracked => _request.BeginGetResponse(tracked, state));
        }

        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            return _request.EndGetResponse(asyncResult);
        }

        /// <summary>Runs work on the thread pool, counted until it is done.</summary>
        internal static void Run(Action work)
        {
            Interlocked.Increment(ref _pending);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    work();
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            });
        }

        private static IAsyncResult Track(AsyncCallback callback, Func<AsyncCallback, IAsyncResult> begin)
        {
            Interlocked.Increment(ref _pending);
            try
            {
                return begin(result =>
                {
                    try
                    {
                        callback?.Invoke(result);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _pending);
                    }
                });
            }
            catch
            {
                Interlocked.Decrement(ref _pending);
                throw;
            }
        }
    }
}
