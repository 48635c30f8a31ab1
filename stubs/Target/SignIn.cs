// Stand-in for the target's sign-in service: users with passwords and permissions, and the
// permissions of someone not signed in, from users.xml in the data folder.
//   POST /login (username, password)  200: the session id, the session's encryption key (base64),
//                                      then a permission a line; 403: refused
//   POST /login/encryptkey             a session of nobody's with an encryption key: its id, its key
//   GET /login/permissions             the permissions of the request's session (or of nobody)
//   POST /logout                       ends the request's session
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        internal const string SessionCookie = "_appwebSessionId_";

        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        /// <summary>Who signed in (null for nobody) and the key their answers are encrypted with.</summary>
        internal class Session
        {
            public string User;
            public byte[] Key;
        }

        private XElement Users()
        {
            return XDocument.Load(Path.Combine(DataFolder, "users.xml")).Root;
        }

        /// <summary>The user of the request's session, or null for someone not signed in.</summary>
        internal string SessionUser(HttpListenerRequest request)
        {
            Session session = SessionOf(request);
            return session == null ? null : session.User;
        }

        internal Session SessionOf(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies[SessionCookie];
            Session session;
            return cookie != null && _sessions.TryGetValue(cookie.Value, out session) ? session : null;
        }

        private string NewSession(string user)
        {
            string id = Guid.NewGuid().ToString("N");
            _sessions[id] = new Session { User = user, Key = RandomNumberGenerator.GetBytes(32) };
            return id + "\n" + Convert.ToBase64String(_sessions[id].Key);
        }

        internal IEnumerable<string> PermissionsOf(string user)
        {
            XElement holder = user == null
                ? Users().Element("Anonymous")
                : Users().Elements("User").FirstOrDefault(u => (string)u.Attribute("name") == user);
            return holder == null ? Enumerable.Empty<string>() : holder.Elements("Permission").Select(p => p.Value);
        }

        private bool ServeSignIn(HttpListenerContext context, string path)
        {
            HttpListenerRequest request = context.Request;
            if (path == "/login" && request.HttpMethod == "POST")
            {
                Dictionary<string, string> form = ParseForm(ReadBody(request));
                string name = form.GetValueOrDefault("username", "");
                XElement user = Users().Elements("User").FirstOrDefault(u => (string)u.Attribute("name") == name);
                if (user == null || (string)user.Attribute("password") != form.GetValueOrDefault("password", ""))
                {
                    Answer(context, 403, "Forbidden");
                    return true;
                }
                Answer(context, 200, string.Join("\n", new[] { NewSession(name) }.Concat(PermissionsOf(name))));
                return true;
            }
            if (path == "/login/encryptkey" && request.HttpMethod == "POST")
            {
                Answer(context, 200, NewSession(null));
                return true;
            }
            if (path == "/login/permissions")
            {
                Answer(context, 200, string.Join("\n", PermissionsOf(SessionUser(request))));
                return true;
            }
            if (path == "/logout" && request.HttpMethod == "POST")
            {
                Cookie cookie = request.Cookies[SessionCookie];
                if (cookie != null)
                {
                    _sessions.Remove(cookie.Value);
                }
                Answer(context, 200, "");
                return true;
            }
            return false;
        }
    }
}
