// Stand-in for the Satellite Map plug-in: it lays a picture of the land over the small map, on a
// layer named "SatelliteMap" inside the map image.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace SatelliteMap
{
    public static class SatelliteMapApi
    {
        public static RawImage SmallMapLayer { get; internal set; }
    }

    [BepInPlugin("satellitemap", "Satellite Map", "1.0.0")]
    public class SatelliteMapPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            Minimap minimap = Minimap.instance;
            if (SatelliteMapApi.SmallMapLayer || !minimap || !minimap.m_mapImageSmall) return;
            GameObject layer = new GameObject("SatelliteMap", typeof(RectTransform), typeof(RawImage));
            RectTransform rect = layer.GetComponent<RectTransform>();
            rect.SetParent(minimap.m_mapImageSmall.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            SatelliteMapApi.SmallMapLayer = layer.GetComponent<RawImage>();
        }

        private void LateUpdate()
        {
            RawImage layer = SatelliteMapApi.SmallMapLayer;
            if (layer && Minimap.instance && Minimap.instance.m_mapImageSmall) layer.uvRect = Minimap.instance.m_mapImageSmall.uvRect;
        }

        private void OnDestroy()
        {
            if (SatelliteMapApi.SmallMapLayer) Destroy(SatelliteMapApi.SmallMapLayer.gameObject);
            SatelliteMapApi.SmallMapLayer = null;
        }
    }
}
