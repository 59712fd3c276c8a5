// Stand-in for the BepInEx loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): the plug-in
// attributes and base class, the config folder, the chainloader's table of loaded plug-ins and a
// console log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder here is a BepInEx/config folder under the system temp path, whereas
        /// BepInEx uses the config folder inside its own install folder next to the game.
        /// </summary>
        public static string ConfigPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without a BepInPlugin attribute leaves metadata null, so this stub fails
            // with a NullReferenceException on the next line, whereas BepInEx throws an
            // InvalidOperationException saying the attribute is missing.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info)
                ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // What the chainloader does for each plug-in class: note it as loaded, then add it to the
        // manager object, which runs its Awake.
        internal static BaseUnityPlugin Load(Type pluginType, GameObject manager)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        internal static void Unload(BaseUnityPlugin plugin)
        {
            PluginInfos.Remove(plugin.Info.Metadata.GUID);
            UnityEngine.Object.DestroyImmediate(plugin);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        internal static event Action<string> Written;

        /// <summary>
        /// Each line goes straight to the console and to Written, whereas BepInEx raises a log
        /// event that its registered listeners write out.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Written?.Invoke(line);
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        public void LogDebug(object data) => Log("Debug  ", data);
        public void LogMessage(object data) => Log("Message", data);
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is only constructed, whereas BepInEx also adds it to Logger.Sources so
        /// that listeners receive its messages.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace HarmonyLib
{
    // HarmonyX, which BepInEx ships, has Harmony.UnpatchSelf(); the real Lib.Harmony does not.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
