/*
 * Controls how the cave map is framed and labelled, and hides or restores the game's other map
 * layers while a cave view is shown. When the cave presentation turns on, the native small-map
 * image, its pins, satellite-layer graphics and the star-level overlays and indicator are switched
 * off, and each one's earlier state is recorded. Turning the presentation off writes those
 * recorded states back. Optional outside types are found by reflection once and cached, and lookup
 * failures are swallowed so the native map stays as it was. Leaving a cave clears that cave's
 * layout and pin state and then turns the presentation off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull;

internal sealed partial class CaveMapFeature : IDisposable
{
    /// <summary>
    /// Finds the center and pixels-per-unit scale that fit every room visible on floorBand into the
    /// panel. Bounds are offsets from the active dungeon's position, or from the world origin if
    /// there is none. Each room's rotated footprint becomes an axis-aligned box. For example, a
    /// 10x4 room turned 90 degrees has right=(0,0,-1) and forward=(1,0,0), which gives halfExtentX
    /// = 0*5 + 1*2 = 2 and halfExtentZ = 1*5 + 0*2 = 5.
    /// </summary>
    private void GetFullMapProjection(CaveMapData map, Rect panelRect, int floorBand, out float centerX, out float centerZ, out float scale)
    {
        var found = false;
        var left = 0f;
        var right = 0f;
        var back = 0f;
        var forward = 0f;
        var origin = activeDungeonLocation ? activeDungeonLocation.transform.position : Vector3.zero;
        foreach (var room in map.Rooms)
        {
            if (!RoomVisibleOnFloor(map, room, floorBand))
            {
                continue;
            }
            var centerOffsetX = room.Center.x - origin.x;
            var centerOffsetZ = room.Center.z - origin.z;
            var right2d = room.Rotation * Vector3.right;
            var forward2d = room.Rotation * Vector3.forward;
            var halfExtentX = Mathf.Abs(right2d.x) * room.Size.x * 0.5f + Mathf.Abs(forward2d.x) * room.Size.z * 0.5f;
            var halfExtentZ = Mathf.Abs(right2d.z) * room.Size.x * 0.5f + Mathf.Abs(forward2d.z) * room.Size.z * 0.5f;
            // The first visible room seeds all four bounds. Without this, min/max against the
            // initial zeros would pull the origin into the box.
            if (!found)
            {
                left = centerOffsetX - halfExtentX;
                right = centerOffsetX + halfExtentX;
                back = centerOffsetZ - halfExtentZ;
                forward = centerOffsetZ + halfExtentZ;
                found = true;
                continue;
            }
            left = Mathf.Min(left, centerOffsetX - halfExtentX);
            right = Mathf.Max(right, centerOffsetX + halfExtentX);
            back = Mathf.Min(back, centerOffsetZ - halfExtentZ);
            forward = Mathf.Max(forward, centerOffsetZ + halfExtentZ);
        }
        // When no room is visible on this floor, a 16x16 square around the origin is used so the
        // scale stays finite.
        if (!found)
        {
            left = back = -8f;
            right = forward = 8f;
        }
        centerX = (left + right) * 0.5f;
        centerZ = (back + forward) * 0.5f;
        // Extents are floored at 8 units so a tiny cave is not magnified without limit. Each panel
        // side loses an 84-pixel margin, and the smaller ratio wins so both axes fit. Example: an
        // 800x600 panel with 40x20 bounds gives min(716/40=17.9, 516/20=25.8) = 17.9. The result
        // is never below 0.1.
        var extentX = Mathf.Max(8f, right - left);
        var extentZ = Mathf.Max(8f, forward - back);
        scale = Mathf.Max(0.1f,
            Mathf.Min(
                Mathf.Max(1f, panelRect.width - 84f) / extentX,
                Mathf.Max(1f, panelRect.height - 84f) / extentZ));
    }

    private void ToggleFullMapMode()
    {
        // Setting the layout revision to -1 is the same invalidation used after a floor change and
        // on leaving a cave.
        fullMapCaveMode = !fullMapCaveMode;
        fullMapLayoutRevision = -1;
    }

    /// <summary>
    /// Polls the game's selected language at most once per second. languageResolved is set before
    /// the reflection lookups, so a failed lookup is never retried. Pin localization refreshes on
    /// every poll. Portuguese is chosen when the name starts with "Portugu" or "pt", ignoring case;
    /// anything else, including null, means English.
    /// </summary>
    private void RefreshUiLanguage(float now)
    {
        if (now < nextLanguageCheckAt)
        {
            return;
        }
        nextLanguageCheckAt = now + 1f;
        try
        {
            if (!languageResolved)
            {
                languageResolved = true;
                localizationType = AccessTools.TypeByName("Localization");
                localizationInstanceProperty = AccessTools.Property(localizationType, "instance");
                localizationInstanceField = AccessTools.Field(localizationType, "instance");
                selectedLanguageMethod = AccessTools.Method(localizationType, "GetSelectedLanguage");
            }
            // Prefers a static instance property and falls back to a static field; if neither
            // exists, the method is invoked with a null instance.
            var instance = localizationInstanceProperty != null
                ? localizationInstanceProperty.GetValue(null, null)
                : localizationInstanceField?.GetValue(null);
            var selected = selectedLanguageMethod?.Invoke(instance, null) as string;
            RefreshPinLocalization(instance, selected);
            var portuguese = !string.IsNullOrEmpty(selected) &&
                             (selected.StartsWith("Portugu", StringComparison.OrdinalIgnoreCase) ||
                              selected.StartsWith("pt", StringComparison.OrdinalIgnoreCase));
            // Only a real change resets the cached floor-label bands and the full-map mode to
            // sentinel values. No current state matches those values, so labels built in the old
            // language are not reused.
            if (portuguese == isPortugueseUi)
            {
                return;
            }
            isPortugueseUi = portuguese;
            miniFloorLabelBand = int.MinValue;
            fullFloorLabelBand = int.MinValue;
            lastFullMapMode = -1;
        }
        catch
        {
            // Keep the selected language if localization discovery fails.
        }
    }

    /// <summary>
    /// Depends on isPortugueseUi, which only RefreshUiLanguage updates.
    /// </summary>
    private string GetText(string english, string portuguese)
    {
        return isPortugueseUi ? portuguese : english;
    }

    /// <summary>
    /// Moves the viewed floor by direction and clamps it to the map's floor range. It does nothing
    /// without an active cave map that has at least two floors. For example, with 3 floors, active
    /// floor 2 and direction +1, the floor stays 2.
    /// </summary>
    private void ChangeSelectedFloor(int direction)
    {
        if (string.IsNullOrEmpty(activeCaveKey) || !caveMaps.TryGetValue(activeCaveKey, out var map) || map.FloorHeights.Count < 2)
        {
            return;
        }
        activeFloorBand = Mathf.Clamp(activeFloorBand + direction, 0, map.FloorHeights.Count - 1);
        // The selection counts as manual whenever it differs from the player's floor or the
        // player's floor is unknown.
        manualFloorSelection = !playerFloorBand.HasValue || playerFloorBand.Value != activeFloorBand;
        // Clearing lastRenderedMap and the layout revision keeps stale floor drawings from being
        // reused.
        lastRenderedMap = null;
        fullMapLayoutRevision = -1;
    }

    /// <summary>
    /// Each target is tested with Unity's object truthiness, so a destroyed object is skipped.
    /// SetActive is called only when the state actually differs.
    /// </summary>
    private void SetOverlayVisible(bool visible)
    {
        if (overlayRoot && overlayRoot.activeSelf != visible)
        {
            overlayRoot.SetActive(visible);
        }
        if (overlay)
        {
            overlay.SetVisible(visible);
        }
        if (miniMapPlan)
        {
            miniMapPlan.SetVisible(visible);
        }
        if (miniMapFloorLabel && miniMapFloorLabel.gameObject.activeSelf != visible)
        {
            miniMapFloorLabel.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Turns the star-level map layers off or back on. The indicator is hidden on every call, while
    /// the ring and zone line-art overlays are tried at most every 2 seconds until a suppression
    /// succeeds. Reflection is resolved once; if it throws, the system types are cleared but the
    /// resolved flag is still set, so it is not retried.
    /// </summary>
    private void SuppressStarLevelOverlays(bool suppress)
    {
        if (!suppress)
        {
            RestoreStarLevelOverlays();
            return;
        }

        SuppressStarLevelIndicator();
        if (starLevelSuppressed || Time.unscaledTime < nextStarLevelResolveAt)
        {
            return;
        }
        nextStarLevelResolveAt = Time.unscaledTime + 2f;
        if (!starLevelReflectionResolved)
        {
            try
            {
                starDistanceSystemType = FindLoadedTypeQuietly("StarLevelSystem.modules.LevelSystem.DistanceScaleSystem");
                starZoneSystemType = FindLoadedTypeQuietly("StarLevelSystem.modules.LevelSystem.ZoneScaleSystem");
                starLevelIndicatorType = FindLoadedTypeQuietly("StarLevelSystem.modules.UI.MinimapLevelIndicator");
                var lineType = FindLoadedTypeQuietly("StarLevelSystem.modules.LevelSystem.MinimapLineArt");
                if (starDistanceSystemType != null)
                {
                    starRingArtField = AccessTools.Field(starDistanceSystemType, "ringArt");
                }
                if (starZoneSystemType != null)
                {
                    starZoneArtField = AccessTools.Field(starZoneSystemType, "zoneArt");
                }
                if (starLevelIndicatorType != null)
                {
                    starLevelIndicatorTextField = AccessTools.Field(starLevelIndicatorType, "indicatorText");
                    starLevelIndicatorRefreshMethod = AccessTools.Method(starLevelIndicatorType, "Refresh");
                }
                if (lineType != null)
                {
                    starLineOverlayField = AccessTools.Field(lineType, "overlay");
                    starGetOverlayMethod = AccessTools.Method(lineType, "GetOverlay");
                    // The overlay type comes from GetOverlay's return type, or else from the
                    // overlay field's type. Both capitalizations of the Enabled property are
                    // tried.
                    var overlayType = starGetOverlayMethod?.ReturnType ?? starLineOverlayField?.FieldType;
                    starOverlayEnabledProperty = AccessTools.Property(overlayType, "Enabled") ?? AccessTools.Property(overlayType, "enabled");
                }
                starLevelReflectionResolved = true;
            }
            catch
            {
                starDistanceSystemType = null;
                starZoneSystemType = null;
                starLevelReflectionResolved = true;
            }
        }
        // The property must be readable and writable, because the original value is recorded and
        // later written back.
        if (!starLevelReflectionResolved ||
            starOverlayEnabledProperty == null ||
            !starOverlayEnabledProperty.CanRead ||
            !starOverlayEnabledProperty.CanWrite)
        {
            return;
        }

        // Slot 0 holds the ring overlay and slot 1 the zone overlay. The original state is
        // recorded even for an overlay that is already off, but only enabled overlays are switched
        // off and counted as changed.
        suppressedStarOverlays = new object[2];
        starOverlayOriginalEnabled = new bool[2];
        var fields = new[] { starRingArtField, starZoneArtField };
        var changed = false;
        for (var index = 0; index < fields.Length; index++)
        {
            try
            {
                var field = fields[index];
                if (field == null)
                {
                    continue;
                }
                var lineArt = field.GetValue(null);
                if (lineArt == null)
                {
                    continue;
                }
                var overlay = starGetOverlayMethod != null ? starGetOverlayMethod.Invoke(lineArt, null) : starLineOverlayField?.GetValue(lineArt);
                if (overlay == null)
                {
                    continue;
                }
                var enabled = (bool)starOverlayEnabledProperty.GetValue(overlay, null);
                suppressedStarOverlays[index] = overlay;
                starOverlayOriginalEnabled[index] = enabled;
                if (!enabled)
                {
                    continue;
                }
                starOverlayEnabledProperty.SetValue(overlay, false, null);
                changed = true;
            }
            catch
            {
                // Another star-level instance may own this singleton.
            }
        }
        // If nothing was switched off, the arrays are dropped and starLevelSuppressed stays false,
        // so the search runs again after the 2-second wait. The Jotunn layers are marked dirty
        // only when something actually changed.
        starLevelSuppressed = changed;
        if (changed)
        {
            MarkJotunnMinimapLayersDirty();
        }
        if (!starLevelSuppressed)
        {
            suppressedStarOverlays = null;
            starOverlayOriginalEnabled = null;
        }
    }

    /// <summary>
    /// Hides the star-level indicator text and blocks its Refresh through a Harmony prefix. The
    /// Refresh method is looked up in SuppressStarLevelOverlays, which calls this method before
    /// that lookup runs, so the patch is installed on a later call and only once.
    /// </summary>
    private void SuppressStarLevelIndicator()
    {
        try
        {
            if (!starIndicatorLookupResolved)
            {
                starIndicatorLookupResolved = true;
                starLevelIndicatorType = FindLoadedTypeQuietly("StarLevelSystem.modules.UI.MinimapLevelIndicator");
                if (starLevelIndicatorType != null)
                {
                    starLevelIndicatorTextField = AccessTools.Field(starLevelIndicatorType, "indicatorText");
                }
            }
            if (!starIndicatorPatchInstalled && starLevelIndicatorRefreshMethod != null)
            {
                new Harmony("com.welvato.valheim.cameracull.CaveMapCompatibility")
                    .Patch(starLevelIndicatorRefreshMethod,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(CaveMapFeature), nameof(StarLevelIndicatorRefreshPrefix))));
                starIndicatorPatchInstalled = true;
            }
            suppressStarIndicatorRefresh = true;
            // Once an indicator is captured, each call just keeps it inactive. Otherwise the text
            // lookup is throttled to every 0.5 seconds.
            if (suppressedStarIndicator)
            {
                if (suppressedStarIndicator.gameObject.activeSelf)
                {
                    suppressedStarIndicator.gameObject.SetActive(false);
                }
                return;
            }

            if (Time.unscaledTime < nextStarIndicatorTextResolveAt)
            {
                return;
            }
            nextStarIndicatorTextResolveAt = Time.unscaledTime + 0.5f;
            if (starLevelIndicatorTextField == null)
            {
                return;
            }
            if (!(starLevelIndicatorTextField.GetValue(null) is Text indicator) || !indicator)
            {
                return;
            }
            // The original active state is recorded only when a new indicator object appears.
            // Repeated hiding therefore never overwrites it with false.
            if (suppressedStarIndicator != indicator)
            {
                suppressedStarIndicator = indicator;
                starIndicatorOriginalActive = indicator.gameObject.activeSelf;
            }
            if (indicator.gameObject.activeSelf)
            {
                indicator.gameObject.SetActive(false);
            }
        }
        catch
        {
            // Star Level System is optional and may not be installed.
        }
    }

    /// <summary>
    /// Under Harmony's prefix rules, returning false skips the original Refresh. The flag is
    /// static, so it applies to every instance.
    /// </summary>
    private static bool StarLevelIndicatorRefreshPrefix()
    {
        return !suppressStarIndicatorRefresh;
    }

    /// <summary>
    /// Looks up Jotunn's MinimapManager by reflection on each call, takes its Instance property or
    /// instance field, and calls SetFogDirty. Any failure leaves things as they are.
    /// </summary>
    private static void MarkJotunnMinimapLayersDirty()
    {
        try
        {
            var type = AccessTools.TypeByName("Jotunn.Managers.MinimapManager");
            var instance = AccessTools.Property(type, "Instance")?.GetValue(null, null) ?? AccessTools.Field(type, "instance")?.GetValue(null);
            if (instance != null)
            {
                AccessTools.Method(type, "SetFogDirty")?.Invoke(instance, null);
            }
        }
        catch
        {
            // Jotunn is optional and may not be installed.
        }
    }

    /// <summary>
    /// Reverses suppression. Refresh is allowed again, the indicator gets its recorded active state
    /// back, and only overlays that were enabled before are re-enabled. With no recorded
    /// suppression, it just clears the flag.
    /// </summary>
    private void RestoreStarLevelOverlays()
    {
        suppressStarIndicatorRefresh = false;
        if (suppressedStarIndicator)
        {
            try
            {
                suppressedStarIndicator.gameObject.SetActive(starIndicatorOriginalActive);
            }
            catch
            {
                // The indicator may already be gone during scene unloading.
            }
        }
        suppressedStarIndicator = null;

        if (!starLevelSuppressed || suppressedStarOverlays == null || starOverlayOriginalEnabled == null || starOverlayEnabledProperty == null)
        {
            starLevelSuppressed = false;
            return;
        }
        for (var index = 0; index < suppressedStarOverlays.Length; index++)
        {
            var overlay = suppressedStarOverlays[index];
            if (overlay == null || !starOverlayOriginalEnabled[index])
            {
                continue;
            }
            try
            {
                starOverlayEnabledProperty.SetValue(overlay, true, null);
            }
            catch
            {
                // The overlay object may have been destroyed with its owning scene.
            }
        }
        MarkJotunnMinimapLayersDirty();
        suppressedStarOverlays = null;
        starOverlayOriginalEnabled = null;
        starLevelSuppressed = false;
    }

    private void SetCaveMapPresentation(bool active)
    {
        // Turning off is skipped when the presentation is already off, so repeated calls do not
        // restore the same images twice.
        if (!active)
        {
            if (!cavePresentationActive)
            {
                return;
            }
            cavePresentationActive = false;
            SetOverlayVisible(false);
            RestoreSmallMapImage();
            RestoreLargeMapImage();
            SetNativeSmallMapPinsSuppressed(false);
            RestoreSatelliteSmallMapGraphics();
            if (fullMapOverlayRoot)
            {
                fullMapOverlayRoot.SetActive(false);
            }
            if (fullMapControlsRoot)
            {
                fullMapControlsRoot.SetActive(false);
            }
            if (fullMapControlsHost)
            {
                fullMapControlsHost.SetActive(false);
            }
            SuppressStarLevelOverlays(false);
            return;
        }

        cavePresentationActive = true;
        // Star-level layers are suppressed before the small-image check, so they are hidden even
        // while the minimap image is not yet available.
        SuppressStarLevelOverlays(true);
        if (!minimapSmallImage)
        {
            return;
        }

        SetNativeSmallMapPinsSuppressed(true);
        PlaceOverlayAfterImage();
        // The original enabled state is captured only when a different image instance appears, and
        // the previous image is restored first. Calling this every frame therefore keeps the first
        // recorded state instead of recording false.
        if (!ReferenceEquals(hiddenSmallMapImage, minimapSmallImage))
        {
            RestoreSmallMapImage();
            hiddenSmallMapImage = minimapSmallImage;
            hiddenSmallMapImageOriginalEnabled = minimapSmallImage.enabled;
            hiddenSmallMapImageStateCaptured = true;
        }
        minimapSmallImage.enabled = false;
        SuppressSatelliteSmallMapGraphics();
    }

    /// <summary>
    /// Hides the native small-map pin root and pin-name root, which are read through reflected
    /// fields on the minimap instance. Unsuppressing writes back their recorded active states. If a
    /// root object is replaced, the old one is restored before the new one's state is recorded.
    /// </summary>
    private void SetNativeSmallMapPinsSuppressed(bool suppress)
    {
        if (!suppress)
        {
            if (hiddenSmallMapPinRoot)
            {
                hiddenSmallMapPinRoot.SetActive(hiddenSmallMapPinRootOriginalActive);
            }
            if (hiddenSmallMapPinNameRoot)
            {
                hiddenSmallMapPinNameRoot.SetActive(hiddenSmallMapPinNameRootOriginalActive);
            }
            hiddenSmallMapPinRoot = null;
            hiddenSmallMapPinNameRoot = null;
            return;
        }

        if (minimapInstance == null)
        {
            return;
        }
        try
        {
            if (minimapSmallPinRootField?.GetValue(minimapInstance) is RectTransform pinRoot && pinRoot)
            {
                if (!ReferenceEquals(hiddenSmallMapPinRoot, pinRoot.gameObject))
                {
                    if (hiddenSmallMapPinRoot)
                    {
                        hiddenSmallMapPinRoot.SetActive(hiddenSmallMapPinRootOriginalActive);
                    }
                    hiddenSmallMapPinRoot = pinRoot.gameObject;
                    hiddenSmallMapPinRootOriginalActive = hiddenSmallMapPinRoot.activeSelf;
                }
            }
            if (minimapSmallPinNameRootField?.GetValue(minimapInstance) is RectTransform pinNameRoot && pinNameRoot)
            {
                if (!ReferenceEquals(hiddenSmallMapPinNameRoot, pinNameRoot.gameObject))
                {
                    if (hiddenSmallMapPinNameRoot)
                    {
                        hiddenSmallMapPinNameRoot.SetActive(hiddenSmallMapPinNameRootOriginalActive);
                    }
                    hiddenSmallMapPinNameRoot = pinNameRoot.gameObject;
                    hiddenSmallMapPinNameRootOriginalActive = hiddenSmallMapPinNameRoot.activeSelf;
                }
            }
            if (hiddenSmallMapPinRoot && hiddenSmallMapPinRoot.activeSelf)
            {
                hiddenSmallMapPinRoot.SetActive(false);
            }
            if (hiddenSmallMapPinNameRoot && hiddenSmallMapPinNameRoot.activeSelf)
            {
                hiddenSmallMapPinNameRoot.SetActive(false);
            }
        }
        catch
        {
            // Preserve vanilla pins if this Valheim version changes the Minimap layout.
        }
    }

    /// <summary>
    /// Hides satellite-layer graphics under the small-map image, but only when a satellite map is
    /// detected and the compatibility option is on; otherwise they are restored. Children are
    /// rescanned every 0.5 seconds, and only graphics that are currently enabled are added, so true
    /// is stored as their original state. Every call disables the recorded graphics again,
    /// overriding anything that re-enabled them.
    /// </summary>
    private void SuppressSatelliteSmallMapGraphics()
    {
        if (!IsSatelliteMapDetected() || Plugin.EnableCaveMapSatelliteCompatibility == null || !Plugin.EnableCaveMapSatelliteCompatibility.Value || !minimapSmallImage)
        {
            RestoreSatelliteSmallMapGraphics();
            return;
        }
        if (!satelliteSmallMapGraphicsSuppressed || Time.unscaledTime >= nextSatelliteSmallMapScanAt)
        {
            satelliteSmallMapGraphicsSuppressed = true;
            nextSatelliteSmallMapScanAt = Time.unscaledTime + 0.5f;
            satelliteSmallMapGraphicScratch.Clear();
            minimapSmallImage.GetComponentsInChildren(true, satelliteSmallMapGraphicScratch);
            foreach (var graphic in satelliteSmallMapGraphicScratch)
            {
                if (graphic &&
                    IsSatelliteMapLayerGraphic(graphic.transform, minimapSmallImage.transform) &&
                    !hiddenSatelliteSmallMapGraphics.ContainsKey(graphic) &&
                    graphic.enabled)
                {
                    hiddenSatelliteSmallMapGraphics.Add(graphic, true);
                }
            }
        }
        foreach (var pair in hiddenSatelliteSmallMapGraphics)
        {
            if (pair.Key && pair.Key.enabled)
            {
                pair.Key.enabled = false;
            }
        }
    }

    /// <summary>
    /// Walks from the graphic up its parents, stopping before mapImage, and matches names exactly.
    /// The graphic itself can be the layer root.
    /// </summary>
    private static bool IsSatelliteMapLayerGraphic(Transform graphic, Transform mapImage)
    {
        for (var current = graphic; current && current != mapImage; current = current.parent)
        {
            if (string.Equals(current.name, SatelliteMapLayerRootName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resetting the scan time to 0 makes the next suppression rescan at once.
    /// </summary>
    private void RestoreSatelliteSmallMapGraphics()
    {
        foreach (var pair in hiddenSatelliteSmallMapGraphics)
        {
            if (pair.Key)
            {
                pair.Key.enabled = pair.Value;
            }
        }
        hiddenSatelliteSmallMapGraphics.Clear();
        satelliteSmallMapGraphicScratch.Clear();
        nextSatelliteSmallMapScanAt = 0f;
        satelliteSmallMapGraphicsSuppressed = false;
    }

    private void RestoreSmallMapImage()
    {
        // The image is re-enabled only if its state was captured, so an image that was never
        // hidden is left alone.
        if (hiddenSmallMapImage && hiddenSmallMapImageStateCaptured)
        {
            hiddenSmallMapImage.enabled = hiddenSmallMapImageOriginalEnabled;
        }
        hiddenSmallMapImage = null;
        hiddenSmallMapImageStateCaptured = false;
    }

    private void RestoreLargeMapImage()
    {
        // World-map graphics are restored before the large image gets its recorded enabled state
        // back.
        RestoreWorldMapGraphics();
        if (hiddenLargeMapImage && hiddenLargeMapImageStateCaptured)
        {
            hiddenLargeMapImage.enabled = hiddenLargeMapImageOriginalEnabled;
        }
        hiddenLargeMapImage = null;
        hiddenLargeMapImageStateCaptured = false;
    }

    /// <summary>
    /// Places the full-map overlay right after the large map image among its siblings, so Unity UI
    /// draws it above the image. The rect is copied only when the overlay is reparented. Min with
    /// childCount-1 keeps the index valid when the image is the last child. The controls host is
    /// re-fitted when reparented or when its size drifts more than half a pixel.
    /// </summary>
    private void PlaceOverlayAfterLargeImage()
    {
        if (!fullMapOverlayRoot || !minimapLargeImage)
        {
            return;
        }
        var mapRect = minimapLargeImage.rectTransform;
        if (!mapRect || !mapRect.parent)
        {
            return;
        }
        var overlayRect = fullMapOverlayRoot.GetComponent<RectTransform>();
        if (overlayRect.parent != mapRect.parent)
        {
            overlayRect.SetParent(mapRect.parent, false);
            CopyRectTransform(mapRect, overlayRect);
        }
        var desiredSibling = Mathf.Min(mapRect.GetSiblingIndex() + 1, mapRect.parent.childCount - 1);
        if (overlayRect.GetSiblingIndex() != desiredSibling)
        {
            overlayRect.SetSiblingIndex(desiredSibling);
        }
        if (!fullMapControlsHost)
        {
            return;
        }
        var hostRect = fullMapControlsHost.GetComponent<RectTransform>();
        if (hostRect.parent != mapRect.parent)
        {
            hostRect.SetParent(mapRect.parent, false);
            CopyRectTransform(mapRect, hostRect);
        }
        else if (Mathf.Abs(hostRect.rect.width - mapRect.rect.width) > 0.5f || Mathf.Abs(hostRect.rect.height - mapRect.rect.height) > 0.5f)
        {
            CopyRectTransform(mapRect, hostRect);
        }
    }

    /// <summary>
    /// Maps are saved only when both a dungeon location and a cave key are present. The cave's
    /// entry stays in caveMaps, but its built layout and survey state are cleared so it is rebuilt
    /// on the next visit. Presentation is turned off last, after every piece of per-cave state is
    /// reset.
    /// </summary>
    private void LeaveActiveCave()
    {
        lastExplorationRoomId = null;
        hasLastExplorationPosition = false;
        if (activeDungeonLocation && !string.IsNullOrEmpty(activeCaveKey))
        {
            SaveWorldMaps();
        }
        if (!string.IsNullOrEmpty(activeCaveKey) && caveMaps.TryGetValue(activeCaveKey, out var map))
        {
            map.RoomLayoutBuilt = false;
            map.FloorsReady = false;
            map.Rooms.Clear();
            map.Doors.Clear();
            map.Portals.Clear();
            map.FloorHeights.Clear();
            map.FloorRoomCounts.Clear();
            map.RoomTransforms.Clear();
            map.RoomByTransform.Clear();
            map.RoomsById.Clear();
            map.LayoutSeenIds.Clear();
            map.LayoutContextRevision = -1;
            map.RestoreSurveyCursor = 0;
        }
        activeDungeonLocation = null;
        activeCaveKey = null;
        lastRenderedMap = null;
        lastRenderedRevision = -1;
        playerFloorBand = null;
        manualFloorSelection = false;
        fullMapCaveMode = false;
        fullMapWasOpen = false;
        nativeWorldMapOpenPending = false;
        nextCavePinRefreshAt = 0f;
        cavePinData.Clear();
        cavePinDeduplication.Clear();
        caveMinimapZoomOutMultiplier = 1f;
        fullMapLayoutRevision = -1;
        SetCaveMapPresentation(false);
    }

    /// <summary>
    /// Besides leaving the cave, zeroing the detection and sample times makes both run on the next
    /// update.
    /// </summary>
    internal void Reset()
    {
        LeaveActiveCave();
        SetOverlayVisible(false);
        nextDetectionAt = 0f;
        nextSampleAt = 0f;
    }

    /// <summary>
    /// Runs only once. The static mapInputOwner is released only if this instance holds it, so
    /// another feature's ownership is kept.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        SaveWorldMaps();
        DestroyOverlay();
        disposed = true;
        if (ReferenceEquals(mapInputOwner, this))
        {
            mapInputOwner = null;
        }
    }

    /// <summary>
    /// "Minimap+PinData" uses the reflection name form for a nested type. RemovePin is resolved by
    /// its PinData parameter and stays null if that type is missing.
    /// </summary>
    private void ResolveCavePinApi()
    {
        var pinType = FindLoadedTypeQuietly("Minimap+PinData");
        pinNameField = AccessTools.Field(pinType, "m_name");
        pinCheckedField = AccessTools.Field(pinType, "m_checked");
        removeNativePinMethod = pinType == null ? null : AccessTools.Method(minimapType, "RemovePin", new[] { pinType });
        ResolveNativeMarkerApi();
    }

    private void InstallCavePinHooks(Harmony harmony)
    {
        // The transpiler is applied only when the chat ping method was resolved.
        if (chatSendPingMethod != null)
        {
            harmony.Patch(chatSendPingMethod,
                transpiler: new HarmonyMethod(typeof(CaveMapFeature), nameof(PreserveCavePingFloor)));
        }
    }

    /// <summary>
    /// Uses the readGamePointer delegate and falls back to Input.mousePosition when the delegate is
    /// missing or throws.
    /// </summary>
    private Vector3 GetMapPointer()
    {
        if (readGamePointer != null)
        {
            try
            {
                return readGamePointer();
            }
            catch
            {
                // Fall back to Valheim's own screen-space pin pointer.
            }
        }
        return Input.mousePosition;
    }

    /// <summary>
    /// Turns a screen pointer into a world point on the selected floor while the full cave map is
    /// shown. It fails outside the overlay or over the controls. For a screen-space overlay canvas
    /// the camera is null, as Unity requires. Example: scale 4 and a local offset of (40,-20) give
    /// a panel offset of (10,-5), so x = dungeon.x + centerX + 10 and z = dungeon.z + centerZ - 5.
    /// </summary>
    private bool TryGetCaveMapPoint(Vector3 pointer, out Vector3 position)
    {
        position = Vector3.zero;
        if (!fullMapCaveMode || !fullMapOverlayRoot || !fullMapOverlayRoot.activeInHierarchy ||
            !fullMapPanRect || !minimapLargeImage || !activeDungeonLocation ||
            string.IsNullOrEmpty(activeCaveKey) ||
            !caveMaps.TryGetValue(activeCaveKey, out var map))
        {
            return false;
        }
        var canvas = fullMapOverlayRoot.GetComponentInParent<Canvas>();
        var eventCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(fullMapOverlayRoot.GetComponent<RectTransform>(), pointer, eventCamera))
        {
            return false;
        }
        if (fullMapControlsRoot &&
            RectTransformUtility.RectangleContainsScreenPoint(fullMapControlsRoot.GetComponent<RectTransform>(), pointer, eventCamera))
        {
            return false;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(fullMapPanRect, pointer, eventCamera, out var screenLocal))
        {
            return false;
        }
        var panelLocal = (screenLocal - minimapLargeImage.rectTransform.rect.center) /
                         Mathf.Max(0.0001f, fullMapScale);
        var mapCenter = activeDungeonLocation.transform.position;
        // If the active band is outside the stored floors, the dungeon's own height is used.
        var floorHeight = activeFloorBand >= 0 && activeFloorBand < map.FloorHeights.Count
            ? map.FloorHeights[activeFloorBand]
            : mapCenter.y;
        position = new Vector3(mapCenter.x + fullMapCenterX + panelLocal.x, floorHeight, mapCenter.z + fullMapCenterZ + panelLocal.y);
        return true;
    }

    /// <summary>
    /// Replaces every store to Vector3.y in the patched ping method with a call to
    /// SetNativePingHeight. The stack for stfld on a struct (its address, then the float) matches
    /// the (ref Vector3, float) parameters, so no other instructions need to change.
    /// </summary>
    private static IEnumerable<CodeInstruction> PreserveCavePingFloor(IEnumerable<CodeInstruction> instructions)
    {
        var heightField = AccessTools.Field(typeof(Vector3), nameof(Vector3.y));
        var replacement = AccessTools.Method(typeof(CaveMapFeature), nameof(SetNativePingHeight));
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, heightField))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Uses the projected height only while the current input owner is projecting a cave ping.
    /// Otherwise the game's own value is kept.
    /// </summary>
    private static void SetNativePingHeight(ref Vector3 position, float vanillaHeight)
    {
        position.y = mapInputOwner != null && mapInputOwner.projectingCavePing
            ? mapInputOwner.projectedPingHeight
            : vanillaHeight;
    }

    /// <summary>
    /// Returns the nearest death pin on the active floor within 22 screen pixels, converted to
    /// world units by the combined scale. For example, a scale of 4 with zoom 1.1 gives a 5-unit
    /// radius. Distances are squared and measured on the XZ plane only. A later pin at exactly
    /// equal distance replaces the earlier one. Pins without a Source are skipped, and the result
    /// is null if none qualifies.
    /// </summary>
    private CavePinRenderData? ClosestCaveGrave(Vector3 position)
    {
        var maximumDistance = 22f / Mathf.Max(0.001f, fullMapScale * fullMapZoomScale);
        var bestDistance = maximumDistance * maximumDistance;
        CavePinRenderData? best = null;
        for (var index = 0; index < cavePinData.Count; index++)
        {
            var data = cavePinData[index];
            if (!data.IsDeath || data.FloorBand != activeFloorBand || data.Source == null)
            {
                continue;
            }
            var delta = new Vector2(data.Position.x - position.x, data.Position.z - position.z);
            if (delta.sqrMagnitude > bestDistance)
            {
                continue;
            }
            bestDistance = delta.sqrMagnitude;
            best = data;
        }
        return best;
    }
}
