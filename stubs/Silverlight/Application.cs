// Stand-in for the Silverlight runtime: the application object, its host and start-up, and the
// hooks through which the host runner (stubs/Host) plays the browser.
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key)
        {
            return ContainsKey(key);
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost { Source = HostServices.Source };
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public SilverlightHost Host { get; private set; }

        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Markup.XamlLoader.LoadComponent(component, resourceLocator);
        }

        internal void RaiseStartup()
        {
            if (Startup != null)
            {
                Startup(this, new StartupEventArgs());
            }
        }

        internal void RaiseExit()
        {
            if (Exit != null)
            {
                Exit(this, EventArgs.Empty);
            }
        }

        internal static void Reset()
        {
            Current = null;
        }

        /// <summary>An exception that escaped code on the UI thread.</summary>
        internal static void ReportUnhandled(Exception e)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(e, false);
            if (Current != null && Current.UnhandledException != null)
            {
                Current.UnhandledException(Current, args);
            }
            if (!args.Handled)
            {
                HostServices.Report("unhandled exception: " + e);
            }
        }
    }

    /// <summary>What the browser around the plug-in answers; the host runner sets it.</summary>
    internal static partial class HostServices
    {
        /// <summary>The address the plug-in was served from.</summary>
        internal static Uri Source;

        /// <summary>Where the browser's side shows what the plug-in sends it (script errors, messages).</summary>
        internal static Action<string> Output = Console.WriteLine;

        internal static void Report(string text)
        {
            Output(text);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        /// <summary>The page's script is the browser's: the host runner prints what it is sent.</summary>
        public object Eval(string code)
        {
            HostServices.Report("eval: " + code);
            return null;
        }
    }
}

namespace System.Windows.Browser
{
    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return Net.WebUtility.UrlEncode(s);
        }
    }
}
