// Stand-in for the target's sign-in service: users with passwords and permissions, and the
// permissions of someone not signed in, from users.xml in the data folder.
//   POST /login (username, password)  200: the session id, then a permission a line; 403: refused
//   GET /login/permissions             the permissions of the request's session (or of nobody)
//   POST /logout                       ends the request's session
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        internal const string SessionCookie = "_appwebSessionId_";

        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        private XElement Users()
        {
            return XDocument.Load(Path.Combine(DataFolder, "users.xml")).Root;
        }

        /// <summary>The user of the request's session, or null for someone not signed in.</summary>
        internal string SessionUser(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies[SessionCookie];
            string user;
            return cookie != null && _sessions.TryGetValue(cookie.Value, out user) ? user : null;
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
                string session = Guid.NewGuid().ToString("N");
                _sessions[session] = name;
                Answer(context, 200, string.Join("\n", new[] { session }.Concat(PermissionsOf(name))));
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
