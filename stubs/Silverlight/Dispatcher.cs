// Stand-in for the Silverlight runtime: the one UI thread. Every element's and Deployment.Current's
// Dispatcher queue to it in order; DispatcherTimer ticks on it. An exception that escapes an action
// goes to Application.Current.UnhandledException.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
    }

    public class Dispatcher
    {
        private static readonly Dispatcher _current = new Dispatcher();
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly object _lock = new object();
        private readonly Thread _thread;
        private int _busy;
        private DateTime _lastActivity = DateTime.UtcNow;

        private Dispatcher()
        {
            // The UI thread here is a background thread the stub starts for itself, so it does not
            // keep the process alive; in Silverlight the dispatcher runs on the host's UI thread.
            _thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            _thread.Start();
        }

        internal static Dispatcher Current
        {
            get { return _current; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            lock (_lock)
            {
                _queue.Enqueue(a);
                Monitor.Pulse(_lock);
            }
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        /// <summary>Runs an action now when on the UI thread, else queues it there.</summary>
        internal void BeginInvokeOrRun(Action a)
        {
            if (CheckAccess())
            {
                a();
            }
            else
            {
                BeginInvoke(a);
            }
        }

        /// <summary>Runs an action on the UI thread and waits for it (the host's commands).</summary>
        internal void Invoke(Action a)
        {
            if (CheckAccess())
            {
                Execute(a);
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                BeginInvoke(() => { try { a(); } finally { done.Set(); } });
                done.Wait();
            }
        }

        /// <summary>True when nothing is queued or running and nothing has run for the given time.</summary>
        internal bool IsIdleFor(TimeSpan quiet)
        {
            lock (_lock)
            {
                return _queue.Count == 0 && _busy == 0 && DateTime.UtcNow - _lastActivity >= quiet;
            }
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (_lock)
                {
                    while (_queue.Count == 0)
                    {
                        Monitor.Wait(_lock);
                    }
                    action = _queue.Dequeue();
                    _busy++;
                }
                Execute(action);
                lock (_lock)
                {
                    _busy--;
                    _lastActivity = DateTime.UtcNow;
                }
            }
        }

        private static void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                Application.ReportUnhandled(e);
            }
        }
    }

    public class DispatcherTimer
    {
        private static readonly List<DispatcherTimer> _running = new List<DispatcherTimer>();
        private Timer _timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { return _timer != null; }
        }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            TimeSpan interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => Dispatcher.Current.BeginInvoke(OnTick), null, interval, interval);
            lock (_running)
            {
                _running.Add(this);
            }
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
            lock (_running)
            {
                _running.Remove(this);
            }
        }

        private void OnTick()
        {
            if (_timer != null && Tick != null)
            {
                Tick(this, EventArgs.Empty);
            }
        }

        /// <summary>Stops every running timer, when the host closes a module.</summary>
        internal static void StopAll()
        {
            DispatcherTimer[] running;
            lock (_running)
            {
                running = _running.ToArray();
            }
            foreach (DispatcherTimer timer in running)
            {
                timer.Stop();
            }
        }
    }
}

namespace System.Windows
{
    public class Deployment : DependencyObject
    {
        private static readonly Deployment _current = new Deployment();

        public static Deployment Current
        {
            get { return _current; }
        }
    }
}
