// The example host: starts a session in a game folder (--root DIR, default a new temp folder),
// then runs the commands read from standard input, one a line, echoing each with its result.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--root");
            string root = at >= 0 && at + 1 < args.Length
                ? Path.GetFullPath(args[at + 1])
                : Path.Combine(Path.GetTempPath(), "grabandclimbit-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Console.WriteLine("game folder: " + root);
            using var session = new Session(root, Console.WriteLine);
            for (string line; (line = Console.ReadLine()) != null;)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                Console.WriteLine(session.Run(line));
                if (session.Ended) break;
            }
            return 0;
        }
    }
}
