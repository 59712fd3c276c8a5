using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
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
        /// <summary>The other plug-ins' stand-ins that can be loaded beside it (stubs/Mods).</summary>
        public static readonly string[] OtherPlugins = { "BetterArchery", "BowTrajectory", "PassiveTree", "ConfigurationManager", "Jotunn", "SatelliteMap", "StarLevelSystem" };
        // The plug-in's static fields as they stood before its first load in this process.
        private static List<(FieldInfo Field, object Value, int Count)> pluginStatics;
        private readonly TextWriter output;
        private readonly List<string> log = new List<string>();
        private readonly List<BaseUnityPlugin> others = new List<BaseUnityPlugin>();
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

        /// <summary>
        /// Loads the plug-in with CONFIG_DIR as BepInEx's config folder, then builds the world.
        /// The named other plug-ins (see OtherPlugins, or "all") are loaded first, as BepInEx would
        /// find them beside it.
        /// </summary>
        public static Host Load(string configDir, TextWriter output = null, bool buildWorld = true, params string[] otherPlugins)
        {
            Directory.CreateDirectory(configDir);
            // The game's own assemblies are loaded before BepInEx starts any plug-in.
            foreach (string game in new[] { "assembly_valheim", "assembly_utils" })
            {
                Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, game + ".dll"));
            }
            var host = new Host(output) { ConfigDir = configDir };
            Paths.ConfigPath = configDir;
            host.manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host.manager);
            foreach (string name in otherPlugins.Contains("all") ? OtherPlugins : otherPlugins)
            {
                BaseUnityPlugin other = Chainloader.Load(PluginType(name), host.manager);
                host.others.Add(other);
                host.output.WriteLine("Loaded " + other.Info.Metadata.Name + " " + other.Info.Metadata.Version);
            }
            Type pluginType = PluginType("CameraCull");
            ResetPluginStatics(pluginType.Assembly);
            host.Plugin = Chainloader.Load(pluginType, host.manager);
            host.output.WriteLine("Loaded " + host.Plugin.Info.Metadata.Name + " " + host.Plugin.Info.Metadata.Version);
            foreach (string patch in host.Patches())
            {
                host.output.WriteLine("  patch " + patch);
            }
            if (buildWorld)
            {
                host.World = World.Build(host.output);
                host.Frames(2);
            }
            return host;
        }

        // The class marked [BepInPlugin] in NAME.dll beside the program, as the chainloader finds it.
        private static Type PluginType(string assemblyName)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
            return assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        }

        // The game loads the plug-in once per process; here it may be loaded again, so its static
        // fields are put back as they stood before the first load (collections that were empty
        // then are emptied; read-only fields keep their object).
        private static void ResetPluginStatics(Assembly assembly)
        {
            if (pluginStatics != null)
            {
                foreach ((FieldInfo field, object value, int count) in pluginStatics)
                {
                    if (!field.IsInitOnly) field.SetValue(null, value);
                    if (count == 0) value.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
                }
                return;
            }
            pluginStatics = new List<(FieldInfo, object, int)>();
            foreach (Type type in assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral || field.IsDefined(typeof(ThreadStaticAttribute))) continue;
                    object value = field.GetValue(null);
                    int count = value is Array || value == null ? -1 : value.GetType().GetProperty("Count")?.GetValue(value) as int? ?? -1;
                    pluginStatics.Add((field, value, count));
                }
            }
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
                case "plugins": break;
                case "passive": PassiveTree.TamingHunting.S.Set((PassiveTree.Stat)Enum.Parse(typeof(PassiveTree.Stat), word[1], true), F(2)); Frames(1); break;
                case "unload": Unload(); break;
                default: World.Run(word); break;
            }
        }

        /// <summary>Destroys the plug-in as BepInEx does on shutdown, then lists the patches still installed.</summary>
        public void Unload()
        {
            if (Plugin == null) return;
            Chainloader.Unload(Plugin);
            Plugin = null;
            Time.Step(1f / 60f);
            List<string> left = Patches().Where(p => p.Contains(PluginGuid)).ToList();
            output.WriteLine("Unloaded; patches left: " + left.Count + (left.Count > 0 ? " (under the plug-in's own separate Harmony ids, which its unload does not remove)" : ""));
            foreach (string patch in left)
            {
                output.WriteLine("  patch " + patch);
            }
        }

        private void OnLog(string line) => log.Add(line);

        /// <summary>
        /// Unloads everything and clears the scene, input and leftover patches, so that the next
        /// Host in this process starts as a fresh game would.
        /// </summary>
        public void Dispose()
        {
            Unload();
            for (int i = others.Count - 1; i >= 0; i--)
            {
                if (others[i]) Chainloader.Unload(others[i]);
            }
            foreach (string owner in Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList())
            {
                if (owner.StartsWith(PluginGuid, StringComparison.Ordinal)) new Harmony(owner).UnpatchAll(owner);
            }
            ManualLogSource.Written -= OnLog;
            World?.Dispose();
            foreach (GameObject item in UnityEngine.Object.Live<GameObject>().Where(g => !g.transform.parent))
            {
                UnityEngine.Object.DestroyImmediate(item);
            }
            foreach (UnityEngine.Object item in UnityEngine.Object.Live<UnityEngine.Object>())
            {
                UnityEngine.Object.DestroyImmediate(item);
            }
            MonoBehaviour.coroutines.Clear();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                Input.SetKey(key, false);
            }
            Input.EndFrame();
            Input.mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            Time.timeScale = 1f;
            PassiveTree.TamingHunting.S.Set(PassiveTree.Stat.ArrowRange, 0f);
        }
    }
}
