// The host runner: stand-in for the browser and the configuration shell around a module.
// Usage: Host --server http://127.0.0.1:PORT/ [--login USER PASSWORD] ASSEMBLY [START], then commands
// on standard input. With --login the user is signed in to the shell before the module starts.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] login = args.Length > 4 && args[2] == "--login" ? new[] { args[3], args[4] } : null;
            int module = login == null ? 2 : 5;
            if (args.Length <= module || args[0] != "--server")
            {
                Console.Error.WriteLine("usage: Host --server http://127.0.0.1:PORT/ [--login USER PASSWORD] ASSEMBLY [START]");
                return 2;
            }
            using (Runner runner = new Runner(new Uri(args[1]), args[module], args.Length > module + 1 ? args[module + 1] : null, login))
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
