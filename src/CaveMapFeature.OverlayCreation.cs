/*
 * Builds the cave map UI hierarchies beside the game's native minimap images. The small overlay is
 * a circle-masked sibling placed right after the small image. It stacks a parchment plan, a
 * pannable room plan, a pin layer, a player-marker layer and a floor label; later children draw on
 * top. The full map is a rect-clipped sibling of the large image, holding a zoom/pan root with its
 * plan, pins and a single arrow. The full map's controls live in a separate host that copies the
 * large image's layout. CreateFullMapControls does nothing unless CreateFullMapOverlay has already
 * made the world root.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull;

internal sealed partial class CaveMapFeature
{
    private void CreateOverlay()
    {
        if (!minimapSmallImage) return;
        // The overlay copies the native image's rect and lives under the same parent, so it covers
        // exactly the same area.
        var overlayObject = new GameObject("ImmersiveCameraEnhanced Cave Map", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapCircleMask), typeof(Mask));
        var native = minimapSmallImage.rectTransform;
        overlayObject.transform.SetParent(native.parent, false);
        var overlayRect = overlayObject.GetComponent<RectTransform>();
        CopyRectTransform(native, overlayRect);
        // After SetParent the overlay is the parent's last child. Moving it to the index after the
        // native image makes it draw just above that image; the Min keeps the index in range, e.g.
        // native at 2 among 5 children gives 3.
        overlayRect.SetSiblingIndex(Mathf.Min(native.GetSiblingIndex() + 1, native.parent.childCount - 1));
        overlayRoot = overlayObject;
        var mask = overlayObject.GetComponent<CaveMapCircleMask>();
        mask.raycastTarget = false;
        mask.maskable = false;
        mask.color = Color.white;
        // The circle graphic only defines the clip shape and is not drawn itself.
        overlayObject.GetComponent<Mask>().showMaskGraphic = false;
        var planObject = new GameObject("Cave Map Parchment", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPlan));
        planObject.transform.SetParent(overlayObject.transform, false);
        StretchRect(planObject.GetComponent<RectTransform>());
        overlay = planObject.GetComponent<CaveMapPlan>();
        overlay.raycastTarget = false;
        overlay.maskable = true;
        overlay.color = Color.white;
        // The parchment starts with no rooms or doors and hidden.
        overlay.SetCaveMap(null, null, Vector2.zero, 0f, true);
        overlay.SetVisible(false);
        // Pan content sits in its own full-size rect so the room plan can be shifted by moving
        // this rect alone. Pins and markers are siblings outside it.
        var panObject = new GameObject("Cave Room Pan", typeof(RectTransform));
        panObject.transform.SetParent(overlayObject.transform, false);
        miniMapPanRect = panObject.GetComponent<RectTransform>();
        StretchRect(miniMapPanRect);
        var roomPlanObject = new GameObject("Cave Room Plan", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPlan));
        roomPlanObject.transform.SetParent(panObject.transform, false);
        StretchRect(roomPlanObject.GetComponent<RectTransform>());
        miniMapPlan = roomPlanObject.GetComponent<CaveMapPlan>();
        miniMapPlan.raycastTarget = false;
        miniMapPlan.maskable = true;
        miniMapPlan.color = Color.white;
        // The room plan is handed the visibleRooms and visibleDoors collections.
        miniMapPlan.SetCaveMap(visibleRooms, visibleDoors, Vector2.zero, 0f, false);
        miniMapPlan.SetVisible(false);
        var pinObject = new GameObject("Cave Map Pins", typeof(RectTransform));
        pinObject.transform.SetParent(overlayObject.transform, false);
        miniMapPinRoot = pinObject.transform;
        StretchRect(pinObject.GetComponent<RectTransform>());
        // Created after the pins, so players draw above them.
        var arrowObject = new GameObject("Cave Map Player Markers", typeof(RectTransform));
        arrowObject.transform.SetParent(overlayObject.transform, false);
        miniMapPlayerArrowRoot = arrowObject.transform;
        StretchRect(arrowObject.GetComponent<RectTransform>());
        var floorObject = new GameObject("Cave Current Floor", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        floorObject.transform.SetParent(overlayObject.transform, false);
        var floorRect = floorObject.GetComponent<RectTransform>();
        // Anchored at the bottom centre, 2 pixels above the overlay's lower edge.
        floorRect.anchorMin = new Vector2(0.5f, 0f);
        floorRect.anchorMax = new Vector2(0.5f, 0f);
        floorRect.pivot = new Vector2(0.5f, 0f);
        floorRect.anchoredPosition = new Vector2(0f, 2f);
        floorRect.sizeDelta = new Vector2(92f, 18f);
        miniMapFloorLabel = ConfigureText(floorObject.GetComponent<Text>(), 11, TextAnchor.MiddleCenter, new Color32(255, 218, 157, 255));
        miniMapFloorLabel.gameObject.SetActive(false);
    }

    private void CreateFullMapOverlay()
    {
        if (!minimapLargeImage) return;
        var native = minimapLargeImage.rectTransform;
        // RectMask2D clips the zoomed and panned content to the large image's rectangle. The root
        // starts inactive until the full map is shown.
        var worldRoot = new GameObject("ImmersiveCameraEnhanced Cave World Map", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapWorldBackdrop), typeof(RectMask2D));
        worldRoot.transform.SetParent(native.parent, false);
        var worldRect = worldRoot.GetComponent<RectTransform>();
        CopyRectTransform(native, worldRect);
        worldRect.SetSiblingIndex(Mathf.Min(native.GetSiblingIndex() + 1, native.parent.childCount - 1));
        worldRoot.SetActive(false);
        fullMapOverlayRoot = worldRoot;
        fullMapBackdrop = worldRoot.GetComponent<CaveMapWorldBackdrop>();
        fullMapBackdrop.raycastTarget = false;
        // Plan, pins and arrow are all children of this root, so zooming or panning it moves them
        // together.
        var rootObject = new GameObject("Cave World Map Zoom", typeof(RectTransform));
        rootObject.transform.SetParent(worldRoot.transform, false);
        fullMapPanRect = rootObject.GetComponent<RectTransform>();
        StretchRect(fullMapPanRect);
        var fullObject = new GameObject("Cave World Map Plan", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPlan));
        fullObject.transform.SetParent(rootObject.transform, false);
        StretchRect(fullObject.GetComponent<RectTransform>());
        fullMapPlan = fullObject.GetComponent<CaveMapPlan>();
        fullMapPlan.raycastTarget = false;
        fullMapPlan.maskable = true;
        fullMapPlan.color = Color.white;
        fullMapPlan.SetCaveMap(fullMapRooms, fullMapDoors, Vector2.zero, 0f, false);
        fullMapPlan.SetVisible(false);
        var pinObject = new GameObject("Cave World Map Pins", typeof(RectTransform));
        pinObject.transform.SetParent(rootObject.transform, false);
        fullMapPinRoot = pinObject.transform;
        StretchRect(pinObject.GetComponent<RectTransform>());
        // The full map uses this one arrow; other arrows come from fullMapPlayerArrows via the
        // pool helpers.
        var arrowObject = new GameObject("Cave World Map Player Direction", typeof(RectTransform), typeof(CanvasRenderer), typeof(CaveMapPlayerArrow));
        arrowObject.transform.SetParent(rootObject.transform, false);
        var arrowRect = arrowObject.GetComponent<RectTransform>();
        arrowRect.anchorMin = new Vector2(0.5f, 0.5f);
        arrowRect.anchorMax = new Vector2(0.5f, 0.5f);
        arrowRect.pivot = new Vector2(0.5f, 0.5f);
        arrowRect.sizeDelta = new Vector2(36f, 36f);
        fullMapArrow = arrowObject.GetComponent<CaveMapPlayerArrow>();
        fullMapArrow.raycastTarget = false;
        fullMapArrow.maskable = true;
        fullMapArrow.color = Color.white;
        fullMapArrow.SetVisible(false);
    }

    private void CreateFullMapControls()
    {
        // Depends on fullMapOverlayRoot, and reads minimapLargeImage's layout for the host.
        if (!fullMapOverlayRoot) return;
        var controls = new GameObject("ImmersiveCameraEnhanced Cave Map Controls", typeof(RectTransform));
        var host = new GameObject("ImmersiveCameraEnhanced Cave Controls Host", typeof(RectTransform));
        // The host is a sibling of the world root, not a child, so the RectMask2D and the root's
        // active state do not affect the controls.
        host.transform.SetParent(fullMapOverlayRoot.transform.parent, false);
        CopyRectTransform(minimapLargeImage.rectTransform, host.GetComponent<RectTransform>());
        fullMapControlsHost = host;
        controls.transform.SetParent(host.transform, false);
        var rect = controls.GetComponent<RectTransform>();
        // A 360x42 strip hanging 12 pixels below the top centre of the large map area.
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -12f);
        rect.sizeDelta = new Vector2(360f, 42f);
        fullMapControlsRoot = controls;
        controls.SetActive(false);
        // Positions are from the strip's top centre. The mode button spans x -167..-27, previous
        // -23..9, the floor label 15..127 and next 133..165, all within the strip's ±180.
        fullMapModeButton = CreateButton(controls.transform, "Cave Map Mode", GetText("Cave map", "Mapa da caverna"), new Vector2(-97f, -21f), new Vector2(140f, 34f), ToggleFullMapMode);
        fullMapModeLabel = fullMapModeButton.GetComponentInChildren<Text>(true);
        // The arrows step the selected floor by -1 or +1 through ChangeSelectedFloor.
        fullMapPreviousFloorButton = CreateButton(controls.transform, "Previous Cave Floor", "◀", new Vector2(-7f, -21f), new Vector2(32f, 34f), () => ChangeSelectedFloor(-1));
        var floorLabel = CreateText(controls.transform, "Cave Floor Indicator", GetText("Floor 0", "Andar 0"), new Vector2(71f, -21f), new Vector2(112f, 34f), 14, TextAnchor.MiddleCenter, Color.white);
        fullMapFloorLabel = floorLabel.GetComponent<Text>();
        fullMapNextFloorButton = CreateButton(controls.transform, "Next Cave Floor", "▶", new Vector2(149f, -21f), new Vector2(32f, 34f), () => ChangeSelectedFloor(1));
        controls.transform.SetAsLastSibling();
    }
}
