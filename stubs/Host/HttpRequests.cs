// The host runner's count of the web requests a module has under way, so that it can wait for
// their answers before it shows the screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Host
{
    internal sealed class HttpRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        private static int _inFlight;
        private static IDisposable _subscription;

        public static int InFlight
        {
            get { return Volatile.Read(ref _inFlight); }
        }

        public static void Watch()
        {
            if (_subscription == null)
            {
                _subscription = DiagnosticListener.AllListeners.Subscribe(new HttpRequests());
            }
        }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }
        }

        public void OnNext(KeyValuePair<string, object> value)
        {
            if (value.Key == "System.Net.Http.HttpRequestOut.Start")
            {
                Interlocked.Increment(ref _inFlight);
            }
            else if (value.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}
