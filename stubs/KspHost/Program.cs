// The stand-in host's start: dotnet run --project stubs/KspHost -- <scene file> [root]
using System;
using System.IO;

namespace KspHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: KspHost <scene file> [root]"); return 2; }
            string root = args.Length > 1 ? args[1] : Host.FindRoot(Directory.GetCurrentDirectory());
            var host = new Host(root);
            host.LoadPlugins();
            host.Open(File.ReadAllText(args[0]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                if (!host.Command(line, Console.Out)) break;
            }
            host.Close();
            return 0;
        }
    }
}
