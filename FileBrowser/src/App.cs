using System.Windows;
using Path;

namespace FileBrowser
{
    /// <summary>
    /// Provides application level state: the address of the target that served the plug-in and
    /// the path rules, which FileBrowserPage sets when it starts.
    /// </summary>
    public class App : Application
    {
        public static string ServerIP;
        public static string HttpScheme;
        public static PathHelper PathHelper;
    }
}
