using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CameraCull.Example
{
    /// <summary>
    /// The loader's part (config folder, the plug-in loaded from CameraCull.dll as the chainloader
    /// does, unload) and the game's part (the world, frames of scripted input, what is on screen).
    /// Tests use it the same way.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string PluginGuid = "com.welvato.valheim.cameracull";
        private readonly TextWriter output;
        private readonly List<string> log = new List<string>();
        private GameObject manager;

        private Host(TextWriter output)
        {
            this.output = output ?? TextWriter.Null;
            ManualLogSource.Written += OnLog;
        }

        public BaseUnityPlugin Plugin { get; private set; }
        public World World { get; private set; }
        public string ConfigDir { get; private set; }
        public string ConfigFile => Path.Combine(ConfigDir, PluginGuid + ".cfg");
        public IReadOnlyList<string> Log => log;
        internal int LogPrinted { get; set; }

        /// <summary>Loads the plug-in with CONFIG_DIR as BepInEx's config folder, then builds the world.</summary>
        public static Host Load(string configDir, TextWriter output = null, bool buildWorld = true)
        {
            Directory.CreateDirectory(configDir);
            var host = new Host(output) { ConfigDir = configDir };
            Paths.ConfigPath = configDir;
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CameraCull.dll"));
            Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            host.manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host.manager);
            host.Plugin = Chainloader.Load(pluginType, host.manager);
            host.output.WriteLine("Loaded " + host.Plugin.Info.Metadata.Name + " " + host.Plugin.Info.Metadata.Version);
            foreach (string patch in host.Patches())
            {
                host.output.WriteLine("  patch " + patch);
            }
            if (buildWorld)
            {
                host.World = World.Build();
                host.Frames(2);
            }
            return host;
        }

        /// <summary>Every Harmony patch now installed, as "Type.Method: prefix,postfix ... (owner)".</summary>
        public List<string> Patches()
        {
            var lines = new List<string>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(method);
                var kinds = new List<string>();
                if (info.Prefixes.Count > 0) kinds.Add(info.Prefixes.Count + " prefix");
                if (info.Postfixes.Count > 0) kinds.Add(info.Postfixes.Count + " postfix");
                if (info.Transpilers.Count > 0) kinds.Add(info.Transpilers.Count + " transpiler");
                if (info.Finalizers.Count > 0) kinds.Add(info.Finalizers.Count + " finalizer");
                if (kinds.Count == 0) continue;
                lines.Add(method.DeclaringType?.Name + "." + method.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name)) + "): "
                    + string.Join(", ", kinds) + " [" + string.Join(",", info.Owners) + "]");
            }
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.Step(1f / 60f);
            }
        }

        /// <summary>Sets a config value as Configuration Manager would: through the bound entry.</summary>
        public void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

        /// <summary>Runs one script command (see the README).</summary>
        public void Run(string line)
        {
            string[] word = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0 || word[0].StartsWith("#")) return;
            float F(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
            switch (word[0])
            {
                case "frames": Frames(int.Parse(word[1], CultureInfo.InvariantCulture)); break;
                case "scroll": Input.Scroll(F(1)); Frames(1); break;
                case "mouse": Input.MoveMouse(F(1), F(2)); Frames(1); break;
                case "key": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), word[2], true), word[1] == "down"); Frames(1); break;
                case "button": Input.SetMouseButton(int.Parse(word[2], CultureInfo.InvariantCulture), word[1] == "down"); Frames(1); break;
                case "set": Set(word[1].Replace('_', ' '), word[2], string.Join(" ", word.Skip(3))); Frames(1); break;
                case "print": output.Write(Printer.Print(this)); break;
                case "unload": Unload(); break;
                default: World.Run(word); break;
            }
        }

        public void Unload()
        {
            if (Plugin == null) return;
            Chainloader.Unload(Plugin);
            Plugin = null;
            Time.Step(1f / 60f);
            output.WriteLine("Unloaded; patches left: " + Patches().Count);
        }

        private void OnLog(string line) => log.Add(line);

        public void Dispose()
        {
            Unload();
            ManualLogSource.Written -= OnLog;
            World?.Dispose();
            if (manager) UnityEngine.Object.DestroyImmediate(manager);
        }
    }
}
