// Stand-in for the Star Level System plug-in: creatures grow stronger with distance from the world
// centre; it draws level rings and zones over the small map and shows the level at the player.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using StarLevelSystem.modules.LevelSystem;
using StarLevelSystem.modules.UI;

namespace StarLevelSystem
{
    [BepInPlugin("starlevelsystem", "Star Level System", "1.0.0")]
    public class StarLevelSystemPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            Minimap minimap = Minimap.instance;
            if (DistanceScaleSystem.ringArt == null && minimap && minimap.m_mapImageSmall)
            {
                DistanceScaleSystem.ringArt = new MinimapLineArt("StarLevelRings", minimap.m_mapImageSmall.transform);
                ZoneScaleSystem.zoneArt = new MinimapLineArt("StarLevelZones", minimap.m_mapImageSmall.transform);
                MinimapLevelIndicator.indicatorText = new GameObject("StarLevelIndicator", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                MinimapLevelIndicator.indicatorText.transform.SetParent(minimap.m_mapImageSmall.transform, false);
                MinimapLevelIndicator.indicatorText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            MinimapLevelIndicator.Refresh();
        }

        private void OnDestroy()
        {
            DistanceScaleSystem.ringArt?.Destroy();
            ZoneScaleSystem.zoneArt?.Destroy();
            if (MinimapLevelIndicator.indicatorText) Destroy(MinimapLevelIndicator.indicatorText.gameObject);
            DistanceScaleSystem.ringArt = null;
            ZoneScaleSystem.zoneArt = null;
            MinimapLevelIndicator.indicatorText = null;
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public class MinimapLineArt
    {
        private readonly RawImage overlay;

        public MinimapLineArt(string name, Transform mapImage)
        {
            overlay = new GameObject(name, typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            RectTransform rect = overlay.rectTransform;
            rect.SetParent(mapImage, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        public RawImage GetOverlay()
        {
            return overlay;
        }

        internal void Destroy()
        {
            if (overlay) Object.Destroy(overlay.gameObject);
        }
    }

    public static class DistanceScaleSystem
    {
        public static MinimapLineArt ringArt;

        // One level more for every kilometre from the centre.
        public static int LevelAt(Vector3 position)
        {
            return 1 + (int)(new Vector2(position.x, position.z).magnitude / 1000f);
        }
    }

    public static class ZoneScaleSystem
    {
        public static MinimapLineArt zoneArt;
    }
}

namespace StarLevelSystem.modules.UI
{
    public static class MinimapLevelIndicator
    {
        public static Text indicatorText;

        public static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (!indicatorText || !player) return;
            indicatorText.gameObject.SetActive(true);
            indicatorText.text = "Level " + DistanceScaleSystem.LevelAt(player.transform.position);
        }
    }
}
