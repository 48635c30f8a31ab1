// Stand-in for the configuration application that hosts the software page: its authenticator,
// over the same sign-in session as NIAuthenticator.
using System;
using System.Linq;
using System.Net;
using System.Windows;
using NationalInstruments.Security.Authentication.Client;

namespace NationalInstruments.Config.MAX
{
    public delegate void MaxLoginLogoutEventHandler(object sender, MaxLoginLogoutEventArgs e);
    public delegate void MaxPermissionsChangedEventHandler(object sender, MaxPermissionsChangedEventArgs e);

    public class MaxLoginLogoutEventArgs : EventArgs
    {
    }

    public class MaxPermissionsChangedEventArgs : EventArgs
    {
    }

    public class ExternalHostApp
    {
        private static readonly ExternalHostApp _current = new ExternalHostApp();
        private ExternalAuthenticator _authenticator;

        public static ExternalHostApp Current
        {
            get { return _current; }
        }

        /// <summary>The authenticator of the shell's sign-in client (a new one for each module the host starts).</summary>
        public ExternalAuthenticator Authenticator
        {
            get
            {
                if (_authenticator == null || _authenticator.Client != NIAuthenticator.Instance)
                {
                    _authenticator = new ExternalAuthenticator(NIAuthenticator.Instance);
                }
                return _authenticator;
            }
        }
    }

    public class ExternalAuthenticator
    {
        internal ExternalAuthenticator(NIAuthenticator client)
        {
            Client = client;
            client.LoginCompleted += (s, e) => LoginCompleted?.Invoke(this, new MaxLoginLogoutEventArgs());
            client.LogoutCompleted += (s, e) => LogoutCompleted?.Invoke(this, new MaxLoginLogoutEventArgs());
            // The configuration application tells of new permissions on its UI thread.
            client.PermissionsChanged += (s, e) => Deployment.Current.Dispatcher.BeginInvoke(() => PermissionsChanged?.Invoke(this, new MaxPermissionsChangedEventArgs()));
        }

        internal NIAuthenticator Client { get; private set; }

        public event MaxLoginLogoutEventHandler LoginCompleted;
        public event MaxLoginLogoutEventHandler LogoutCompleted;
        public event MaxPermissionsChangedEventHandler PermissionsChanged;

        public bool HasPermission(string name)
        {
            return Client.Permissions.Any(permission => permission.Name == name);
        }

        public WebRequest CreateWebRequest(Uri requestUri)
        {
            return Client.CreateWebRequest(requestUri);
        }
    }
}
