// Stand-in for the Jotunn library's minimap manager: overlays drawn on the map are redrawn on the
// next frame after their fog is marked dirty.
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        private void Update()
        {
            Managers.MinimapManager.Instance.Update();
        }
    }
}

namespace Jotunn.Managers
{
    public class MinimapManager
    {
        private static MinimapManager instance;
        private bool fogDirty;

        public static MinimapManager Instance => instance ?? (instance = new MinimapManager());

        // How many times the overlays were redrawn.
        internal int Redraws { get; private set; }

        private void SetFogDirty()
        {
            fogDirty = true;
        }

        internal void Update()
        {
            if (!fogDirty || !Minimap.instance) return;
            fogDirty = false;
            Redraws++;
        }
    }
}
