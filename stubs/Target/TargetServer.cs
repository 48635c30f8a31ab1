// Stand-in for the target device's web servers: the System web server on the given port, with the
// calls of each service in a file of its own (partial class).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Target
{
    public partial class TargetServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        private TargetServer(int port, string dataFolder)
        {
            Port = port;
            DataFolder = Path.GetFullPath(dataFolder);
        }

        public int Port { get; private set; }

        public string DataFolder { get; private set; }

        public static TargetServer Start(int port, string dataFolder)
        {
            TargetServer server = new TargetServer(port, dataFolder);
            server._listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            foreach (int applicationPort in server.ApplicationPorts().Keys)
            {
                server._listener.Prefixes.Add("http://127.0.0.1:" + applicationPort + "/");
            }
            server._listener.Start();
            new Thread(server.Listen) { IsBackground = true, Name = "target" }.Start();
            return server;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                bool handled;
                lock (_lock)
                {
                    string application;
                    if (context.Request.Url.Port != Port && ApplicationPorts().TryGetValue(context.Request.Url.Port, out application))
                    {
                        handled = ServeSignIn(context, path) || ServeApplication(context, path, application) || ServeDeployedService(context, path, application);
                    }
                    else
                    {
                        handled = ServeSignIn(context, path) || ServeConsole(context, path) || ServeFiles(context, path) || ServeSslAdmin(context, path) || ServeWebServers(context, path) || ServeSoftware(context, path);
                    }
                }
                if (!handled)
                {
                    Answer(context, 404, "Not found");
                }
            }
            catch (Exception e)
            {
                try
                {
                    Answer(context, 500, e.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        internal static void Answer(HttpListenerContext context, int status, string body, string contentType = "text/plain")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        internal static string ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The fields of a form body or query (name=value&amp;…).</summary>
        internal static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                fields[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            }
            return fields;
        }
    }
}
