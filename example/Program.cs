using System;
using System.IO;
using System.Linq;

namespace CameraCull.Example
{
    /// <summary>
    /// Does BepInEx's part and the game's part: loads the plug-in, builds a small world, then runs
    /// the script one command a line and prints what a player would see.
    /// Usage: dotnet run --project example -- SCRIPT [CONFIG_DIR]
    /// A script line "plugins NAME..." (or "plugins all") loads other plug-ins' stand-ins beside it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CameraCull.Example SCRIPT [CONFIG_DIR]");
                return 2;
            }
            string configDir = args.Length > 1
                ? args[1]
                : Path.Combine(Path.GetTempPath(), "cameracull-" + Guid.NewGuid().ToString("N"));
            string[] script = File.ReadAllLines(args[0]);
            // "plugins NAME..." lines name the other plug-ins loaded beside it (or "all").
            string[] plugins = script.Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 1 && words[0] == "plugins").SelectMany(words => words.Skip(1)).ToArray();
            using (var host = Host.Load(configDir, Console.Out, true, plugins))
            {
                foreach (string line in script)
                {
                    host.Run(line);
                }
            }
            return 0;
        }
    }
}
