/*
 * Draws the explored cave map in two places, a player-centred minimap and a pannable full-screen
 * map, and records which doors the player has walked through. MarkPassedDoors adds door keys to
 * the map and bumps map.Revision and mapsDirty. RefreshOverlay and RebuildFullMapPlan then rebuild
 * their room and door draw lists only when the map, floor band, revision or panel size has
 * changed. Both views place grave and ping markers through UpdateCavePinMarkers, which reads the
 * base minimap's pins by reflection at most once per SampleInterval. UpdateFullMapPresentation
 * switches between the native world map and the cave plan each frame, and UpdateFullMapPan turns
 * mouse input into pans, pings and grave edits.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CaveMapFeature : IDisposable
    {
        /// <summary>
        /// Marks each door between the previous and current room that the movement from `from` to
        /// `to` passes near. The test runs on the XZ plane: the closest point on the segment to the
        /// door centre must be within 3.5 m horizontally (12.25 = 3.5²). The door must also be
        /// within 3.5 m of the height interpolated at that point.
        /// </summary>
        private void MarkPassedDoors(CaveMapData map, string previousRoomId, string currentRoomId, Vector3 from, Vector3 to)
        {
            if (map == null || map.Doors.Count == 0 || string.IsNullOrEmpty(previousRoomId) || string.IsNullOrEmpty(currentRoomId))
            {
                return;
            }

            // Ignore teleports and very large physics corrections. Ordinary sampled movement must
            // be continuous enough to identify the two boundary openings crossed by this segment.
            if ((to - from).sqrMagnitude > 36f)
            {
                return;
            }

            float dx = to.x - from.x;
            float dz = to.z - from.z;
            // Only the horizontal length is used, so a purely vertical move counts as a
            // zero-length segment.
            float segmentLengthSquared = dx * dx + dz * dz;
            for (int i = 0; i < map.Doors.Count; i++)
            {
                CaveDoorShape door = map.Doors[i];
                // A door matches in either orientation, because the order of RoomA and RoomB does
                // not depend on the direction of travel.
                bool betweenRooms =
                    (string.Equals(door.RoomA, previousRoomId, StringComparison.Ordinal) &&
                        string.Equals(door.RoomB, currentRoomId, StringComparison.Ordinal)) ||
                    (string.Equals(door.RoomB, previousRoomId, StringComparison.Ordinal) &&
                        string.Equals(door.RoomA, currentRoomId, StringComparison.Ordinal));
                if (!betweenRooms)
                {
                    continue;
                }

                // The projection t = dot(door − from, d) / |d|² is clamped to [0,1], which keeps
                // the closest point on the segment; a near-zero segment uses `from`. Example: from
                // (0,0,0) to (4,0,0) with the door at (2,0,3) gives t = 8/16 = 0.5, a closest
                // point of (2,0) and a distance² of 9 ≤ 12.25, so the door is accepted.
                float projection = segmentLengthSquared <= 0.0001f
                    ? 0f
                    : Mathf.Clamp01(((door.Position.x - from.x) * dx +
                                     (door.Position.z - from.z) * dz) /
                                    segmentLengthSquared);
                float crossingX = from.x + dx * projection;
                float crossingZ = from.z + dz * projection;
                float distanceX = door.Position.x - crossingX;
                float distanceZ = door.Position.z - crossingZ;
                // The expected height follows the segment, so a ramp or stairs between samples is
                // compared at the crossing point rather than at either end.
                float expectedHeight = Mathf.Lerp(from.y, to.y, projection);
                // The Add result gates the update, so Revision and mapsDirty change only when a
                // new door key is recorded; re-crossing a known door changes nothing.
                if (distanceX * distanceX + distanceZ * distanceZ <= 12.25f &&
                    Mathf.Abs(door.Position.y - expectedHeight) <= 3.5f &&
                    map.ExploredDoorKeys.Add(BuildDoorKey(door.RoomA, door.RoomB)))
                {
                    map.Revision++;
                    mapsDirty = true;
                }
            }
        }

        private static string BuildDoorKey(string roomA, string roomB)
        {
            if (string.CompareOrdinal(roomA, roomB) > 0)
            {
                string swap = roomA;
                roomA = roomB;
                roomB = swap;
            }

            return roomA + "\u001f" + roomB;
        }

        /// <summary>
        /// Updates the minimap each frame. Rooms and doors are laid out relative to the dungeon
        /// origin, with the panel centre at that origin. Player movement is then shown only by
        /// moving and scaling miniMapPanRect, so the cached plan is rebuilt solely when its inputs
        /// change.
        /// </summary>
        private void RefreshOverlay(Transform player, CaveMapData map)
        {
            // If any minimap UI piece or the map is missing, the overlay is hidden instead of
            // drawing a partial map.
            if (!overlay || !miniMapPlan || !miniMapPanRect || !minimapSmallImage || map == null)
            {
                SetOverlayVisible(false);
                return;
            }

            Vector3 position = player.position;
            int floorBand = MinimapFloorBand;
            Rect rect = overlay.rectTransform.rect;
            Vector2 center = rect.center;
            // The radius is half the smaller panel side minus one pixel, and never below 1.
            float radius = Mathf.Max(1f, Mathf.Min(rect.width, rect.height) * 0.5f - 1f);
            // The smaller panel side spans CaveViewDiameterMeters. Example: a 200 px panel with a
            // 50 m diameter gives 4 px per metre.
            float basePixelsPerMeter = Mathf.Min(rect.width, rect.height) / CaveViewDiameterMeters;
            // A panel resize resets the overlay background and nulls lastRenderedMap, which forces
            // the rebuild below to run with the new scale.
            if (miniMapBackgroundSize != rect.size)
            {
                miniMapBackgroundSize = rect.size;
                overlay.SetCaveMap(null, null, center, radius, true);
                lastRenderedMap = null;
            }

            Vector3 playerOffset;
            // The plan is rebuilt only for a different map instance, floor band or revision;
            // otherwise the lists already handed to miniMapPlan stay in use.
            if (!ReferenceEquals(lastRenderedMap, map) ||
                lastRenderedFloorBand != floorBand ||
                lastRenderedRevision != map.Revision)
            {
                visibleRooms.Clear();
                visibleDoors.Clear();
                Vector3 origin = activeDungeonLocation
                    ? activeDungeonLocation.transform.position
                    : Vector3.zero;
                for (int i = 0; i < map.Rooms.Count; i++)
                {
                    CaveRoomShape room = map.Rooms[i];
                    if (!RoomVisibleOnFloor(map, room, floorBand))
                    {
                        continue;
                    }
                    CaveRoomFloorPlan plan = GetExploredFloorPlan(map, room, floorBand);
                    if (plan == null)
                    {
                        continue;
                    }

                    // Room centres are measured from the dungeon origin, not from the player, so
                    // moving does not invalidate the layout.
                    Vector3 relative = room.Center - origin;
                    Vector2 roomCenter = center + new Vector2(relative.x, relative.z) * basePixelsPerMeter;
                    Vector3 axisX = room.Rotation * Vector3.right;
                    Vector3 axisY = room.Rotation * Vector3.forward;
                    // AxisX and AxisY are half-extent vectors in pixels, so the room corners are
                    // Center ± AxisX ± AxisY, rotated with the room.
                    float halfX = room.Size.x * 0.5f * basePixelsPerMeter;
                    float halfZ = room.Size.z * 0.5f * basePixelsPerMeter;
                    visibleRooms.Add(new CaveRoomDraw
                    {
                        Center = roomCenter,
                        AxisX = new Vector2(axisX.x, axisX.z) * halfX,
                        AxisY = new Vector2(axisY.x, axisY.z) * halfZ,
                        FloorPlan = plan
                    });
                }
                BuildVisibleDoorDraws(map, origin, basePixelsPerMeter, center, floorBand, visibleDoors);
                miniMapPlan.SetCaveMap(visibleRooms, visibleDoors, center, 0f, false);
                lastRenderedMap = map;
                lastRenderedFloorBand = floorBand;
                lastRenderedRevision = map.Revision;
            }
            // The native zoom is read on the first call and then at most every second frame.
            if (lastSmallZoomReadFrame < 0 || Time.frameCount - lastSmallZoomReadFrame >= 2)
            {
                lastSmallZoomReadFrame = Time.frameCount;
                try
                {
                    // The zoom comes from the native minimap field by reflection. A non-float or
                    // non-positive value keeps the previous zoom, and an exception resets it to
                    // DefaultSmallMapZoom.
                    object rawZoom = minimapSmallZoomField?.GetValue(minimapInstance);
                    if (rawZoom is float)
                    {
                        float cachedZoom = (float)rawZoom;
                        if (cachedZoom > 0f)
                        {
                            currentSmallMapZoom = cachedZoom;
                        }
                    }
                }
                catch
                {
                    currentSmallMapZoom = DefaultSmallMapZoom;
                }
                // The zoom ratio is clamped to [MinimumSmallMapZoomScale, 10] before the cave
                // multiplier is applied, so the final scale can go past 10. Example: a zoom of
                // twice the default gives 2 × caveMinimapZoomOutMultiplier.
                smallMapZoomScale = Mathf.Clamp(
                    currentSmallMapZoom / DefaultSmallMapZoom,
                    MinimumSmallMapZoomScale,
                    10f) * caveMinimapZoomOutMultiplier;
            }
            // The player offset uses the same dungeon origin as the room centres, so both sit in
            // one coordinate frame.
            playerOffset = position - (activeDungeonLocation
                ? activeDungeonLocation.transform.position
                : Vector3.zero);
            Vector3 targetScale = new Vector3(
                smallMapZoomScale,
                smallMapZoomScale,
                1f);
            // The scale is written only when it differs beyond a tiny tolerance, so an unchanged
            // transform is not reassigned every frame.
            if ((miniMapPanRect.localScale - targetScale).sqrMagnitude > 0.000001f)
            {
                miniMapPanRect.localScale = targetScale;
            }
            // The player's point in the plan lies at playerOffset × basePixelsPerMeter from the
            // centre, and the pan rect magnifies it by smallMapZoomScale. Shifting by the negative
            // of that product puts the player back at the panel centre.
            Vector2 panOffset = new Vector2(-playerOffset.x, -playerOffset.z) *
                (basePixelsPerMeter * smallMapZoomScale);
            if ((miniMapPanRect.anchoredPosition - panOffset).sqrMagnitude > 0.0001f)
            {
                miniMapPanRect.anchoredPosition = panOffset;
            }
            UpdateMiniMapPlayerMarkers(player, center, basePixelsPerMeter);
            // Pins receive the unscaled pixels per metre and apply smallMapZoomScale themselves.
            // Portals receive the already-zoomed value.
            UpdateCavePinMarkers(map, position, center, basePixelsPerMeter, false);
            UpdatePortalMarkers(map, player.position, center,
                basePixelsPerMeter * smallMapZoomScale, false);
            UpdateMiniMapFloorLabel(map);
        }

        /// <summary>
        /// Shared by both views: draws each pin on the marker floor from a reusable pool, filling
        /// entries in order and hiding the unused rest, so the pool only ever grows.
        /// </summary>
        private void UpdateCavePinMarkers(CaveMapData map,
            Vector3 playerPosition,
            Vector2 panelCenter,
            float pixelsPerMeter,
            bool fullMap)
        {
            List<CaveMapPinMarker> markers = fullMap
                ? fullMapPinMarkers
                : miniMapPinMarkers;
            Transform root = fullMap
                ? fullMapPinRoot
                : miniMapPinRoot;
            // With no root, or with the full map not in cave mode, every marker in the chosen pool
            // is hidden.
            if (!root || (fullMap && !fullMapCaveMode))
            {
                SetPinMarkerVisibility(markers, false);
                return;
            }

            RefreshCavePinData(map);
            int used = 0;
            Vector3 origin = activeDungeonLocation
                ? activeDungeonLocation.transform.position
                : Vector3.zero;
            // The full map filters pins by the floor the user is viewing, and the minimap by the
            // player's floor.
            int markerFloor = fullMap ? activeFloorBand : MinimapFloorBand;
            for (int i = 0; i < cavePinData.Count; i++)
            {
                CavePinRenderData data = cavePinData[i];
                if (data.FloorBand != markerFloor || !data.Icon)
                {
                    continue;
                }
                // The pool is grown to at least used + 1 entries before the next one is taken.
                EnsurePinMarkerPool(markers, root, used + 1,
                    fullMap ? "Cave World Pin" : "Cave Minimap Pin");
                CaveMapPinMarker marker = markers[used++];
                marker.SetIcon(data.Icon, data.Tint);
                marker.SetLabel(data.Name, fullMap);
                if (fullMap)
                {
                    // Full-map pins use the same projection as RebuildFullMapPlan:
                    // dungeon-relative metres, minus the projection centre, times fullMapScale,
                    // which keeps them aligned with the rooms.
                    Vector3 relative = data.Position - origin;
                    Vector2 point = panelCenter +
                        new Vector2(
                            relative.x - fullMapCenterX,
                            relative.z - fullMapCenterZ) * fullMapScale;
                    float iconSize = data.DoubleSize ? 34f : 26f;
                    // The last argument shrinks the marker as fullMapZoomScale grows past
                    // DefaultSmallMapZoom.
                    marker.SetPose(
                        point,
                        new Vector2(iconSize, iconSize),
                        1f / Mathf.Max(
                            DefaultSmallMapZoom,
                            fullMapZoomScale));
                }
                else
                {
                    // Minimap pins are placed relative to the player rather than the dungeon
                    // origin, so they need no pan and are scaled by the zoom directly.
                    Vector3 relative = data.Position - playerPosition;
                    Vector2 point = panelCenter +
                        new Vector2(relative.x, relative.z) *
                        (pixelsPerMeter * smallMapZoomScale);
                    float iconSize = data.DoubleSize ? 22f : 17f;
                    marker.SetPose(
                        point,
                        new Vector2(iconSize, iconSize),
                        1f);
                }
                marker.SetVisible(true);
            }
            // Pool entries beyond the ones filled this frame are hidden rather than removed.
            for (int i = used; i < markers.Count; i++)
            {
                markers[i].SetVisible(false);
            }
        }

        /// <summary>
        /// Rebuilds the pin list at most once per SampleInterval of unscaled time. The list is
        /// cleared before the null checks, so a missing minimap or map leaves it empty until the
        /// next interval.
        /// </summary>
        private void RefreshCavePinData(CaveMapData map)
        {
            float now = Time.unscaledTime;
            if (now < nextCavePinRefreshAt)
            {
                return;
            }
            nextCavePinRefreshAt = now + SampleInterval;
            cavePinData.Clear();
            cavePinDeduplication.Clear();
            // The base minimap exposes death pins, user pins, received pings, and compatible pin lists.
            // Read all of them through the native pin invariant so the cave marker set stays canonical.
            if (minimapInstance == null || map == null || pinPositionField == null)
            {
                return;
            }
            // An exception from any source ends the pass, keeping the pins gathered so far.
            try
            {
                // The death pin is added first, and ping lists come later. A ping can only snap to
                // a death pin that is already in cavePinData, so this order matters.
                AddCavePin(minimapDeathPinField?.GetValue(minimapInstance), map, false);
                AddCavePinList(minimapPinsField?.GetValue(minimapInstance)
                    as System.Collections.IEnumerable, map, false);
                AddCavePinList(minimapPingPinsField?.GetValue(minimapInstance)
                    as System.Collections.IEnumerable, map, true);
                AddCavePinList(minimapPlayerPinsField?.GetValue(minimapInstance)
                    as System.Collections.IEnumerable, map, false);
            }
            catch { }
        }

        /// <summary>
        /// For a dictionary the pins are its values; any other enumerable is read item by item.
        /// </summary>
        private void AddCavePinList(System.Collections.IEnumerable pins, CaveMapData map, bool isPing)
        {
            if (pins == null)
            {
                return;
            }
            System.Collections.IDictionary dictionary = pins as System.Collections.IDictionary;
            if (dictionary != null)
            {
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    AddCavePin(entry.Value, map, isPing);
                }
                return;
            }
            foreach (object pin in pins)
            {
                AddCavePin(pin, map, isPing);
            }
        }

        /// <summary>
        /// Filters one native pin and converts it into render data. It drops pins with a
        /// non-Vector3 position, removed keys, a negative floor or the "Player" type. Of the rest,
        /// only death or memorial pins, or any pin coming from a ping list, are kept. A "Ping" or
        /// "Shout" pin found in another list is therefore dropped.
        /// </summary>
        private void AddCavePin(object pin, CaveMapData map, bool isPing)
        {
            if (pin == null)
            {
                return;
            }
            try
            {
                // Copy the immutable domain fields once. A live pin object can be selected,
                // renamed or removed while the frame runs, and the remembered pin must not drift.
                object rawPosition = pinPositionField.GetValue(pin);
                if (!(rawPosition is Vector3))
                {
                    return;
                }
                Vector3 position = (Vector3)rawPosition;
                // Pins the user removed from this cave map stay hidden even while the native
                // minimap still holds them.
                if (map.RemovedPinKeys.Contains(NativePinKey(pin)))
                {
                    return;
                }
                int floor = PinFloor(map, position);
                if (floor < 0)
                {
                    return;
                }
                // The type is compared as the string form of the field value.
                string type = pinTypeField?.GetValue(pin)?.ToString() ?? string.Empty;
                if (type == "Player")
                {
                    return;
                }
                bool death = string.Equals(type, "Death", StringComparison.Ordinal) ||
                    string.Equals(type, "Memorial", StringComparison.Ordinal);
                bool ping = isPing || string.Equals(type, "Ping", StringComparison.Ordinal) ||
                    string.Equals(type, "Shout", StringComparison.Ordinal);
                if (!death && !(isPing && ping))
                {
                    return;
                }
                // Deduplication is by pin object, so a pin reachable from more than one list is
                // drawn once per refresh.
                if (!cavePinDeduplication.Add(pin))
                {
                    return;
                }
                // A ping is moved onto the first death pin on the same floor within 3 m
                // horizontally. Example: a ping at (2, 2) next to a grave at (0, 0) has delta² = 8
                // ≤ 9, so it is drawn at the grave's position.
                if (ping)
                {
                    for (int i = 0; i < cavePinData.Count; i++)
                    {
                        CavePinRenderData existing = cavePinData[i];
                        if (!existing.IsDeath || existing.FloorBand != floor)
                        {
                            continue;
                        }
                        Vector2 delta = new Vector2(
                            position.x - existing.Position.x,
                            position.z - existing.Position.z);
                        // Bind a temporary ping to a nearby grave without hiding it.
                        if (delta.sqrMagnitude <= 3.0f * 3.0f)
                        {
                            position = existing.Position;
                            break;
                        }
                    }
                }
                // The icon is taken from the pin itself, then for pings from the minimap's ping
                // icon, then from the selected-icons dictionary's Image for the pin type; a pin
                // with no icon from any of these is skipped.
                Sprite icon = pinIconField?.GetValue(pin) as Sprite;
                if (!icon && ping)
                {
                    icon = minimapPingIconField?.GetValue(minimapInstance) as Sprite;
                }
                if (!icon)
                {
                    var icons = minimapSelectedIconsField?.GetValue(minimapInstance)
                        as System.Collections.IDictionary;
                    object pinType = pinTypeField?.GetValue(pin);
                    if (icons != null && pinType != null && icons.Contains(pinType))
                    {
                        Image image = icons[pinType] as Image;
                        if (image != null)
                        {
                            icon = image.sprite;
                        }
                    }
                }
                if (!icon)
                {
                    return;
                }
                // Death pins and other pins get separate tints, and a checked death pin gets a
                // third.
                Color32 tint = death
                    ? new Color32(255, 207, 105, 255)
                    : new Color32(133, 239, 235, 255);
                object rawChecked = pinCheckedField?.GetValue(pin);
                bool isChecked = rawChecked is bool && (bool)rawChecked;
                if (death && isChecked)
                {
                    // Checked graves remain on the explored cave plan as muted history.
                    tint = new Color32(161, 150, 126, 255);
                }
                // Source keeps the live pin, while Position, Name and the flags are copied values
                // for this refresh.
                cavePinData.Add(new CavePinRenderData
                {
                    Position = position,
                    Icon = icon,
                    FloorBand = floor,
                    Tint = tint,
                    Source = pin,
                    IsDeath = death,
                    Name = LocalizedPinName(pinNameField?.GetValue(pin) as string),
                    Checked = isChecked,
                    DoubleSize = pinDoubleSizeField?.GetValue(pin) is bool && (bool)pinDoubleSizeField.GetValue(pin)
                });
            }
            catch { }
        }

        private static void SetPinMarkerVisibility(
            List<CaveMapPinMarker> markers,
            bool visible)
        {
            for (int i = 0; i < markers.Count; i++)
            {
                markers[i].SetVisible(visible);
            }
        }

        /// <summary>
        /// Rewrites the minimap floor label only when the band or the player's signed floor has
        /// changed since the last write, and activates the label on first use.
        /// </summary>
        private void UpdateMiniMapFloorLabel(CaveMapData map)
        {
            if (!miniMapFloorLabel)
            {
                return;
            }
            int band = MinimapFloorBand;
            // The signed floor is measured from the map's entrance band and is part of the cache
            // key alongside the raw band.
            int playerSignedFloor = CaveMapFloorPolicy.SignedFloor(
                band, map.EntranceFloorBand);
            if (miniFloorLabelBand == band && miniFloorLabelPlayerBand == playerSignedFloor)
            {
                return;
            }
            string value = FormatFloorLabel(map, band, null);
            if (miniMapFloorLabel.text != value)
            {
                miniMapFloorLabel.text = value;
            }
            miniFloorLabelBand = band;
            miniFloorLabelPlayerBand = playerSignedFloor;
            if (!miniMapFloorLabel.gameObject.activeSelf)
            {
                miniMapFloorLabel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Appends a draw for each explored door that touches floorBand on either side, mapping
        /// world metres to pixels from origin around panelCenter. The half-width is OpeningWidth ×
        /// ppm / 2, or 0.45 m worth of pixels when the width is unset, and never below 2.2 px.
        /// Example: a 3 m opening at 4 px/m gives 6 px.
        /// </summary>
        private static void BuildVisibleDoorDraws(
            CaveMapData map,
            Vector3 origin,
            float pixelsPerMeter,
            Vector2 panelCenter,
            int floorBand,
            List<CaveDoorDraw> output)
        {
            for (int i = 0; i < map.Doors.Count; i++)
            {
                CaveDoorShape door = map.Doors[i];
                if (door.FloorBandA != floorBand && door.FloorBandB != floorBand)
                {
                    continue;
                }
                if (!map.ExploredDoorKeys.Contains(BuildDoorKey(door.RoomA, door.RoomB)))
                {
                    continue;
                }
                Vector3 relative = door.Position - origin;
                Vector2 axis = new Vector2(door.Axis.x, door.Axis.z);
                // A near-zero horizontal axis falls back to the X direction so that Normalize has
                // a defined result.
                if (axis.sqrMagnitude < 0.0001f)
                {
                    axis = Vector2.right;
                }
                axis.Normalize();
                Color32 fillColor = RoomFillColorFor(map, door.RoomA);
                output.Add(new CaveDoorDraw
                {
                    Center = panelCenter + new Vector2(relative.x, relative.z) * pixelsPerMeter,
                    Axis = axis * Mathf.Max(2.2f, door.OpeningWidth > 0f
                        ? door.OpeningWidth * pixelsPerMeter * 0.5f
                        : pixelsPerMeter * 0.45f),
                    PassageStart = panelCenter + new Vector2(
                        door.PassageStart.x - origin.x,
                        door.PassageStart.z - origin.z) * pixelsPerMeter,
                    PassageEnd = panelCenter + new Vector2(
                        door.PassageEnd.x - origin.x,
                        door.PassageEnd.z - origin.z) * pixelsPerMeter,
                    HasPassage = door.RoomB != null &&
                        (door.PassageEnd - door.PassageStart).sqrMagnitude > 0.04f,
                    FillColor = fillColor
                });
            }
        }

        /// <summary>
        /// Returns one fixed colour whatever the map or room id.
        /// </summary>
        private static Color32 RoomFillColorFor(CaveMapData map, string roomId)
        {
            return new Color32(225, 199, 151, 255);
        }

        /// <summary>
        /// Drives the full-screen map each frame. It decides between the native world map and the
        /// cave plan, then toggles controls and labels to match. In cave mode it hides the native
        /// image, applies zoom and pan, rebuilds the plan when stale and places the player, pin and
        /// portal markers.
        /// </summary>
        private void UpdateFullMapPresentation(Transform player, CaveMapData map)
        {
            if (!fullMapOverlayRoot || !fullMapPlan || !minimapLargeRoot || !minimapLargeImage)
            {
                return;
            }
            bool open = minimapLargeRoot.activeInHierarchy;
            // Cave mode comes from CaveMapOpeningPolicy.Update, which also receives the pending
            // native-map request by reference.
            fullMapCaveMode = CaveMapOpeningPolicy.Update(
                open, fullMapWasOpen, fullMapCaveMode, ref nativeWorldMapOpenPending);
            // When the map opens, the view jumps to the player's floor if it is known and drops
            // any manual floor choice. A player focus is queued for cave mode, and the layout
            // revision is set to -1 so the plan is rebuilt for any non-negative revision.
            if (open && !fullMapWasOpen)
            {
                if (playerFloorBand.HasValue)
                {
                    activeFloorBand = playerFloorBand.Value;
                }
                manualFloorSelection = false;
                fullMapFocusPlayer = fullMapCaveMode;
                fullMapLayoutRevision = -1;
            }
            fullMapWasOpen = open;
            // The cave controls need an open map, an active dungeon location and a map; otherwise
            // every cave graphic is hidden and the native image is restored.
            bool controlsActive = open && activeDungeonLocation && map != null;
            if (fullMapControlsHost && fullMapControlsHost.activeSelf != controlsActive)
            {
                fullMapControlsHost.SetActive(controlsActive);
            }
            if (fullMapControlsRoot && fullMapControlsRoot.activeSelf != controlsActive)
            {
                fullMapControlsRoot.SetActive(controlsActive);
            }
            if (!controlsActive)
            {
                fullMapDragging = false;
                // Ordinary world maps keep their native background and path.
                RestoreLargeMapImage();
                fullMapOverlayRoot.SetActive(false);
                fullMapPlan.SetVisible(false);
                SetPinMarkerVisibility(fullMapPinMarkers, false);
                if (fullMapArrow)
                {
                    fullMapArrow.SetVisible(false);
                }
                for (int i = 0; i < fullMapPlayerArrows.Count; i++)
                {
                    fullMapPlayerArrows[i].SetVisible(false);
                }
                return;
            }
            PlaceOverlayAfterLargeImage();
            Rect rect = minimapLargeImage.rectTransform.rect;
            RectTransform overlayRect = fullMapOverlayRoot.GetComponent<RectTransform>();
            // The overlay copies the large image's RectTransform only when its size differs by
            // more than half a pixel.
            if (overlayRect && (Mathf.Abs(overlayRect.rect.width - rect.width) > 0.5f ||
                Mathf.Abs(overlayRect.rect.height - rect.height) > 0.5f))
            {
                CopyRectTransform(minimapLargeImage.rectTransform, overlayRect);
            }
            // The controls host is kept as the last sibling so it draws above the other children.
            if (fullMapControlsHost &&
                fullMapControlsHost.transform.GetSiblingIndex() !=
                    fullMapControlsHost.transform.parent.childCount - 1)
            {
                fullMapControlsHost.transform.SetAsLastSibling();
            }
            // The label names the other mode: in cave mode it shows the world-map text.
            int mode = fullMapCaveMode ? 1 : 0;
            if (fullMapModeLabel && lastFullMapMode != mode)
            {
                fullMapModeLabel.text = fullMapCaveMode
                    ? GetText("World map", "Mapa mundial")
                    : GetText("Cave map", "Mapa da caverna");
                lastFullMapMode = mode;
            }
            // The floor count is at least 1, so a map with no floor heights counts as a single
            // floor.
            int floorCount = Mathf.Max(1, map.FloorHeights.Count);
            if (fullMapFloorLabel)
            {
                // When the player's band is unknown, the active band stands in. The label includes
                // the player's band only while a floor has been picked by hand.
                int playerBand = playerFloorBand ?? activeFloorBand;
                if (fullFloorLabelBand != activeFloorBand ||
                    fullFloorLabelPlayerBand != playerBand ||
                    fullFloorLabelManual != manualFloorSelection)
                {
                    string value = FormatFloorLabel(
                        map, activeFloorBand, manualFloorSelection ? (int?)playerBand : null);
                    if (fullMapFloorLabel.text != value)
                    {
                        fullMapFloorLabel.text = value;
                    }
                    fullFloorLabelBand = activeFloorBand;
                    fullFloorLabelPlayerBand = playerBand;
                    fullFloorLabelManual = manualFloorSelection;
                }
            }
            if (fullMapFloorLabel && fullMapFloorLabel.gameObject.activeSelf != fullMapCaveMode)
            {
                fullMapFloorLabel.gameObject.SetActive(fullMapCaveMode);
            }
            if (fullMapPreviousFloorButton &&
                fullMapPreviousFloorButton.gameObject.activeSelf != fullMapCaveMode)
            {
                fullMapPreviousFloorButton.gameObject.SetActive(fullMapCaveMode);
            }
            if (fullMapNextFloorButton &&
                fullMapNextFloorButton.gameObject.activeSelf != fullMapCaveMode)
            {
                fullMapNextFloorButton.gameObject.SetActive(fullMapCaveMode);
            }
            // Floor buttons are clickable only in cave mode with more than one floor.
            bool hasMultipleFloors = floorCount > 1;
            if (fullMapPreviousFloorButton)
            {
                fullMapPreviousFloorButton.interactable = fullMapCaveMode && hasMultipleFloors;
            }
            if (fullMapNextFloorButton)
            {
                fullMapNextFloorButton.interactable = fullMapCaveMode && hasMultipleFloors;
            }
            // Release every scaled and translated map graphic immediately; otherwise the stale
            // world condition remains visible through the overlay.
            if (!fullMapCaveMode)
            {
                fullMapDragging = false;
                RestoreLargeMapImage();
                if (fullMapOverlayRoot.activeSelf)
                {
                    fullMapOverlayRoot.SetActive(false);
                }
                if (fullMapBackdrop)
                {
                    fullMapBackdrop.enabled = false;
                }
                if (fullMapPanRect)
                {
                    fullMapPanRect.gameObject.SetActive(false);
                }
                fullMapPlan.SetVisible(false);
                SetPinMarkerVisibility(fullMapPinMarkers, false);
                if (fullMapArrow)
                {
                    fullMapArrow.SetVisible(false);
                }
                for (int i = 0; i < fullMapPlayerArrows.Count; i++)
                {
                    fullMapPlayerArrows[i].SetVisible(false);
                }
                return;
            }
            if (!fullMapOverlayRoot.activeSelf)
            {
                fullMapOverlayRoot.SetActive(true);
            }
            // The large image's original enabled state is captured once per image instance. Any
            // earlier image is restored first, so RestoreLargeMapImage can always put the native
            // map back.
            if (!hiddenLargeMapImageStateCaptured ||
                hiddenLargeMapImage != minimapLargeImage)
            {
                RestoreLargeMapImage();
                hiddenLargeMapImage = minimapLargeImage;
                hiddenLargeMapImageOriginalEnabled = minimapLargeImage.enabled;
                hiddenLargeMapImageStateCaptured = true;
            }
            // The native image is disabled every frame in cave mode, not just once.
            minimapLargeImage.enabled = false;
            SuppressWorldMapGraphics();
            if (fullMapBackdrop)
            {
                fullMapBackdrop.enabled = true;
            }
            if (fullMapPanRect)
            {
                fullMapPanRect.gameObject.SetActive(true);
                // Scroll zoom is applied before the scale is written, and panning runs afterwards
                // with the new scale.
                ApplyCaveMapScroll();
                Vector3 targetScale = new Vector3(fullMapZoomScale, fullMapZoomScale, 1f);
                if ((fullMapPanRect.localScale - targetScale).sqrMagnitude > 0.000001f)
                {
                    fullMapPanRect.localScale = targetScale;
                }
                UpdateFullMapPan();
            }
            // The plan is rebuilt on a new revision, a different floor or a panel size change of
            // more than half a pixel.
            if (fullMapLayoutRevision != map.Revision ||
                fullMapLayoutFloor != activeFloorBand ||
                Mathf.Abs(fullMapLayoutWidth - rect.width) > 0.5f ||
                Mathf.Abs(fullMapLayoutHeight - rect.height) > 0.5f)
            {
                RebuildFullMapPlan(map, rect, activeFloorBand);
            }
            if (fullMapFocusPlayer && fullMapPanRect)
            {
                // A one-shot focus puts the player's plan point, magnified by the zoom, at the
                // panel centre.
                fullMapPanRect.anchoredPosition = rect.center - FullMapPlayerPoint(player) * fullMapZoomScale;
                fullMapFocusPlayer = false;
            }
            fullMapPlan.SetVisible(true);
            UpdateFullMapPlayerMarkers(player, rect.center);
            UpdateCavePinMarkers(map, player.position, rect.center, fullMapScale, true);
            // The portal reference point is the world position at the projection centre, matching
            // the fullMapScale placement used for pins.
            UpdatePortalMarkers(map, activeDungeonLocation.transform.position +
                new Vector3(fullMapCenterX, 0f, fullMapCenterZ),
                rect.center, fullMapScale, true);
        }

        /// <summary>
        /// Handles full-map input. A middle click on the cave pings a grave, and a right click
        /// edits one. A left press starts tracking; moving more than 5 px (25 = 5²) makes it a drag
        /// that pans. A release under 0.45 s without such movement, on the cave, selects through
        /// EditCaveGrave.
        /// </summary>
        private void UpdateFullMapPan()
        {
            if (!fullMapOverlayRoot || !fullMapPanRect || !fullMapCaveMode ||
                !fullMapOverlayRoot.activeInHierarchy)
            {
                fullMapDragging = false;
                return;
            }
            Vector2 pointer = GetMapPointer();
            Vector3 cavePoint;
            bool onCaveMap = TryGetCaveMapPoint(pointer, out cavePoint);
            if (Input.GetMouseButtonDown(2) && onCaveMap)
            {
                TryPingCaveGrave();
            }
            if (Input.GetMouseButtonDown(1) && onCaveMap)
            {
                EditCaveGrave(cavePoint, true);
            }
            if (Input.GetMouseButtonDown(0))
            {
                // Dragging starts only when the press lands on the cave map, so clicks outside it
                // never pan or select.
                fullMapDragging = onCaveMap;
                mapLeftDownPointer = pointer;
                fullMapLastMousePosition = pointer;
                mapLeftDownAt = Time.unscaledTime;
                mapPointerMoved = false;
            }
            if (fullMapDragging)
            {
                if ((pointer - mapLeftDownPointer).sqrMagnitude > 25f)
                {
                    mapPointerMoved = true;
                }
            }
            if (Input.GetMouseButtonUp(0))
            {
                // Only a small, quick release on an accepted cave point is a selection.
                // A scroll, an outside click, and a slow hold never mutate pin state.
                if (fullMapDragging && !mapPointerMoved && onCaveMap &&
                    Time.unscaledTime - mapLeftDownAt < 0.45f)
                {
                    EditCaveGrave(cavePoint, false);
                }
                fullMapDragging = false;
            }
            // Panning starts only after the movement threshold is passed and continues while the
            // left button is held.
            if (!fullMapDragging || !mapPointerMoved || !Input.GetMouseButton(0))
            {
                return;
            }
            Vector2 delta = pointer - fullMapLastMousePosition;
            fullMapLastMousePosition = pointer;
            Canvas canvas = fullMapOverlayRoot.GetComponentInParent<Canvas>();
            // Screen-pixel deltas are divided by the canvas scale factor, never less than
            // DefaultSmallMapZoom, to convert them into anchored-position units.
            float scale = canvas ? Mathf.Max(DefaultSmallMapZoom, canvas.scaleFactor) : 1f;
            fullMapPanRect.anchoredPosition += delta / scale;
        }
        /// <summary>
        /// Lays out the full-map plan for one floor. GetFullMapProjection gives a centre in
        /// dungeon-relative metres and a pixel scale, and these are stored for pins and portals.
        /// The last layout keys are also stored, so UpdateFullMapPresentation can tell when this
        /// must run again.
        /// </summary>
        private void RebuildFullMapPlan(CaveMapData map, Rect panelRect, int floorBand)
        {
            fullMapRooms.Clear();
            fullMapDoors.Clear();
            float centerX;
            float centerZ;
            float scale;
            GetFullMapProjection(
                map, panelRect, floorBand, out centerX, out centerZ, out scale);
            fullMapCenterX = centerX;
            fullMapCenterZ = centerZ;
            fullMapScale = scale;
            Vector2 center = panelRect.center;
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                CaveRoomShape room = map.Rooms[i];
                if (!RoomVisibleOnFloor(map, room, floorBand))
                {
                    continue;
                }
                CaveRoomFloorPlan plan = GetExploredFloorPlan(map, room, floorBand);
                if (plan == null)
                {
                    continue;
                }
                Vector2 roomCenter = center + new Vector2(
                    room.Center.x - (activeDungeonLocation ? activeDungeonLocation.transform.position.x : 0f) - centerX,
                    room.Center.z - (activeDungeonLocation ? activeDungeonLocation.transform.position.z : 0f) - centerZ) * scale;
                Vector3 worldX = room.Rotation * Vector3.right;
                Vector3 worldZ = room.Rotation * Vector3.forward;
                fullMapRooms.Add(new CaveRoomDraw
                {
                    Center = roomCenter,
                    AxisX = new Vector2(worldX.x, worldX.z) * room.Size.x * 0.5f * scale,
                    AxisY = new Vector2(worldZ.x, worldZ.z) * room.Size.z * 0.5f * scale,
                    FloorPlan = plan
                });
            }
            Vector3 origin = activeDungeonLocation ? activeDungeonLocation.transform.position : Vector3.zero;
            // Shifting the panel centre by −projectionCentre × scale makes BuildVisibleDoorDraws
            // compute the same centre + (position − origin − projectionCentre) × scale used for
            // rooms.
            BuildVisibleDoorDraws(
                map, origin, scale,
                center - new Vector2(centerX, centerZ) * scale,
                floorBand, fullMapDoors);
            // All positions are already absolute panel points, hence the zero centre and radius.
            fullMapPlan.SetCaveMap(fullMapRooms, fullMapDoors, Vector2.zero, 0f, false);
            fullMapLayoutRevision = map.Revision;
            fullMapLayoutFloor = floorBand;
            fullMapLayoutWidth = panelRect.width;
            fullMapLayoutHeight = panelRect.height;
        }
    }
}
