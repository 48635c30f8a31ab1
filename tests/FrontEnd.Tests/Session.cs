using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.Net.Sockets;
using Host;
using Target;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontEnd.Tests
{
    /// <summary>A module started as the host runner starts it, against stubs/Target on a copy of its sample data.</summary>
    public sealed class Session : IDisposable
    {
        /// <param name="login">"USER PASSWORD" of the shell's user, signed in before the module starts</param>
        /// <param name="prepare">Changes to the data before the target starts</param>
        public Session(string assembly, string start, string login = null, Action<string> prepare = null)
        {
            Data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "frontend-" + Guid.NewGuid().ToString("N"));
            Copy(System.IO.Path.Combine(RepositoryRoot(), "stubs", "Target", "data"), Data);
            // The Application web servers listen on free ports too.
            foreach (string config in Directory.GetFiles(System.IO.Path.Combine(Data, "webservers"), "*.xml"))
            {
                XDocument document = XDocument.Load(config);
                XElement listen = document.Descendants("Listen").FirstOrDefault();
                if (listen != null && !config.EndsWith("System.xml"))
                {
                    listen.Value = FreePort().ToString();
                    document.Save(config);
                }
            }
            prepare?.Invoke(Data);
            int port = FreePort();
            Target = TargetServer.Start(port, Data);
            _start = () => new Runner(new Uri("http://127.0.0.1:" + port + "/"), assembly, start, login?.Split(' '));
            Runner = _start();
        }

        private readonly Func<Runner> _start;

        /// <summary>Starts the module anew against the same target, as a second browser would.</summary>
        public void Reopen()
        {
            Runner.Dispose();
            Runner = _start();
        }

        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public string Data { get; private set; }
        public TargetServer Target { get; private set; }
        public Runner Runner { get; private set; }

        public string Do(string command)
        {
            return Runner.Execute(command);
        }

        /// <summary>Waits for a condition that timers or the target bring about, up to the given time.</summary>
        public bool Until(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        public string Screen
        {
            get { return Runner.Screen(); }
        }

        /// <summary>The text that the named element shows, read off the screen as the runner prints it.</summary>
        public string Text(string name)
        {
            string[] lines = Screen.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int start = lines[i].IndexOf(" #" + name + " \"");
                if (start < 0)
                {
                    continue;
                }
                // Further lines of the text follow at the element's indent, behind "  | ".
                string indent = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length) + "  | ";
                string text = lines[i].Substring(start + name.Length + 4);
                while (i + 1 < lines.Length && lines[i + 1].StartsWith(indent))
                {
                    text += "\n" + lines[++i].Substring(indent.Length);
                }
                return text.Substring(0, text.LastIndexOf('"'));
            }
            return null;
        }

        public void Dispose()
        {
            Runner.Dispose();
            Target.Dispose();
            Directory.Delete(Data, true);
        }

        private static string RepositoryRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(System.IO.Path.Combine(folder, "FrontEnd.slnx")))
            {
                folder = System.IO.Path.GetDirectoryName(folder);
            }
            return folder;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                Copy(folder, System.IO.Path.Combine(to, System.IO.Path.GetFileName(folder)));
            }
        }
    }
}
