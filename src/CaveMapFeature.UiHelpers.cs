/*
 * Shared UI helpers for the cave map: text and button factories, layout copying, keeping the small
 * overlay just above the native minimap image, and teardown. CreateText and CreateButton both
 * anchor to the parent's top centre, so a positive width extends equally both ways and negative y
 * moves down. DestroyOverlay restores the native map visuals first, then destroys the created
 * roots and resets every reference, pool and cache so a later build starts fresh.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull;

internal sealed partial class CaveMapFeature
{
    private static Text ConfigureText(Text text, int fontSize, TextAnchor alignment, Color color)
    {
        // Uses Unity's built-in legacy font, so no font asset has to be found. With overflow on
        // both axes, text is never wrapped or clipped to its rect, and it ignores raycasts.
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = fontSize;
        text.alignment = alignment;
        text.color = color;
        text.raycastTarget = false;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        return text;
    }

    private static GameObject CreateText(Transform parent, string name, string value, Vector2 position, Vector2 size, int fontSize, TextAnchor alignment, Color color)
    {
        var textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        textObject.transform.SetParent(parent, false);
        var rect = textObject.GetComponent<RectTransform>();
        // The top-centre anchor and top pivot make position the offset of the text's top edge from
        // the parent's top centre.
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        var text = ConfigureText(textObject.GetComponent<Text>(), fontSize, alignment, color);
        text.text = value;
        // Returns the GameObject, not the Text; callers fetch the component themselves.
        return textObject;
    }

    private static Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action)
    {
        var buttonObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(parent, false);
        var rect = buttonObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        var image = buttonObject.GetComponent<Image>();
        image.color = new Color32(61, 45, 32, 238);
        // Unlike the other graphics, the button image must receive raycasts, since it is what gets
        // clicked.
        image.raycastTarget = true;
        var button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(action);
        var textObject = new GameObject(name + " Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        textObject.transform.SetParent(buttonObject.transform, false);
        // The label fills the whole button, and its Text ignores raycasts so clicks reach the
        // image.
        StretchRect(textObject.GetComponent<RectTransform>());
        var text = ConfigureText(textObject.GetComponent<Text>(), 14, TextAnchor.MiddleCenter, new Color32(255, 224, 175, 255));
        text.text = label;
        return button;
    }

    /// <summary>
    /// Offsets are written after anchoredPosition and sizeDelta. They derive from the same values,
    /// so the destination ends up matching the source's layout whatever its anchors.
    /// </summary>
    private static void CopyRectTransform(RectTransform source, RectTransform destination)
    {
        destination.anchorMin = source.anchorMin;
        destination.anchorMax = source.anchorMax;
        destination.pivot = source.pivot;
        destination.anchoredPosition = source.anchoredPosition;
        destination.sizeDelta = source.sizeDelta;
        destination.offsetMin = source.offsetMin;
        destination.offsetMax = source.offsetMax;
        destination.localScale = source.localScale;
        destination.localRotation = source.localRotation;
    }

    private void PlaceOverlayAfterImage()
    {
        if (!overlayRoot || !minimapSmallImage) return;
        var native = minimapSmallImage.rectTransform;
        if (!native || !native.parent) return;
        var overlayTransform = overlayRoot.transform;
        // If the native image has moved to another parent, the overlay follows it and copies its
        // layout again.
        if (overlayTransform.parent != native.parent)
        {
            overlayTransform.SetParent(native.parent, false);
            CopyRectTransform(native, overlayRoot.GetComponent<RectTransform>());
        }
        // The same slot rule as at creation: directly after the image, clamped to the last index.
        // It is set only when it differs.
        var index = Mathf.Min(native.GetSiblingIndex() + 1, native.parent.childCount - 1);
        if (overlayTransform.GetSiblingIndex() != index) overlayTransform.SetSiblingIndex(index);
    }

    private void DestroyOverlay()
    {
        // Native minimap visuals are restored before anything is destroyed.
        RestoreSmallMapImage();
        RestoreLargeMapImage();
        SetNativeSmallMapPinsSuppressed(false);
        RestoreSatelliteSmallMapGraphics();
        RestoreStarLevelOverlays();
        if (overlay)
        {
            // The root to destroy is overlayRoot, or the plan's own GameObject if the root is
            // gone. Destroying it takes all the mini-map children with it.
            var smallRoot = overlayRoot ? overlayRoot : overlay.gameObject;
            overlay = null;
            miniMapPlan = null;
            miniMapPanRect = null;
            miniMapPlayerArrowRoot = null;
            miniMapFloorLabel = null;
            overlayRoot = null;
            if (smallRoot)
            {
                // Fields are cleared before Destroy. Unity destroys the object at the end of the
                // frame, and until then nothing here points at it.
                UnityEngine.Object.Destroy(smallRoot);
            }
        }
        else if (overlayRoot)
        {
            var smallRoot = overlayRoot;
            overlay = null;
            miniMapPlan = null;
            miniMapPanRect = null;
            miniMapPlayerArrowRoot = null;
            miniMapFloorLabel = null;
            overlayRoot = null;
            UnityEngine.Object.Destroy(smallRoot);
        }
        if (fullMapOverlayRoot)
        {
            var worldRoot = fullMapOverlayRoot;
            fullMapOverlayRoot = null;
            UnityEngine.Object.Destroy(worldRoot);
        }
        if (fullMapControlsHost)
        {
            var controlsHost = fullMapControlsHost;
            fullMapControlsHost = null;
            fullMapControlsRoot = null;
            UnityEngine.Object.Destroy(controlsHost);
        }
        fullMapPlan = null;
        fullMapPanRect = null;
        fullMapPinRoot = null;
        fullMapBackdrop = null;
        fullMapArrow = null;
        miniMapPinRoot = null;
        // Pooled markers were children of the destroyed roots, so the pools are emptied and
        // rebuilt from scratch next time.
        miniMapPlayerArrows.Clear();
        fullMapPlayerArrows.Clear();
        miniMapPinMarkers.Clear();
        fullMapPinMarkers.Clear();
        cavePinData.Clear();
        cavePinDeduplication.Clear();
        miniMapPortalMarkers.Clear();
        fullMapPortalMarkers.Clear();
        cavePlayerTransforms.Clear();
        nativeRemoteMarkers.Clear();
        nativeRemoteMarkerCount = 0;
        nativeLocalMarker = null;
        fullMapModeLabel = null;
        fullMapFloorLabel = null;
        fullMapModeButton = null;
        fullMapPreviousFloorButton = null;
        fullMapNextFloorButton = null;
        fullMapControlsRoot = null;
        miniMapBackgroundSize = Vector2.zero;
        lastRenderedMap = null;
        // Cached revisions, layout and frames go back to the -1 sentinel.
        lastRenderedRevision = -1;
        fullMapLayoutRevision = -1;
        lastSmallZoomReadFrame = -1;
        lastFullMapMode = -1;
        // The minimap references are dropped, so they must be found again before CreateOverlay,
        // which returns early without minimapSmallImage.
        minimapInstance = null;
        minimapSmallImage = null;
        minimapLargeImage = null;
        minimapLargeRoot = null;
        nextCavePinRefreshAt = 0f;
        // Zoom returns to 1, and the pin refresh time to 0.
        fullMapZoomScale = 1f;
    }
}
