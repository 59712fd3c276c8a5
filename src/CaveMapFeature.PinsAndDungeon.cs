/*
 * Handles the cave map's pins, player markers and dungeon detection, plus optional CPU profiling
 * of the per-frame tick. Grave pins are found near the map pointer or an edit position. They are
 * then pinged through a chat method found by reflection, toggled, or removed. Removals and
 * per-room survey heights are kept in the map data and written out and read back as tab-separated
 * lines. The native large-map pin layers are hidden by zeroing CanvasGroup alpha and are later
 * restored from the recorded values. A player roster refreshed every 0.25 s drives local and
 * remote arrows on both maps, filtered by floor band. The current dungeon is found through a chain
 * of lookups that cache a DungeonContext per generator. Setting nextCavePinRefreshAt to 0 is the
 * shared way to force the next pin refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CaveMapFeature : IDisposable
    {
        /// <summary>
        /// Returns false, sending nothing, when a ping was already sent this frame, the reflected
        /// chat members are missing, the pointer is not on the cave map, or there is no active map.
        /// Pin data is refreshed before the nearest grave is chosen, so a grave added since the
        /// last refresh can be picked.
        /// </summary>
        private bool TryPingCaveGrave()
        {
            if (lastCavePingFrame == Time.frameCount || chatInstanceProperty == null || chatSendPingMethod == null ||
                !TryGetCaveMapPoint(GetMapPointer(), out Vector3 point) || !caveMaps.TryGetValue(activeCaveKey, out CaveMapData map))
            {
                return false;
            }
            RefreshCavePinData(map);
            CavePinRenderData? pin = ClosestCaveGrave(point);
            if (!pin.HasValue)
            {
                return false;
            }
            try
            {
                // The chat instance is read through a static property, so a null result means no
                // chat exists yet and nothing is sent.
                object instance = chatInstanceProperty.GetValue(null, null);
                if (instance == null)
                {
                    return false;
                }
                Vector3 position = pin.Value.Position;
                // The flag and the grave's height are set just before the send call and the flag
                // is cleared in finally. It is therefore true only while Invoke runs, even if the
                // call throws.
                projectingCavePing = true;
                projectedPingHeight = position.y;
                chatSendPingMethod.Invoke(instance, new object[] { position });
                lastCavePingFrame = Time.frameCount;
                // Zero makes the next refresh happen at once, so the map reflects the ping without
                // waiting for the timer.
                nextCavePinRefreshAt = 0f;
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
                return false;
            }
            finally
            {
                projectingCavePing = false;
            }
        }

        /// <summary>
        /// Acts on the grave nearest to the given position in the active cave. With remove set it
        /// deletes the grave. Otherwise it flips the grave's checked flag. Either way the maps are
        /// marked dirty and the pin refresh is forced.
        /// </summary>
        private void EditCaveGrave(Vector3 position, bool remove)
        {
            if (string.IsNullOrEmpty(activeCaveKey) || !caveMaps.TryGetValue(activeCaveKey, out CaveMapData map))
            {
                return;
            }
            RefreshCavePinData(map);
            CavePinRenderData? pin = ClosestCaveGrave(position);
            if (!pin.HasValue)
            {
                return;
            }
            object gravestone = pin.Value.Source;
            if (remove)
            {
                // The key is recorded before the native pin is removed, while its type and
                // position can still be read. RemovedPinKeys is saved as R lines, so the removal
                // survives a reload.
                map.RemovedPinKeys.Add(NativePinKey(gravestone));
                removeNativePinMethod?.Invoke(minimapInstance, new object[] { gravestone });
                // If the minimap's death-pin field still refers to this same gravestone object, it
                // is cleared so no removed pin stays referenced there.
                if (minimapDeathPinField?.GetValue(minimapInstance) == gravestone)
                {
                    minimapDeathPinField.SetValue(minimapInstance, null);
                }
            }
            else if (pinCheckedField != null)
            {
                // A null read counts as false, so an unset flag becomes true.
                pinCheckedField.SetValue(gravestone, !((bool?)pinCheckedField.GetValue(gravestone) ?? false));
            }
            mapsDirty = true;
            nextCavePinRefreshAt = 0f;
        }

        /// <summary>
        /// Builds a key from the pin type and its position in tenths of a metre. For example, a
        /// position of (12.34, -5.06, 7.0) gives "type:123:-51:70". Pins of one type whose
        /// coordinates all round to the same tenths share a key. A null pin, or a position that is
        /// not a Vector3, gives an empty key.
        /// </summary>
        private string NativePinKey(object pin)
        {
            if (pin == null || !(pinPositionField?.GetValue(pin) is Vector3 p))
            {
                return string.Empty;
            }
            return pinTypeField?.GetValue(pin) + ":" + Mathf.RoundToInt(p.x * 10f) + ":" + Mathf.RoundToInt(p.y * 10f) + ":" + Mathf.RoundToInt(p.z * 10f);
        }

        /// <summary>
        /// Returns the floor band index for a point, or -1 when no band fits. Points inside a
        /// sampled room use the room's band and connector flag. Other points take the nearest floor
        /// height closer than 6 m.
        /// </summary>
        private static int PinFloor(CaveMapData map, Vector3 position)
        {
            CaveRoomShape room = FindRoomAt(map, position);
            if (room != null)
            {
                return CaveMapFloorPolicy.PointFloor(map.FloorHeights, position.y, room.FloorBand, room.IsVerticalConnector);
            }

            // Outside sampled rooms, snap only to an existing floor plane.
            int result = -1;
            // Strict comparison against a starting limit of 6 m. With heights [0, 8], y = 5 picks
            // index 1 (distance 3 < 5), while y = 20 returns -1. On a tie the lower index wins.
            float best = 6f;
            for (int i = 0; i < map.FloorHeights.Count; i++)
            {
                float distance = Mathf.Abs(map.FloorHeights[i] - position.y);
                if (distance < best)
                {
                    best = distance;
                    result = i;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one saved extension record, with the record type in fields[1]. It returns true
        /// when the record was consumed, including H records that are dropped as invalid. It
        /// returns false for unknown types so the caller can handle them. H and P records need four
        /// fields and R records three. Bad base64 throws FormatException to the caller.
        /// </summary>
        private bool LoadCaveExtension(CaveMapData map, string[] fields)
        {
            if (fields[1] == "H")
            {
                byte[] bytes = Convert.FromBase64String(fields[3]);
                // The payload must be whole 4-byte floats and at most 16 KiB, which is 4096
                // heights per room. Anything else is skipped without touching the map.
                const int maximumSavedFloorBytes = 16 * 1024;
                if (bytes.Length % 4 != 0 || bytes.Length > maximumSavedFloorBytes)
                {
                    return true;
                }
                float[] heights = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, heights, 0, bytes.Length);
                string roomKey = Encoding.UTF8.GetString(Convert.FromBase64String(fields[2]));
                // Loaded heights replace any heights already stored for this room, but explored
                // cells are added to the existing set rather than replacing it.
                map.SurveyHeightsByRoom[roomKey] = heights;
                HashSet<int> explored;
                if (!map.ExploredCellsByRoom.TryGetValue(roomKey, out explored))
                {
                    map.ExploredCellsByRoom.Add(roomKey, explored = new HashSet<int>());
                }
                for (int i = 0; i < heights.Length; i++)
                {
                    // A cell counts as explored only when its height is a finite number, so NaN
                    // and infinity mark cells that were never surveyed.
                    if (!float.IsNaN(heights[i]) && !float.IsInfinity(heights[i]))
                    {
                        explored.Add(i);
                    }
                }
                return true;
            }
            if (fields[1] == "R") { map.RemovedPinKeys.Add(Encoding.UTF8.GetString(Convert.FromBase64String(fields[2]))); return true; }
            // P records keep fields[3] verbatim, matching how SaveCaveExtensions writes them
            // unencoded.
            if (fields[1] != "P") { return false; }
            map.ArchivedCustomPins.Add(fields[3]);
            return true;
        }

        /// <summary>
        /// Writes the records that LoadCaveExtension reads. Each line is the cave key, a type tag
        /// and two fields, separated by tabs. Room keys, removed pin keys and height bytes are
        /// base64-encoded, and a "-" fills each unused field. Archived pins are written as is, so
        /// their text must not contain tabs or line breaks to read back as one field.
        /// </summary>
        private static void SaveCaveExtensions(StreamWriter writer, string key, CaveMapData map)
        {
            foreach (KeyValuePair<string, float[]> room in map.SurveyHeightsByRoom)
            {
                byte[] bytes = new byte[room.Value.Length * 4];
                // Heights are copied as raw float bytes. Load uses the same Buffer.BlockCopy
                // layout, so a value reads back bit for bit on a machine with the same byte order.
                Buffer.BlockCopy(room.Value, 0, bytes, 0, bytes.Length);
                writer.WriteLine(key + "\tH\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(room.Key)) + "\t" + Convert.ToBase64String(bytes));
            }
            foreach (string pin in map.RemovedPinKeys) { writer.WriteLine(key + "\tR\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pin)) + "\t-"); }
            foreach (string pin in map.ArchivedCustomPins) { writer.WriteLine(key + "\tP\t-\t" + pin); }
        }

        /// <summary>
        /// Looks up the native marker fields by name through AccessTools, and any that are not
        /// found stay null. When the pin type and position field both exist, it builds a delegate
        /// that reads the position directly instead of calling reflection for every remote marker
        /// each frame.
        /// </summary>
        private void ResolveNativeMarkerApi()
        {
            nativeLargeMarkerField = AccessTools.Field(minimapType, "m_largeMarker");
            nativeLargePinRootField = AccessTools.Field(minimapType, "m_pinRootLarge");
            nativeLargePinNameRootField = AccessTools.Field(minimapType, "m_pinNameRootLarge");
            Type pinType = FindLoadedTypeQuietly("Minimap+PinData");
            nativePinImageField = AccessTools.Field(pinType, "m_iconElement");
            nativePinRootField = AccessTools.Field(pinType, "m_uiElement");
            if (pinPositionField == null || pinType == null) { return; }
            try
            {
                DynamicMethod method = new DynamicMethod("ICE_ReadNativePinPosition", typeof(Vector3), new[] { typeof(object) }, typeof(CaveMapFeature), true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // The IL casts the argument to the pin type and loads the position field. Passing
                // anything other than that pin type makes the delegate throw InvalidCastException.
                il.Emit(OpCodes.Castclass, pinType);
                il.Emit(OpCodes.Ldfld, pinPositionField);
                il.Emit(OpCodes.Ret);
                readNativePinPosition = (Func<object, Vector3>)method.CreateDelegate(typeof(Func<object, Vector3>));
            }
            catch
            {
                // Field reflection remains a correct fallback if this runtime disables DynamicMethod.
                readNativePinPosition = pin => (Vector3)pinPositionField.GetValue(pin);
            }
        }

        /// <summary>
        /// On the first call, while no layer is recorded, it registers the two large-map pin roots
        /// with their original alpha. Every call then sets each recorded group back to zero in case
        /// something else raised it. If neither root is found, registration is tried again on the
        /// next call.
        /// </summary>
        private void SuppressNativePinLayers()
        {
            if (hiddenNativePinLayers.Count == 0)
            {
                HideNativePinRoot(nativeLargePinRootField?.GetValue(minimapInstance) as RectTransform);
                HideNativePinRoot(nativeLargePinNameRootField?.GetValue(minimapInstance) as RectTransform);
            }
            foreach (KeyValuePair<CanvasGroup, float> group in hiddenNativePinLayers)
            {
                if (group.Key && group.Key.alpha != 0f) { group.Key.alpha = 0f; }
            }
        }

        /// <summary>
        /// Adds a CanvasGroup when the root has none. Its alpha is stored only the first time, so
        /// calling again after it was zeroed never overwrites the original value with 0.
        /// </summary>
        private void HideNativePinRoot(RectTransform root)
        {
            if (!root) { return; }
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            if (!group) { group = root.gameObject.AddComponent<CanvasGroup>(); }
            if (!hiddenNativePinLayers.ContainsKey(group)) { hiddenNativePinLayers.Add(group, group.alpha); }
        }

        /// <summary>
        /// Writes back the stored alpha for every group that still exists and clears the record, so
        /// the next suppress call registers the roots afresh. Any CanvasGroup added earlier is left
        /// in place.
        /// </summary>
        private void RestoreNativePinLayers()
        {
            foreach (KeyValuePair<CanvasGroup, float> group in hiddenNativePinLayers)
            {
                if (group.Key) { group.Key.alpha = group.Value; }
            }
            hiddenNativePinLayers.Clear();
        }

        /// <summary>
        /// Runs at most every 0.25 s. Index 0 of cavePlayerTransforms is always the local player,
        /// which ZoomCaveMap relies on. Remote marker entries are reused and the list only grows.
        /// nativeRemoteMarkerCount is the live count, so null pins are skipped without leaving
        /// gaps.
        /// </summary>
        private void RefreshPlayerRoster(Transform localPlayer, CaveMapData map, float now)
        {
            if (now < nextPlayerRosterRefreshAt) { return; }
            nextPlayerRosterRefreshAt = now + 0.25f;
            cavePlayerTransforms.Clear();
            cavePlayerTransforms.Add(localPlayer);

            RectTransform localMarker = nativeLargeMarkerField?.GetValue(minimapInstance) as RectTransform;
            nativeLocalMarker = localMarker ? localMarker.GetComponent<Image>() : null;
            // If the marker object has no Image of its own, the first Image among its children is
            // used, inactive ones included.
            if (!nativeLocalMarker && localMarker) { nativeLocalMarker = localMarker.GetComponentInChildren<Image>(true); }
            nativeRemoteMarkerCount = 0;
            // Without a readable player pin list the count stays at 0, so every remote arrow is
            // hidden on the next update.
            if (!(minimapPlayerPinsField?.GetValue(minimapInstance) is IList pins)) { return; }
            for (int i = 0; i < pins.Count; i++)
            {
                object pin = pins[i];
                if (pin == null) { continue; }
                if (nativeRemoteMarkerCount >= nativeRemoteMarkers.Count) { nativeRemoteMarkers.Add(new NativeRemoteMarker()); }
                NativeRemoteMarker data = nativeRemoteMarkers[nativeRemoteMarkerCount++];
                data.Pin = pin;
                data.Image = nativePinImageField?.GetValue(pin) as Image;
                data.Root = nativePinRootField?.GetValue(pin) as RectTransform;
                data.Icon = pinIconField?.GetValue(pin) as Sprite;
            }
        }

        /// <summary>
        /// Converts a world position to pan-rect coordinates. It takes the horizontal offset from
        /// the dungeon origin, subtracts the full-map centre, scales it, and adds the image centre.
        /// For example, with origin (100,0,200), player (110,5,195), centre 0,0 and scale 2, the
        /// result is image centre + (20,-10). Height is ignored.
        /// </summary>
        private Vector2 FullMapPlayerPoint(Transform player)
        {
            Vector3 origin = activeDungeonLocation ? activeDungeonLocation.transform.position : Vector3.zero;
            Vector3 local = player.position - origin;
            return (minimapLargeImage ? minimapLargeImage.rectTransform.rect.center : Vector2.zero) +
                (new Vector2(local.x - fullMapCenterX, local.z - fullMapCenterZ) * fullMapScale);
        }

        /// <summary>
        /// The pan offset is adjusted before fullMapZoomScale is overwritten, because ZoomAround
        /// needs both the old and the new scale to keep the player's point in place on screen.
        /// </summary>
        private void ZoomCaveMap(float scale)
        {
            if (fullMapPanRect && cavePlayerTransforms.Count > 0 && cavePlayerTransforms[0])
            {
                // Keep the local playhead fixed across native zoom emulation,
                // while leaving exploration in other bands where it is.
                if ((!playerFloorBand.HasValue || playerFloorBand.Value == activeFloorBand))
                {
                    fullMapPanRect.anchoredPosition = CaveMapNavigation.ZoomAround(
                        fullMapPanRect.anchoredPosition, FullMapPlayerPoint(cavePlayerTransforms[0]), fullMapZoomScale, scale);
                }
            }
            fullMapZoomScale = scale;
        }

        /// <summary>
        /// The minimap is centred on the player, so the local arrow sits at the panel centre in
        /// slot 0. Remote players fill slots from 1 onward.
        /// </summary>
        private void UpdateMiniMapPlayerMarkers(Transform player, Vector2 panelCenter, float pixelsPerMeter)
        {
            if (!miniMapPlayerArrowRoot) { return; }
            EnsurePlayerArrowPool(miniMapPlayerArrows, miniMapPlayerArrowRoot, nativeRemoteMarkerCount + 1, "Cave Minimap Player");
            CaveMapPlayerArrow local = miniMapPlayerArrows[0];
            local.SetNativeStyle(nativeLocalMarker, null);
            local.SetPose(panelCenter, GetPlayerArrowRotation(player, player));
            // Arrow size follows the square root of the zoom, limited to 0.8–1.4. Zoom 4 gives 2,
            // clamped to 1.4. Zoom 0.25 gives 0.5, raised to 0.8. Zoom 1 stays at 1.
            local.SetVisualScale(Mathf.Clamp(Mathf.Sqrt(smallMapZoomScale), 0.8f, 1.4f));
            local.SetVisible(true);
            UpdateNativeRemoteMarkers(miniMapPlayerArrows, 1, player, panelCenter, pixelsPerMeter * smallMapZoomScale, false);
        }

        /// <summary>
        /// The local arrow on the full map is a separate object. Remote arrows start at slot 0 of
        /// their own pool, which is sized to the remote count alone.
        /// </summary>
        private void UpdateFullMapPlayerMarkers(Transform player, Vector2 panelCenter)
        {
            if (!fullMapPanRect || !fullMapArrow) { return; }
            fullMapArrow.SetNativeStyle(nativeLocalMarker, null);
            fullMapArrow.SetPose(FullMapPlayerPoint(player), GetPlayerArrowRotation(player, player));
            // Divides by the larger of DefaultSmallMapZoom and the current zoom, so every zoom
            // below the default gives the same arrow size.
            fullMapArrow.SetVisualScale(1f / Mathf.Max(DefaultSmallMapZoom, fullMapZoomScale));
            fullMapArrow.SetVisible(!playerFloorBand.HasValue || playerFloorBand.Value == activeFloorBand);
            EnsurePlayerArrowPool(fullMapPlayerArrows, fullMapPanRect, nativeRemoteMarkerCount, "Cave World Player");
            UpdateNativeRemoteMarkers(fullMapPlayerArrows, 0, player, panelCenter, fullMapScale, true);
        }

        /// <summary>
        /// Positions the pooled arrows for remote players, mapping remote marker i to arrow i +
        /// first. On the full map positions are relative to the dungeon origin and map centre. On
        /// the minimap they are relative to the local player, whose point is the panel centre.
        /// </summary>
        private void UpdateNativeRemoteMarkers(List<CaveMapPlayerArrow> arrows, int first, Transform player, Vector2 panelCenter, float scale, bool fullMap)
        {
            if (string.IsNullOrEmpty(activeCaveKey) || !caveMaps.TryGetValue(activeCaveKey, out CaveMapData map)) { return; }
            Vector3 origin = activeDungeonLocation ? activeDungeonLocation.transform.position : Vector3.zero;
            for (int i = 0; i < arrows.Count - first; i++)
            {
                CaveMapPlayerArrow arrow = arrows[i + first];
                // This also hides pool slots left over from a larger earlier roster, and hides
                // every remote arrow when no position reader could be built.
                if (i >= nativeRemoteMarkerCount || readNativePinPosition == null) { arrow.SetVisible(false); continue; }
                NativeRemoteMarker data = nativeRemoteMarkers[i];
                Vector3 position = readNativePinPosition(data.Pin);
                // A remote player shows only on the band being drawn: the viewed band on the full
                // map, and the player's own band (or the viewed one) on the minimap.
                bool visible = PinFloor(map, position) == (fullMap ? activeFloorBand : MinimapFloorBand);
                arrow.SetVisible(visible);
                if (!visible) { continue; }
                Vector3 local = fullMap ? position - origin : position - player.position;
                Vector2 point = panelCenter + (fullMap ? new Vector2(local.x - fullMapCenterX, local.z - fullMapCenterZ) : new Vector2(local.x, local.z)) * scale;
                arrow.SetNativeStyle(data.Image, data.Icon);
                // The arrow takes its rotation from the native pin's UI element and points up when
                // that element is gone.
                arrow.SetPose(point, data.Root ? data.Root.eulerAngles.z : 0f);
                arrow.SetVisualScale(fullMap ? 1f / Mathf.Max(DefaultSmallMapZoom, fullMapZoomScale) : Mathf.Clamp(Mathf.Sqrt(smallMapZoomScale), 0.8f, 1.4f));
            }
        }

        /// <summary>
        /// Reflection is resolved once, and the flag is set first so missing types are not looked
        /// up again on later calls. The same step installs dungeon tracking and resolves room
        /// reflection. The result is false whenever the interior check method could not be bound.
        /// </summary>
        private bool IsNativeDungeonInterior(Vector3 position)
        {
            if (!locationReflectionResolved)
            {
                locationReflectionResolved = true;
                locationType = FindLoadedTypeQuietly("Location");
                dungeonGeneratorType = FindLoadedTypeQuietly("DungeonGenerator");
                getLocationMethod = AccessTools.Method(locationType, "GetLocation", new[] { typeof(Vector3), typeof(bool) });
                dungeonGeneratorField = AccessTools.Field(locationType, "m_generator");
                allLocationsField = AccessTools.Field(locationType, "s_allLocations");
                generatorAlgorithmField = AccessTools.Field(dungeonGeneratorType, "m_algorithm");
                CaveDungeonTracking.Install();
                MethodInfo interiorMethod = AccessTools.Method(FindLoadedTypeQuietly("Character"), "InInterior", new[] { typeof(Vector3) });
                if (interiorMethod != null)
                {
                    nativeInteriorCheck = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), interiorMethod);
                }
                ResolveRoomReflection();
            }
            return nativeInteriorCheck != null && nativeInteriorCheck(position);
        }

        /// <summary>
        /// Tries in order the cached active context, the native location lookup, a scan of all
        /// locations, and a scan of loaded generators. Each hit must have bounds that contain the
        /// position and becomes the new active context. Failures are logged at debug level and give
        /// null.
        /// </summary>
        private Component FindCurrentDungeonLocation(Vector3 position)
        {
            if (!IsNativeDungeonInterior(position)) { return null; }
            try
            {
                if (activeDungeonContext != null && activeDungeonContext.Location && activeDungeonContext.Generator)
                {
                    RefreshDungeonRooms(activeDungeonContext);
                    if (activeDungeonContext.Bounds.Contains(position)) { return activeDungeonContext.Location; }
                }
                if (getLocationMethod != null)
                {
                    // The argument array is reused between calls to avoid allocation, and only the
                    // position slot is written here.
                    dungeonLocationArguments[0] = position;
                    Component location = getLocationMethod.Invoke(null, dungeonLocationArguments) as Component;
                    DungeonContext context = GetDungeonContext(location, position);
                    if (context != null && context.Bounds.Contains(position)) { activeDungeonContext = context; return context.Location; }
                }
                if (allLocationsField?.GetValue(null) is IEnumerable locations)
                {
                    DungeonContext containing = null;
                    float nearestDistance = float.PositiveInfinity;
                    foreach (object candidate in locations)
                    {
                        DungeonContext context = GetDungeonContext(candidate as Component, position);
                        if (context == null || !context.Bounds.Contains(position)) { continue; }
                        float distance = (context.Bounds.center - position).sqrMagnitude;
                        // Among the locations whose bounds contain the point, the one whose bounds
                        // centre is closest wins, which settles overlapping bounds.
                        if (distance < nearestDistance) { nearestDistance = distance; containing = context; }
                    }
                    if (containing != null) { activeDungeonContext = containing; return containing.Location; }
                }
                CaveDungeonTracking.Collect(loadedDungeonGenerators, dungeonGeneratorType);
                DungeonContext nearbyGenerator = null;
                float nearbyDistance = float.PositiveInfinity;
                for (int i = 0; i < loadedDungeonGenerators.Count; i++)
                {
                    Component generator = loadedDungeonGenerators[i];
                    DungeonContext context = GetGeneratorContext(generator, null);
                    if (context == null || !context.Bounds.Contains(position)) { continue; }
                    float distance = (context.Bounds.center - position).sqrMagnitude;
                    if (distance < nearbyDistance) { nearbyDistance = distance; nearbyGenerator = context; }
                }
                if (nearbyGenerator != null) { activeDungeonContext = nearbyGenerator; return nearbyGenerator.Location; }
            }
            catch (Exception exception) { Plugin.Debug("Cave interior lookup: " + exception.GetBaseException().Message); }
            return null;
        }

        /// <summary>
        /// Skips inactive locations and any more than 384 m away horizontally, compared squared
        /// against 147456 to avoid a square root. When the location's own field has no generator,
        /// one is searched for in its children, including inactive ones, and then in its parents.
        /// </summary>
        private DungeonContext GetDungeonContext(Component location, Vector3 position)
        {
            if (!location || !location.gameObject.activeInHierarchy) { return null; }
            Vector3 delta = location.transform.position - position;
            if (delta.x * delta.x + delta.z * delta.z > 384f * 384f) { return null; }
            Component generator = dungeonGeneratorField?.GetValue(location) as Component;
            if (!generator && dungeonGeneratorType != null)
            {
                generator = location.GetComponentInChildren(dungeonGeneratorType, true) ?? location.GetComponentInParent(dungeonGeneratorType);
            }
            return GetGeneratorContext(generator, location);
        }

        /// <summary>
        /// Accepts a generator only when its algorithm reads "Dungeon" or cannot be read. Contexts
        /// are cached per generator. When the cache reaches MaximumCavesPerWorld it is cleared
        /// completely before the new entry is added. Without an owning location, the generator
        /// itself stands in as the context's location.
        /// </summary>
        private DungeonContext GetGeneratorContext(Component generator, Component location)
        {
            if (!generator || !generator.gameObject.activeInHierarchy) { return null; }
            object algorithm = generatorAlgorithmField?.GetValue(generator);
            if (algorithm != null && !string.Equals(algorithm.ToString(), "Dungeon", StringComparison.Ordinal)) { return null; }
            if (dungeonContexts.TryGetValue(generator, out DungeonContext context))
            {
                RefreshDungeonRooms(context);
                return context;
            }
            if (!location) { location = FindOwningLocation(generator); }
            context = new DungeonContext { Location = location ? location : generator, Generator = generator };
            if (dungeonContexts.Count >= MaximumCavesPerWorld) { dungeonContexts.Clear(); }
            dungeonContexts[generator] = context;
            RefreshDungeonRooms(context);
            return context;
        }

        /// <summary>
        /// A Location on a parent object wins first. Otherwise the known locations are scanned: one
        /// whose generator field is this generator returns at once, else the horizontally nearest
        /// one closer than 64 m is used, or null if none is that close.
        /// </summary>
        private Component FindOwningLocation(Component generator)
        {
            Component owner = locationType == null ? null : generator.GetComponentInParent(locationType);
            if (owner) { return owner; }
            if (!(allLocationsField?.GetValue(null) is IEnumerable locations)) { return null; }
            Component nearest = null;
            float nearestDistance = 64f * 64f;
            foreach (object candidate in locations)
            {
                if (!(candidate is Component location) || !location) { continue; }
                if (dungeonGeneratorField?.GetValue(location) == generator) { return location; }
                Vector3 delta = location.transform.position - generator.transform.position;
                float distance = delta.x * delta.x + delta.z * delta.z;
                if (distance < nearestDistance) { nearest = location; nearestDistance = distance; }
            }
            return nearest;
        }

        /// <summary>
        /// Recomputes room bounds only after the retry time has passed and when the cache looks
        /// stale. That means no rooms yet, the first room destroyed, or a change in the generator's
        /// child count or spawn revision. The retry time is set before the room search, so an empty
        /// search waits a full interval.
        /// </summary>
        private void RefreshDungeonRooms(DungeonContext context)
        {
            int childCount = context.Generator.transform.childCount;
            int spawnRevision = CaveDungeonTracking.Revision(context.Generator);
            if (Time.unscaledTime < context.RetryAt ||
                (context.Rooms.Length > 0 && context.Rooms[0] && childCount == context.ChildCount && spawnRevision == context.SpawnRevision))
            {
                return;
            }
            context.RetryAt = Time.unscaledTime + ActiveCaveDetectionInterval;
            context.ChildCount = childCount;
            context.SpawnRevision = spawnRevision;
            if (roomType == null) { return; }
            Component[] rooms = context.Generator.GetComponentsInChildren(roomType, false);
            if (rooms.Length == 0) { return; }
            context.Rooms = rooms;
            bool hasBounds = false;
            Bounds bounds = default;
            for (int i = 0; i < rooms.Length; i++)
            {
                if (!rooms[i]) { continue; }
                object sizeValue = roomSizeField.GetValue(rooms[i]);
                if (!(sizeValue is Vector3Int)) { continue; }
                Vector3Int size = (Vector3Int)sizeValue;
                Transform transform = rooms[i].transform;
                // The three low bits of corner choose the sign on each axis. For example, 5
                // (binary 101) gives +x, −y, +z. Each axis is at least 1 unit, so a zero size
                // still adds a box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = transform.position + transform.rotation * new Vector3(
                        ((corner & 1) == 0 ? -0.5f : 0.5f) * Mathf.Max(1, size.x),
                        ((corner & 2) == 0 ? -0.5f : 0.5f) * Mathf.Max(1, size.y),
                        ((corner & 4) == 0 ? -0.5f : 0.5f) * Mathf.Max(1, size.z));
                    if (!hasBounds) { bounds = new Bounds(point, Vector3.zero); hasBounds = true; }
                    else { bounds.Encapsulate(point); }
                }
            }
            // Bounds.Expand grows the size, so this adds 4 m to each horizontal side and 6 m above
            // and below. If no room had a readable size, this expands a zero box at the world
            // origin.
            bounds.Expand(new Vector3(8f, 12f, 8f));
            context.Bounds = bounds;
            // The revision increases on every recompute so consumers can tell the rooms or bounds
            // changed.
            context.Revision++;
        }

        /// <summary>
        /// Casts a ray down from 0.55 m above the position, with ActiveCaveDetectionInterval as the
        /// ray length. It ignores triggers and hits whose surface is steeper than a normal y of
        /// 0.55. Hits come back unordered, so the loop keeps the highest qualifying hit whose
        /// collider or one of its parents is a known room. Otherwise it returns null with a NaN
        /// height.
        /// </summary>
        private CaveRoomShape FindSupportingRoom(CaveMapData map, Vector3 position, out float supportingHeight)
        {
            supportingHeight = float.NaN;
            int hitCount = Physics.RaycastNonAlloc(position + Vector3.up * 0.55f, Vector3.down, supportingFloorHits, ActiveCaveDetectionInterval, IgnoreRaycastMask, QueryTriggerInteraction.Ignore);
            CaveRoomShape nearest = null;
            float nearestHeight = float.NegativeInfinity;
            for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                RaycastHit hit = supportingFloorHits[hitIndex];
                if (!hit.collider || hit.normal.y < 0.55f || hit.point.y <= nearestHeight) { continue; }
                for (Transform current = hit.collider.transform; current; current = current.parent)
                {
                    CaveRoomShape room;
                    if (map.RoomByTransform.TryGetValue(current, out room))
                    {
                        nearest = room;
                        nearestHeight = hit.point.y;
                        supportingHeight = hit.point.y;
                        break;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Profiling runs only while debug logging is on. The finally block closes the last open
        /// stage even if TickCore throws. Every 10 s it logs the average and peak tick time and
        /// each stage's total and peak, then resets all counters.
        /// </summary>
        internal void Tick(Transform player)
        {
            profileCaveWork = Plugin.DebugLogging != null && Plugin.DebugLogging.Value;
            if (!profileCaveWork) { TickCore(player); return; }
            long tickStart = System.Diagnostics.Stopwatch.GetTimestamp();
            caveWorkStage = 0;
            caveWorkStageStart = tickStart;
            try { TickCore(player); }
            finally
            {
                long tickEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                FinishCaveWorkStage(tickEnd);
                long elapsed = tickEnd - tickStart;
                caveTickSum += elapsed; caveTickPeak = Math.Max(caveTickPeak, elapsed); caveTickCount++;
                if (Time.unscaledTime >= nextCaveWorkLogAt)
                {
                    nextCaveWorkLogAt = Time.unscaledTime + 10f;
                    // Converts stopwatch ticks to milliseconds. For example, at a frequency of
                    // 10,000,000 one tick is 0.0001 ms, so 50,000 ticks summed over 100 ticks log
                    // avgMs=0.050.
                    double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    StringBuilder log = new StringBuilder("Cave map CPU: avgMs=")
                        .Append((caveTickSum * ms / Math.Max(1, caveTickCount)).ToString("F3")).Append(", peakMs=").Append((caveTickPeak * ms).ToString("F3"));
                    for (int i = 0; i < caveWorkTicks.Length; i++)
                    {
                        log.Append(", ").Append(caveWorkLabels[i]).Append("Ms=").Append((caveWorkTicks[i] * ms).ToString("F2")).Append("/peak=").Append((caveWorkPeaks[i] * ms).ToString("F3"));
                        caveWorkTicks[i] = caveWorkPeaks[i] = 0; }
                    log.Append(", active=").Append(activeDungeonLocation != null);
                    Plugin.Debug(log.ToString());
                    caveTickCount = 0; caveTickSum = caveTickPeak = 0;
                }
            }
        }

        /// <summary>
        /// Charges the time since the last switch to the current stage and starts timing the new
        /// one. The stage number indexes caveWorkTicks, caveWorkPeaks and caveWorkLabels.
        /// </summary>
        private void BeginCaveWorkStage(int stage)
        {
            if (!profileCaveWork) { return; }
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            FinishCaveWorkStage(now);
            caveWorkStage = stage;
            caveWorkStageStart = now;
        }

        /// <summary>
        /// Adds the elapsed time to the current stage without moving the start, which the caller
        /// sets next.
        /// </summary>
        private void FinishCaveWorkStage(long now)
        {
            long elapsed = now - caveWorkStageStart;
            caveWorkTicks[caveWorkStage] += elapsed;
            caveWorkPeaks[caveWorkStage] = Math.Max(caveWorkPeaks[caveWorkStage], elapsed);
        }

        /// <summary>
        /// Uses the player's own band when it is known, and the viewed band otherwise.
        /// </summary>
        private int MinimapFloorBand => playerFloorBand ?? activeFloorBand;

        /// <summary>
        /// Rebinds only when the localization instance or the language changes. It then clears
        /// cached names and forces a pin refresh so labels are redrawn. A null instance turns
        /// localization off.
        /// </summary>
        private void RefreshPinLocalization(object instance, string language)
        {
            if (instance == mapLocalizationInstance && mapUiLanguage == language) { return; }
            mapLocalizationInstance = instance;
            mapUiLanguage = language;
            localizedMapNames.Clear();
            nextCavePinRefreshAt = 0f;
            if (instance == null) { localizeMapText = null; return; }
            MethodInfo localize = AccessTools.Method(instance.GetType(), "Localize", new[] { typeof(string) });
            if (localize != null) { localizeMapText = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), instance, localize); }
        }

        /// <summary>
        /// Memoizes each translated name. Null or empty names and the no-localizer case return the
        /// input unchanged.
        /// </summary>
        private string LocalizedPinName(string name)
        {
            if (string.IsNullOrEmpty(name) || localizeMapText == null) { return name; }
            string result;
            if (localizedMapNames.TryGetValue(name, out result)) { return result; }
            result = localizeMapText(name);
            localizedMapNames[name] = result;
            return result;
        }

        /// <summary>
        /// Floors are numbered relative to the entrance band through the floor policy. The player's
        /// floor is added only when it is known and differs from the floor being shown.
        /// </summary>
        private string FormatFloorLabel(CaveMapData map, int band, int? playerBand)
        {
            string label = GetText("Floor ", "Andar ") + CaveMapFloorPolicy.Number(CaveMapFloorPolicy.SignedFloor(band, map.EntranceFloorBand));
            if (playerBand != null && playerBand.Value != band)
            {
                label += GetText(" · You ", " · Você ") + CaveMapFloorPolicy.Number(CaveMapFloorPolicy.SignedFloor(playerBand.Value, map.EntranceFloorBand));
            }
            return label;
        }
    }
}
