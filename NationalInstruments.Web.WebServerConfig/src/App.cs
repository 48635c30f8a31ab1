using System.Windows;

namespace NationalInstruments.Web.WebServerConfig
{
    /// <summary>
    /// Provides application level state: the address of the target that served the plug-in,
    /// which WebServers sets when it starts.
    /// </summary>
    public class App : Application
    {
        public static string ServerIP;
        public static string HttpScheme;
    }
}
