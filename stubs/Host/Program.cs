// The host runner: stand-in for the browser and the configuration shell around a module.
// Usage: Host --server http://127.0.0.1:PORT/ ASSEMBLY [START], then commands on standard input.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args[0] != "--server")
            {
                Console.Error.WriteLine("usage: Host --server http://127.0.0.1:PORT/ ASSEMBLY [START]");
                return 2;
            }
            using (Runner runner = new Runner(new Uri(args[1]), args[2], args.Length > 3 ? args[3] : null))
            {
                Console.Write(runner.Screen());
                Console.Write(runner.TakeOutput());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "quit")
                    {
                        break;
                    }
                    Console.Write(runner.Execute(line));
                }
            }
            return 0;
        }
    }
}
