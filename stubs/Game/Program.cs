// The game stand-in's entry point: starts the host (BepInEx loader, world, frame loop) in a game
// folder and plays the commands typed on standard input, one a line, until `quit` or the end of input.
using System;
using System.Linq;
using System.Reflection;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The build bakes the repo's game folder in, so `dotnet run` needs no argument.
            string gameDir = args.Length > 0 ? args[0] : typeof(Program).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;
            GameHost host = GameHost.Start(gameDir);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                // Echoed so that a piped script reads as a transcript.
                Console.WriteLine("> " + line.Trim());
                host.Run(line);
                if (host.HasQuit)
                {
                    return 0;
                }
            }
            // The end of the input is a quit too.
            host.Run("quit");
            return 0;
        }
    }
}
