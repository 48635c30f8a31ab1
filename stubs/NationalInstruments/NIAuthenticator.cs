// Stand-in for the shell's sign-in client. Sign-in itself is not rebuilt: the client asks the target
// (stubs/Target) for a session with a user name and password, and for that session's permissions;
// the web requests it creates carry the session as a cookie.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace NationalInstruments.Security.Authentication.Client
{
    public class Permission
    {
        public Permission(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public PermissionsChangedEventArgs(Permission[] permissions)
        {
            Permissions = permissions;
        }

        public Permission[] Permissions { get; private set; }
    }

    public class LoginCompletedEventArgs : EventArgs
    {
        public LoginCompletedEventArgs(HttpStatusCode code, object userState)
        {
            Code = code;
            UserState = userState;
        }

        public HttpStatusCode Code { get; private set; }
        public object UserState { get; private set; }
    }

    public class LogoutCompletedEventArgs : EventArgs
    {
    }

    public class NIAuthenticator
    {
        /// <summary>The cookie that carries the session, as the target names it.</summary>
        internal const string SessionCookie = "_appwebSessionId_";

        private static NIAuthenticator _instance;
        private string _session;

        public enum BackendSecurityStatus
        {
            Enabled,
            Disabled
        }

        public delegate void LoginCompletedEventHandler(object sender, LoginCompletedEventArgs e);
        public delegate void LogoutCompletedEventHandler(object sender, LogoutCompletedEventArgs e);
        public delegate void PermissionsChangedEventHandler(object sender, PermissionsChangedEventArgs e);

        public NIAuthenticator(Uri host)
        {
            Host = new Uri(host.GetLeftPart(UriPartial.Authority) + "/");
            Permissions = new Permission[0];
            try
            {
                Permissions = ReadPermissions(Send("GET", "login/permissions", null));
            }
            catch (WebException)
            {
                // A target that does not answer grants nothing.
            }
        }

        /// <summary>The client of the target that served the plug-in.</summary>
        public static NIAuthenticator Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NIAuthenticator(Application.Current.Host.Source);
                }
                return _instance;
            }
        }

        public Uri Host { get; private set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool LoggedIn { get; private set; }

        /// <summary>The signed-in session's encryption key.</summary>
        public byte[] Key { get; private set; }
        public Permission[] Permissions { get; private set; }

        /// <summary>The target stand-in always checks who signs in.</summary>
        public BackendSecurityStatus SecurityStatus
        {
            get { return BackendSecurityStatus.Enabled; }
        }

        public event LoginCompletedEventHandler LoginCompleted;
        public event LogoutCompletedEventHandler LogoutCompleted;
        public event PermissionsChangedEventHandler PermissionsChanged;

        /// <summary>A request to the target that carries this client's session.</summary>
        public WebRequest CreateWebRequest(Uri requestUri)
        {
            return new NIAuthHttpWebRequest(requestUri, _session);
        }

        /// <summary>Signs in with Username and Password; LoginCompleted tells how it went.</summary>
        public void LoginAsync(object userState)
        {
            string body = "username=" + Uri.EscapeDataString(Username ?? "") + "&password=" + Uri.EscapeDataString(Password ?? "");
            NIAuthHttpWebRequest.Run(() =>
            {
                HttpStatusCode code = HttpStatusCode.OK;
                try
                {
                    string[] lines = Send("POST", "login", body);
                    _session = lines[0];
                    Key = Convert.FromBase64String(lines[1]);
                    LoggedIn = true;
                    Permissions = ReadPermissions(lines.Skip(2).ToArray());
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    code = response == null ? HttpStatusCode.ServiceUnavailable : response.StatusCode;
                    Password = null;
                }
                LoginCompleted?.Invoke(this, new LoginCompletedEventArgs(code, userState));
                if (code == HttpStatusCode.OK)
                {
                    PermissionsChanged?.Invoke(this, new PermissionsChangedEventArgs(Permissions));
                }
            });
        }

        /// <summary>Ends the session; the permissions fall back to those of someone not signed in.</summary>
        public void LogoutAsync()
        {
            NIAuthHttpWebRequest.Run(() =>
            {
                try
                {
                    Send("POST", "logout", "");
                }
                catch (WebException)
                {
                }
                _session = null;
                Key = null;
                LoggedIn = false;
                Username = null;
                Password = null;
                try
                {
                    Permissions = ReadPermissions(Send("GET", "login/permissions", null));
                }
                catch (WebException)
                {
                    Permissions = new Permission[0];
                }
                LogoutCompleted?.Invoke(this, new LogoutCompletedEventArgs());
                PermissionsChanged?.Invoke(this, new PermissionsChangedEventArgs(Permissions));
            });
        }

        /// <summary>Opens a session of nobody's whose encryption key the target encrypts its answers with.</summary>
        public IAsyncResult BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            return Begin(() =>
            {
                string[] lines = Send("POST", "login/encryptkey", "");
                _session = lines[0];
                return Convert.FromBase64String(lines[1]);
            }, callback, state);
        }

        public byte[] EndOpenEncryptKey(IAsyncResult asyncResult)
        {
            return ((Task<byte[]>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>Ends the session that BeginOpenEncryptKey opened.</summary>
        public IAsyncResult BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            return Begin(() =>
            {
                Send("POST", "logout", "");
                _session = null;
                return new byte[0];
            }, callback, state);
        }

        public void EndCloseEncryptKey(IAsyncResult asyncResult)
        {
            ((Task<byte[]>)asyncResult).GetAwaiter().GetResult();
        }

        private static IAsyncResult Begin(Func<byte[]> work, AsyncCallback callback, object state)
        {
            TaskCompletionSource<byte[]> source = new TaskCompletionSource<byte[]>(state);
            NIAuthHttpWebRequest.Run(() =>
            {
                try
                {
                    source.SetResult(work());
                }
                catch (Exception e)
                {
                    source.SetException(e);
                }
                callback?.Invoke(source.Task);
            });
            return source.Task;
        }

        /// <summary>Forgets the client of the last module the host ran.</summary>
        internal static void Reset()
        {
            _instance = null;
        }

        private static Permission[] ReadPermissions(string[] lines)
        {
            return lines.Where(line => line.Length > 0).Select(line => new Permission(line)).ToArray();
        }

        /// <summary>One call to the target's sign-in service; the answer's lines.</summary>
        private string[] Send(string method, string path, string body)
        {
            WebRequest request = CreateWebRequest(new Uri(Host, path));
            request.Method = method;
            request.Timeout = 10000;
            if (body != null)
            {
                request.ContentType = "application/x-www-form-urlencoded";
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            }
        }
    }
}
