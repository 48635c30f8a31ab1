// Stand-in for the target device's web servers: one console program on loopback that does the
// target's work on a data folder. Usage: Target --port 8080 --data DIR
using System;
using System.Threading;

namespace Target
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string data = "data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }
            using (TargetServer server = TargetServer.Start(port, data))
            {
                Console.WriteLine("Target stand-in on http://127.0.0.1:" + port + "/ over " + server.DataFolder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
