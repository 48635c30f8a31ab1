// Stand-in for the target's web servers administration (LVWSSysAdmin) and its Application web
// servers, from the data folder's webservers/ (servers.xml: the servers, whether each is enabled and
// whether SSL is installed; NAME.xml: each server's WebServerConfig; NAME.key: the API key it hands
// out) and webservices/SERVER/ (a file a deployed service, with its status, PID and routing
// templates).
// On the System web server:
//   GET /LVWSSysAdmin/GetServerTime, WebServers (a line a server, NAME+ when enabled), SSLInstalled,
//   GET and POST WebServers/NAME/Config and WebServers/NAME/IsEnabled, WSAPIKey
// On each Application web server, on the Listen port of its config:
//   GET /LVWSSysAdmin/WSAPIKey; signed with that key: GetAllUserServices, GetServiceStatus/13/ID,
//   GetServiceRoutingTemplateInfo/11/ID, SetServiceStatus/(3 pause|5 resume|7 restart)/ID,
//   GetServicePID/14/ID, POST /LVWSDeploySvc/UnregisterWS (exeID, wsName)
// The API key goes out encrypted with the key of the caller's session (AES, the IV first).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        private static readonly TimeSpan SignatureWindow = TimeSpan.FromMinutes(15);

        private string ServersFile
        {
            get { return Path.Combine(DataFolder, "webservers", "servers.xml"); }
        }

        private XDocument Servers()
        {
            return XDocument.Load(ServersFile);
        }

        private XElement ServerElement(XDocument servers, string name)
        {
            return servers.Root.Elements("Server").FirstOrDefault(s => (string)s.Attribute("Name") == name);
        }

        private string ConfigFile(string name)
        {
            return Path.Combine(DataFolder, "webservers", name + ".xml");
        }

        private static int ListenPort(XDocument config)
        {
            return int.Parse(config.Root.Element("GlobalDirectives").Element("Ports").Element("Listen").Value, CultureInfo.InvariantCulture);
        }

        /// <summary>The Application servers (all but System), by the Listen port of their configs.</summary>
        private Dictionary<int, string> ApplicationPorts()
        {
            Dictionary<int, string> ports = new Dictionary<int, string>();
            if (!File.Exists(ServersFile))
            {
                return ports;
            }
            foreach (string name in Servers().Root.Elements("Server").Select(s => (string)s.Attribute("Name")).Where(n => n != "System"))
            {
                ports[ListenPort(XDocument.Load(ConfigFile(name)))] = name;
            }
            return ports;
        }

        private static string Terminals(params string[] namesAndValues)
        {
            XElement response = new XElement("Response");
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                response.Add(new XElement("Terminal", new XElement("Name", namesAndValues[i]), new XElement("Value", namesAndValues[i + 1])));
            }
            return response.ToString();
        }

        private bool ServeWebServers(HttpListenerContext context, string path)
        {
            const string Prefix = "/LVWSSysAdmin/";
            if (!path.StartsWith(Prefix))
            {
                return false;
            }
            HttpListenerRequest request = context.Request;
            string[] parts = path.Substring(Prefix.Length).Split('/');
            XDocument servers = Servers();
            switch (parts[0])
            {
                case "GetServerTime":
                    Answer(context, 200, Terminals("ServerTime", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)));
                    return true;
                case "SSLInstalled":
                    Answer(context, 200, ((bool)servers.Root.Attribute("SSLInstalled")) ? "True" : "False");
                    return true;
                case "WSAPIKey":
                    AnswerKey(context, "System");
                    return true;
                case "WebServers":
                    break;
                default:
                    return false;
            }
            if (parts.Length == 1)
            {
                Answer(context, 200, string.Join("\n", servers.Root.Elements("Server")
                    .Select(s => (string)s.Attribute("Name") + ((bool)s.Attribute("Enabled") ? "+" : ""))));
                return true;
            }
            XElement server = ServerElement(servers, parts[1]);
            if (server == null || parts.Length != 3)
            {
                Answer(context, 404, "No such web server");
                return true;
            }
            if (request.HttpMethod == "POST" && !PermissionsOf(SessionUser(request)).Contains("ManageWebServer"))
            {
                Answer(context, 403, "Forbidden");
                return true;
            }
            switch (parts[2])
            {
                case "Config" when request.HttpMethod == "POST":
                    // A virtual host posted with Remove="true" is taken out of the config.
                    XDocument config = XDocument.Parse(ReadBody(request));
                    config.Root.Elements("VirtualHost").Where(host => (bool?)host.Attribute("Remove") == true).Remove();
                    config.Save(ConfigFile(parts[1]));
                    Answer(context, 200, "");
                    return true;
                case "Config":
                    Answer(context, 200, File.ReadAllText(ConfigFile(parts[1])), "text/xml");
                    return true;
                case "IsEnabled" when request.HttpMethod == "POST":
                    server.SetAttributeValue("Enabled", bool.Parse(ReadBody(request).Trim()));
                    servers.Save(ServersFile);
                    Answer(context, 200, "");
                    return true;
                case "IsEnabled":
                    Answer(context, 200, ((bool)server.Attribute("Enabled")) ? "True" : "False");
                    return true;
            }
            Answer(context, 404, "Not found");
            return true;
        }

        /// <summary>The API key of a server, "access:secret", made the first time it is asked for.</summary>
        private string[] ApiKey(string server)
        {
            string file = Path.Combine(DataFolder, "webservers", server + ".key");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) + ":" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            }
            return File.ReadAllText(file).Trim().Split(':');
        }

        /// <summary>The server's API key, encrypted with the key of the caller's session.</summary>
        private void AnswerKey(HttpListenerContext context, string server)
        {
            Session session = SessionOf(context.Request);
            if (session == null || !PermissionsOf(session.User).Contains("GetWSAPIKey"))
            {
                Answer(context, 403, "Forbidden");
                return;
            }
            string[] key = ApiKey(server);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(session.Key);
                byte[] secret = aes.EncryptCbc(Encoding.UTF8.GetBytes(key[0] + ":" + key[1] + ":" + (int)SignatureWindow.TotalSeconds), aes.IV);
                byte[] body = aes.IV.Concat(secret).ToArray();
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Checks a request's signature against the server's key; refuses it with 403 if wrong.</summary>
        private bool Signed(HttpListenerContext context, string server, byte[] body)
        {
            HttpListenerRequest request = context.Request;
            string authentication = request.Headers["X-NI-AUTHENTICATION"] ?? "";
            string timestamp = request.Headers["X-NI-DATE"] ?? "";
            DateTime date;
            if (DateTime.TryParseExact(timestamp, "yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date)
                && (DateTime.UtcNow - date).Duration() > SignatureWindow)
            {
                context.Response.Headers["Reason-Phrase"] = "X_NI_DATE time is too distant from the server time";
                Answer(context, 403, "Forbidden");
                return false;
            }
            string[] key = ApiKey(server);
            StringBuilder signed = new StringBuilder(request.HttpMethod + request.Url.AbsolutePath + timestamp + key[0]
                + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key[1]))).ToLowerInvariant());
            string scheme = "NIWS";
            if (authentication.StartsWith("NIWS2 "))
            {
                scheme = "NIWS2";
                signed.Append(Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant());
            }
            string expected = scheme + " " + key[0] + ":" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(signed.ToString())));
            if (authentication != expected)
            {
                context.Response.Headers["Reason-Phrase"] = "The signature does not match";
                Answer(context, 403, "Forbidden");
                return false;
            }
            return true;
        }

        private string ServiceFile(string server, string id)
        {
            return Path.Combine(DataFolder, "webservices", server, Path.GetFileName(id) + ".xml");
        }

        /// <summary>The administration calls of an Application web server.</summary>
        private bool ServeApplication(HttpListenerContext context, string path, string server)
        {
            HttpListenerRequest request = context.Request;
            if (path == "/LVWSSysAdmin/WSAPIKey")
            {
                AnswerKey(context, server);
                return true;
            }
            if (!path.StartsWith("/LVWSSysAdmin/") && !path.StartsWith("/LVWSDeploySvc/"))
            {
                return false;
            }
            byte[] body;
            using (MemoryStream content = new MemoryStream())
            {
                request.InputStream.CopyTo(content);
                body = content.ToArray();
            }
            if (!Signed(context, server, body))
            {
                return true;
            }
            string[] parts = path.Split('/');
            IEnumerable<string> permissions = PermissionsOf(SessionUser(request));
            if (path == "/LVWSSysAdmin/GetAllUserServices")
            {
                string folder = Path.Combine(DataFolder, "webservices", server);
                XElement services = new XElement("UserServices", (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0])
                    .OrderBy(f => f, StringComparer.Ordinal).Select(f => new XElement("WSName", Path.GetFileNameWithoutExtension(f))));
                Answer(context, 200, services.ToString());
                return true;
            }
            if (path == "/LVWSDeploySvc/UnregisterWS" && request.HttpMethod == "POST")
            {
                Dictionary<string, string> form = ParseForm(Encoding.UTF8.GetString(body));
                string file = ServiceFile(server, form.GetValueOrDefault("wsName", ""));
                if (!permissions.Contains("UndeployWS"))
                {
                    Answer(context, 403, "Forbidden");
                }
                else if (!File.Exists(file) || (string)XDocument.Load(file).Root.Attribute("PID") != form.GetValueOrDefault("exeID"))
                {
                    Answer(context, 404, "No such web service");
                }
                else
                {
                    File.Delete(file);
                    Answer(context, 200, Terminals("Result", "0"));
                }
                return true;
            }
            string serviceFile = ServiceFile(server, parts[parts.Length - 1]);
            if (parts.Length != 5 || !File.Exists(serviceFile))
            {
                Answer(context, 404, "No such web service");
                return true;
            }
            XDocument service = XDocument.Load(serviceFile);
            switch (parts[2])
            {
                case "GetServiceStatus":
                    Answer(context, 200, Terminals("Status", (string)service.Root.Attribute("Status")));
                    return true;
                case "GetServicePID":
                    Answer(context, 200, Terminals("PID", (string)service.Root.Attribute("PID")));
                    return true;
                case "GetServiceRoutingTemplateInfo":
                    XElement info = new XElement("RoutingTemplateInfo", service.Root.Elements("RoutingTemplate"));
                    Answer(context, 200, Terminals("RoutingTemplateInfo", info.ToString()));
                    return true;
                case "SetServiceStatus":
                    if (!permissions.Contains("ManageWS"))
                    {
                        Answer(context, 403, "Forbidden");
                        return true;
                    }
                    string command = parts[3];
                    service.Root.SetAttributeValue("Status", command == "3" ? "STOPPED" : "STARTED");
                    if (command == "7")
                    {
                        service.Root.SetAttributeValue("PID", Random.Shared.Next(1000, 30000).ToString(CultureInfo.InvariantCulture));
                    }
                    service.Save(serviceFile);
                    Answer(context, 200, Terminals("Result", command == "3" || command == "5" || command == "7" ? "0" : "1"));
                    return true;
            }
            Answer(context, 404, "Not found");
            return true;
        }
    }
}
