// Stand-in for the web services deployed on an Application web server. The user's code behind them
// can't run here, so a method answers with the values it was sent: its URL parameters by name, the
// query string's fields, the body, the content type and the custom headers, as
// <Response><Terminal><Name>…</Name><Value>…</Value></Terminal>…</Response>.
// A request is matched to the service's routing templates (/SERVICE/TEMPLATE, :name a parameter)
// for its HTTP method; a template with permissions needs a session that holds them.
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
        private static readonly string[] StandardHeaders =
        {
            "Host", "Connection", "Content-Length", "Content-Type", "Cookie", "Accept", "Accept-Encoding", "Expect",
            "Authorization", "traceparent", "tracestate", "X-NI-AUTHENTICATION", "X-NI-DATE"
        };

        private bool ServeDeployedService(HttpListenerContext context, string path, string server)
        {
            HttpListenerRequest request = context.Request;
            string[] segments = Uri.UnescapeDataString(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            string file = segments.Length == 0 ? null : ServiceFile(server, segments[0]);
            if (file == null || !File.Exists(file))
            {
                return false;
            }
            XDocument service = XDocument.Load(file);
            foreach (XElement template in service.Root.Elements("RoutingTemplate").Where(t => (string)t.Element("HTTPMethod") == request.HttpMethod))
            {
                string[] pattern = ((string)template.Element("TemplateString")).Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (pattern.Length != segments.Length - 1
                    || pattern.Where((p, i) => !p.StartsWith(":") && p != segments[i + 1]).Any())
                {
                    continue;
                }
                IEnumerable<string> needed = template.Element("Permissions").Elements("Permission").Select(p => p.Value);
                if (needed.Except(PermissionsOf(SessionUser(request))).Any())
                {
                    Answer(context, 403, "Forbidden");
                    return true;
                }
                if ((string)service.Root.Attribute("Status") != "STARTED")
                {
                    Answer(context, 503, "The web service is paused");
                    return true;
                }
                List<string> terminals = new List<string>();
                for (int i = 0; i < pattern.Length; i++)
                {
                    if (pattern[i].StartsWith(":"))
                    {
                        terminals.Add(pattern[i].Substring(1));
                        terminals.Add(segments[i + 1]);
                    }
                }
                foreach (KeyValuePair<string, string> field in ParseForm(request.Url.Query))
                {
                    terminals.Add(field.Key);
                    terminals.Add(field.Value);
                }
                string body = ReadBody(request);
                if (body.Length > 0)
                {
                    terminals.Add("Body");
                    terminals.Add(body);
                }
                if (request.ContentType != null)
                {
                    terminals.Add("Content-Type");
                    terminals.Add(request.ContentType);
                }
                foreach (string header in request.Headers.AllKeys.Where(h => !StandardHeaders.Contains(h, StringComparer.OrdinalIgnoreCase)))
                {
                    terminals.Add(header);
                    terminals.Add(request.Headers[header]);
                }
                Answer(context, 200, Terminals(terminals.ToArray()), "text/xml");
                return true;
            }
            Answer(context, 404, "No method of " + segments[0] + " matches");
            return true;
        }
    }
}
