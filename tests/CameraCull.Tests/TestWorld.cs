using System;
using System.IO;
using CameraCull.Example;

namespace CameraCull.Tests
{
    /// <summary>
    /// Loads the plug-in and the example's world the way the example does, in a fresh config
    /// folder; disposing unloads everything and deletes the folder. Load reloads (LoadWithConfig writes the file first,
    /// or with other plug-ins beside it). Tests share static state (the engine's scene, Harmony,
    /// the plug-in's statics) and run one at a time.
    /// </summary>
    public abstract class TestWorld : IDisposable
    {
        private Host host;

        protected TestWorld()
        {
            Load();
        }

        protected string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "cameracull-test-" + Guid.NewGuid().ToString("N"));
        protected string ConfigFile => Path.Combine(ConfigDir, CameraCull.Example.Host.PluginGuid + ".cfg");
        protected StringWriter Output { get; } = new StringWriter();
        protected Host Host => host;
        protected World World => Host.World;

        /// <summary>Unloads, then loads the plug-in again (with the named other plug-ins, or "all", beside it).</summary>
        protected Host Load(params string[] otherPlugins)
        {
            host?.Dispose();
            host = CameraCull.Example.Host.Load(ConfigDir, Output, true, otherPlugins);
            return host;
        }

        /// <summary>Unloads, writes the config file (null: none), and loads again.</summary>
        protected void LoadWithConfig(string text)
        {
            host?.Dispose();
            host = null;
            if (text == null) File.Delete(ConfigFile);
            else File.WriteAllText(ConfigFile, text);
            Load();
        }

        /// <summary>Runs script commands, one a line, as the example's script does.</summary>
        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        protected string Print() => Printer.Print(Host);

        public void Dispose()
        {
            host?.Dispose();
            host = null;
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
