/*
 * Builds the pooled UI markers for the cave maps (player arrows, pins and exit portals) and
 * positions portal markers on the mini or full map. Pools only grow: markers beyond what the
 * current data needs are hidden, not destroyed. Portal positions map world X/Z offsets to panel
 * pixels, and marker scale is adjusted to the zoom. Arrow rotation comes from the camera for the
 * local player and from the transform for others.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull;

internal sealed partial class CaveMapFeature
{
    /// <summary>
    /// Creates a 36x36 arrow centred on its parent, hidden until a caller shows it; it ignores
    /// raycasts so it never blocks map clicks.
    /// </summary>
    private static CaveMapPlayerArrow CreatePlayerArrow(Transform parent, string name)
    {
        var arrowObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPlayerArrow));
        arrowObject.transform.SetParent(parent, false);
        var rect = arrowObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(36f, 36f);
        var arrow = arrowObject.GetComponent<CaveMapPlayerArrow>();
        arrow.raycastTarget = false;
        arrow.maskable = true;
        arrow.SetVisible(false);
        return arrow;
    }

    private static CaveMapPinMarker CreatePinMarker(Transform parent, string name)
    {
        var markerObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
        markerObject.transform.SetParent(parent, false);
        var rect = markerObject.GetComponent<RectTransform>();
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(20f, 20f);
        var image = markerObject.GetComponent<Image>();
        image.raycastTarget = false;
        image.maskable = true;
        image.preserveAspect = true;
        var outline = markerObject.GetComponent<Outline>();
        outline.effectColor = new Color32(39, 27, 18, 240);
        outline.effectDistance = new Vector2(1.1f, -1.1f);
        outline.useGraphicAlpha = true;
        // CreateText anchors to the marker's top edge, so a y of -26 on a 20-pixel marker puts the
        // label 6 pixels below the icon. The label and the marker both start inactive.
        var labelObject = CreateText(markerObject.transform, "Cave Pin Name", string.Empty, new Vector2(0f, -26f), new Vector2(160f, 20f), 12, TextAnchor.UpperCenter, new Color32(255, 236, 199, 255)).GetComponent<Text>();
        var labelOutline = labelObject.gameObject.AddComponent<Outline>();
        labelOutline.effectColor = new Color32(25, 20, 15, 255);
        labelOutline.effectDistance = new Vector2(1f, -1f);
        labelObject.gameObject.SetActive(false);
        markerObject.SetActive(false);
        return new CaveMapPinMarker(image, labelObject);
    }

    /// <summary>
    /// Appends markers until the pool holds count, named with a 1-based suffix such as "prefix 3".
    /// Nothing is created while the parent is missing, and the pool never shrinks.
    /// </summary>
    private static void EnsurePinMarkerPool(List<CaveMapPinMarker> markers, Transform parent, int count, string prefix)
    {
        if (!parent) return;
        while (markers.Count < count)
            markers.Add(CreatePinMarker(parent, prefix + " " + (markers.Count + 1)));
    }

    private static void EnsurePlayerArrowPool(List<CaveMapPlayerArrow> arrows, Transform parent, int count, string prefix)
    {
        if (!parent) return;
        while (arrows.Count < count)
            arrows.Add(CreatePlayerArrow(parent, prefix + " " + (arrows.Count + 1)));
    }

    private void UpdatePortalMarkers(CaveMapData map, Vector3 origin, Vector2 panelCenter, float pixelsPerMeter, bool fullMap)
    {
        // Each map keeps its own pool. On the mini map, portals share the player-arrow layer.
        var markers = fullMap ? fullMapPortalMarkers : miniMapPortalMarkers;
        var parent = fullMap ? fullMapPanRect : miniMapPlayerArrowRoot;
        if (!parent) return;
        while (markers.Count < map.Portals.Count)
        {
            var markerObject = new GameObject("Cave Exit Portal", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPortalMarker));
            markerObject.transform.SetParent(parent, false);
            var markerRect = markerObject.GetComponent<RectTransform>();
            markerRect.pivot = markerRect.anchorMin = markerRect.anchorMax = new Vector2(0.5f, 0.5f);
            markerRect.sizeDelta = new Vector2(34f, 34f);
            var marker = markerObject.GetComponent<CaveMapPortalMarker>();
            marker.raycastTarget = false;
            markers.Add(marker);
            if (fullMap)
            {
                // Only full-map markers get an "Exit" label; mini-map markers leave Label null,
                // which the loop below checks for.
                var labelObject = CreateText(markerObject.transform, "Cave Exit Label", GetText("Exit", "Saída"), new Vector2(0f, -21f), new Vector2(64f, 18f), 12, TextAnchor.MiddleCenter, new Color32(130, 235, 233, 255));
                marker.Label = labelObject.GetComponent<Text>();
            }
        }
        for (var i = 0; i < markers.Count; i++)
        {
            var marker = markers[i];
            // A marker shows only when its index has a portal, the portal is on the floor band
            // being drawn, and its room has at least one explored cell.
            var visible = i < map.Portals.Count &&
                map.Portals[i].FloorBand == (fullMap ? activeFloorBand : MinimapFloorBand) &&
                HasExploredCells(map, map.Portals[i].RoomId);
            if (marker.gameObject.activeSelf != visible) marker.gameObject.SetActive(visible);
            if (!visible) continue;
            var mapped = map.Portals[i].Position - origin;
            // Only the world X/Z offset from the origin is used; Z becomes screen Y. For example,
            // a portal 5 m east of the origin at 10 pixels per metre lands 50 pixels right of
            // panelCenter.
            var anchorPosition = panelCenter + new Vector2(mapped.x, mapped.z) * pixelsPerMeter;
            // On the full map the scale is divided by the zoom so markers keep roughly the same
            // on-screen size; for example, zoom 2 gives 0.5 if that exceeds DefaultSmallMapZoom.
            // On the mini map it grows with the square root of the zoom, clamped: zoom 4 gives 1.4
            // (clamped from 2), and zoom 1 gives 1.
            var scale = fullMap ? 1f / Mathf.Max(DefaultSmallMapZoom, fullMapZoomScale) : Mathf.Clamp(Mathf.Sqrt(smallMapZoomScale), 0.8f, 1.4f);
            marker.SetPose(anchorPosition, scale);
            if (!marker.Label) continue;
            // The text is re-read on every update so a language change shows up. It is assigned
            // only when it differs.
            var text = GetText("Exit", "Saída");
            if (marker.Label.text != text) marker.Label.text = text;
        }
    }

    private float GetPlayerArrowRotation(Transform player, Transform localPlayer)
    {
        var worldForward = player.forward;
        if (player == localPlayer)
        {
            // Camera.main is resolved again at most once per unscaled second, or at once if the
            // cached camera is gone.
            if (!caveLocalCamera || Time.unscaledTime >= nextLocalCameraResolveAt)
            {
                nextLocalCameraResolveAt = Time.unscaledTime + 1f;
                caveLocalCamera = Camera.main;
            }
            if (caveLocalCamera) worldForward = caveLocalCamera.transform.forward;
        }
        var direction = new Vector2(worldForward.x, worldForward.z);
        // Looking almost straight up or down leaves no horizontal heading, so the arrow points up.
        if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;
        else direction.Normalize();
        // Map +Z becomes screen-up.
        return Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f;
    }

    private static void StretchRect(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
