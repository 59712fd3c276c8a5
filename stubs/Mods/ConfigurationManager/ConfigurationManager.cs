// Stand-in for BepInEx's Configuration Manager plug-in: its settings window opens and closes with
// its hotkey, F1 by default.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        private ConfigEntry<KeyboardShortcut> keybind;

        public bool DisplayingWindow { get; set; }

        private void Awake()
        {
            keybind = Config.Bind("General", "Show config manager", new KeyboardShortcut(KeyCode.F1), "The shortcut that opens and closes the settings window.");
        }

        private void Update()
        {
            if (keybind.Value.IsDown()) DisplayingWindow = !DisplayingWindow;
        }
    }
}
