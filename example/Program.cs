using System;
using System.IO;

namespace CameraCull.Example
{
    /// <summary>
    /// Does BepInEx's part and the game's part: loads the plug-in, builds a small world, then runs
    /// the script one command a line and prints what a player would see.
    /// Usage: dotnet run --project example -- SCRIPT [CONFIG_DIR]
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
            using (var host = Host.Load(configDir, Console.Out))
            {
                foreach (string line in File.ReadAllLines(args[0]))
                {
                    host.Run(line);
                }
            }
            return 0;
        }
    }
}
