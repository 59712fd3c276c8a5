using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CaveMapFeature
    {
        /// <summary>
        /// A point counts as inside a room up to this far above or below its box.
        /// </summary>
        private const float RoomHeightTolerance = 1f;
        /// <summary>
        /// Two connections of different rooms closer than this form one doorway.
        /// </summary>
        private const float ConnectionMatchDistance = 1f;
        private const float DoorPassageHalfLength = 0.75f;
        private const float DoorOpeningProbe = 2.5f;
        private const float SurveyViewRadius = 14f;
        private const float SurveyEyeHeight = 1.5f;
        private const float SurveyHeadroom = 1.2f;
        private const int SurveyCellsPerTick = 32;
        private const int RestoredPlansPerTick = 6;
        private const float SurveyPublishDelay = 0.5f;
        private const float FloorLayoutRefreshDelay = 1f;
        private const float MinimumCaveMapZoom = 0.5f;
        private const float MaximumCaveMapZoom = 8f;
        private const int IgnoreRaycastMask = ~(1 << 2);

        private readonly List<Graphic> worldGraphicScratch = new List<Graphic>(32);
        private readonly List<CaveConnectionPoint> connectionPoints = new List<CaveConnectionPoint>(64);
        private readonly HashSet<Component> discoveredPortals = new HashSet<Component>();
        private readonly RaycastHit[] surveyHits = new RaycastHit[16];
        private readonly RaycastHit[] headroomHits = new RaycastHit[4];
        private CaveRoomShape surveyRoom;

        /// <summary>
        /// The room whose box holds the position, allowing RoomHeightTolerance above and below. Where
        /// boxes overlap, the room the point lies deepest in wins.
        /// </summary>
        private static CaveRoomShape FindRoomAt(CaveMapData map, Vector3 position)
        {
            if (map == null) return null;
            CaveRoomShape best = null;
            float bestDepth = float.PositiveInfinity;
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                CaveRoomShape room = map.Rooms[i];
                float depth = RoomBoxDepth(room.Center, room.Rotation, room.Size, position);
                if (depth < bestDepth)
                {
                    bestDepth = depth;
                    best = room;
                }
            }
            return best;
        }

        /// <summary>
        /// How deep a point lies in a room box centred on its transform: 0 at the centre, 1 on a
        /// side, positive infinity outside. Height is measured against the half height plus
        /// RoomHeightTolerance.
        /// </summary>
        internal static float RoomBoxDepth(Vector3 center, Quaternion rotation, Vector3 size, Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - center);
            float depth = Mathf.Max(
                Mathf.Max(Mathf.Abs(local.x) / Mathf.Max(0.001f, size.x * 0.5f), Mathf.Abs(local.z) / Mathf.Max(0.001f, size.z * 0.5f)),
                Mathf.Abs(local.y) / (Mathf.Max(0f, size.y * 0.5f) + RoomHeightTolerance));
            return depth <= 1f ? depth : float.PositiveInfinity;
        }

        /// <summary>
        /// Keys caveMaps and the save file, so it must come out the same every time the game runs:
        /// the location's name without "(Clone)", its position to a tenth and its yaw to 5 degrees.
        /// </summary>
        private static string BuildCaveKey(Component location)
        {
            if (!location) return string.Empty;
            Transform transform = location.transform;
            return BuildCaveKey(location.gameObject.name, transform.position, transform.rotation);
        }

        internal static string BuildCaveKey(string locationName, Vector3 position, Quaternion rotation)
        {
            return BuildRoomId(NativeConstructionManifest.NormalizeName(locationName), position, Vector3.zero, rotation);
        }

        /// <summary>
        /// Reflection is looked up once. The minimap, its images and large root are read again on
        /// every call, because a scene change replaces them; a new minimap or a lost overlay makes
        /// the overlays rebuild from scratch. True when the minimap and its small image are usable.
        /// </summary>
        private bool TryResolveMinimap()
        {
            if (!minimapReflectionResolved)
            {
                if (minimapLookupFailed) return false;
                ResolveMinimapReflection();
                if (!minimapReflectionResolved) return false;
            }
            object instance = null;
            try
            {
                instance = minimapInstanceProperty.GetValue(null, null);
            }
            catch
            {
            }
            if (instance is UnityEngine.Object unityInstance && !unityInstance) instance = null;
            if (!ReferenceEquals(instance, minimapInstance) || OverlayLost())
            {
                DestroyOverlay();
                minimapInstance = instance;
            }
            if (instance == null) return false;
            minimapSmallImage = minimapSmallImageField?.GetValue(instance) as RawImage;
            minimapLargeImage = minimapLargeImageField?.GetValue(instance) as RawImage;
            minimapLargeRoot = minimapLargeRootField?.GetValue(instance) as GameObject;
            if (!minimapSmallImage) return false;
            if (!overlayRoot) CreateOverlay();
            if (!fullMapOverlayRoot) CreateFullMapOverlay();
            if (!fullMapControlsHost) CreateFullMapControls();
            return overlayRoot;
        }

        /// <summary>
        /// True when an overlay root was created and has since been destroyed, for example with
        /// the scene that held the map.
        /// </summary>
        private bool OverlayLost()
        {
            return (!ReferenceEquals(overlayRoot, null) && !overlayRoot) ||
                (!ReferenceEquals(fullMapOverlayRoot, null) && !fullMapOverlayRoot) ||
                (!ReferenceEquals(fullMapControlsHost, null) && !fullMapControlsHost);
        }

        private void ResolveMinimapReflection()
        {
            try
            {
                minimapType = FindLoadedTypeQuietly("Minimap");
                minimapInstanceProperty = minimapType?.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (minimapInstanceProperty == null)
                {
                    minimapLookupFailed = true;
                    return;
                }
                minimapSmallImageField = AccessTools.Field(minimapType, "m_mapImageSmall");
                minimapLargeImageField = AccessTools.Field(minimapType, "m_mapImageLarge");
                minimapLargeRootField = AccessTools.Field(minimapType, "m_largeRoot");
                minimapSmallPinRootField = AccessTools.Field(minimapType, "m_pinRootSmall");
                minimapSmallPinNameRootField = AccessTools.Field(minimapType, "m_pinNameRootSmall");
                minimapPinsField = AccessTools.Field(minimapType, "m_pins");
                minimapPingPinsField = AccessTools.Field(minimapType, "m_pingPins");
                minimapPlayerPinsField = AccessTools.Field(minimapType, "m_playerPins");
                minimapDeathPinField = AccessTools.Field(minimapType, "m_deathPin");
                minimapPingIconField = AccessTools.Field(minimapType, "m_pingIcon");
                minimapSelectedIconsField = AccessTools.Field(minimapType, "m_selectedIcons");
                minimapSmallZoomField = AccessTools.Field(minimapType, "m_smallZoom");
                Type pinType = FindLoadedTypeQuietly("Minimap+PinData");
                pinPositionField = AccessTools.Field(pinType, "m_pos");
                pinIconField = AccessTools.Field(pinType, "m_icon");
                pinTypeField = AccessTools.Field(pinType, "m_type");
                pinDoubleSizeField = AccessTools.Field(pinType, "m_doubleSize");
                Type chatType = FindLoadedTypeQuietly("Chat");
                chatInstanceProperty = chatType?.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                chatSendPingMethod = AccessTools.Method(chatType, "SendPing", new[] { typeof(Vector3) });
                // Needs minimapType and pinPositionField from above.
                ResolveCavePinApi();
                Type inputType = FindLoadedTypeQuietly("ZInput");
                MethodInfo scroll = inputType?.GetMethod("GetMouseScrollWheel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (scroll != null && scroll.ReturnType == typeof(float))
                    readGameScroll = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), scroll);
                MethodInfo pointer = inputType?.GetProperty("mousePosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetGetMethod(true);
                if (pointer != null && pointer.ReturnType == typeof(Vector3))
                    readGamePointer = (Func<Vector3>)Delegate.CreateDelegate(typeof(Func<Vector3>), pointer);
                mapInputOwner = this;
                InstallMapInputHooks();
                minimapReflectionResolved = true;
            }
            catch (Exception ex)
            {
                minimapLookupFailed = true;
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// The hooks live for the whole process under their own Harmony id and reach the current
        /// feature through mapInputOwner, so a reloaded plug-in does not patch twice. A failed patch
        /// is reported and leaves the map working without it.
        /// </summary>
        private void InstallMapInputHooks()
        {
            if (mapInputHooksInstalled) return;
            mapInputHooksInstalled = true;
            try
            {
                var harmony = new Harmony("com.welvato.valheim.cameracull.CaveMapInput");
                InstallCavePinHooks(harmony);
                MethodInfo showPoint = AccessTools.Method(minimapType, "ShowPointOnMap", new[] { typeof(Vector3) });
                if (showPoint != null)
                    harmony.Patch(showPoint, prefix: new HarmonyMethod(typeof(CaveMapFeature), nameof(NativeWorldPointPrefix)));
            }
            catch (Exception ex)
            {
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Hides the graphics under the native large map image while the cave plan covers it, the
        /// same way as the satellite layers on the small map: children are rescanned every 0.5 s,
        /// only enabled graphics are recorded, and recorded ones are switched off on every call.
        /// The image itself and this feature's own objects are left alone.
        /// </summary>
        private void SuppressWorldMapGraphics()
        {
            if (!minimapLargeImage) return;
            if (!worldGraphicsSuppressed || Time.unscaledTime >= nextWorldGraphicScanAt)
            {
                worldGraphicsSuppressed = true;
                nextWorldGraphicScanAt = Time.unscaledTime + 0.5f;
                worldGraphicScratch.Clear();
                minimapLargeImage.GetComponentsInChildren(true, worldGraphicScratch);
                foreach (Graphic graphic in worldGraphicScratch)
                {
                    if (graphic &&
                        graphic != minimapLargeImage &&
                        !IsOwnMapObject(graphic.transform) &&
                        !hiddenWorldGraphics.ContainsKey(graphic) &&
                        graphic.enabled)
                    {
                        hiddenWorldGraphics.Add(graphic, true);
                    }
                }
                worldGraphicScratch.Clear();
            }
            foreach (KeyValuePair<Graphic, bool> pair in hiddenWorldGraphics)
            {
                if (pair.Key && pair.Key.enabled) pair.Key.enabled = false;
            }
            SuppressNativePinLayers();
        }

        private bool IsOwnMapObject(Transform transform)
        {
            for (Transform current = transform; current; current = current.parent)
            {
                GameObject owner = current.gameObject;
                if (owner == fullMapOverlayRoot || owner == fullMapControlsHost || owner == overlayRoot) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs every tick while the map is closed in a cave, so with nothing recorded it only
        /// clears empty collections.
        /// </summary>
        private void RestoreWorldMapGraphics()
        {
            foreach (KeyValuePair<Graphic, bool> pair in hiddenWorldGraphics)
            {
                if (pair.Key) pair.Key.enabled = pair.Value;
            }
            hiddenWorldGraphics.Clear();
            nextWorldGraphicScanAt = 0f;
            worldGraphicsSuppressed = false;
            RestoreNativePinLayers();
        }

        /// <summary>
        /// Every active Teleport under the location (and under its generator, when that sits
        /// elsewhere) that lies in a known room becomes an exit portal of that room. Teleports
        /// outside the rooms, such as the way in on the surface, are left out.
        /// </summary>
        private void DiscoverCavePortals(Component location, CaveMapData map)
        {
            map.Portals.Clear();
            if (teleportType == null || !location) return;
            discoveredPortals.Clear();
            CollectCavePortals(location, map);
            Component generator = activeDungeonContext != null && activeDungeonContext.Location == location ? activeDungeonContext.Generator : null;
            if (generator && !generator.transform.IsChildOf(location.transform)) CollectCavePortals(generator, map);
            discoveredPortals.Clear();
        }

        private void CollectCavePortals(Component root, CaveMapData map)
        {
            foreach (Component teleport in root.GetComponentsInChildren(teleportType, false))
            {
                if (!teleport || !discoveredPortals.Add(teleport)) continue;
                Vector3 position = teleport.transform.position;
                CaveRoomShape room = OwningRoom(map, teleport.transform) ?? FindRoomAt(map, position);
                if (room == null) continue;
                map.Portals.Add(new CavePortalShape { Position = position, RoomId = room.Id });
            }
        }

        /// <summary>
        /// The first transform up the parents that the map knows as a room.
        /// </summary>
        private static CaveRoomShape OwningRoom(CaveMapData map, Transform transform)
        {
            for (Transform current = transform; current; current = current.parent)
            {
                if (map.RoomByTransform.TryGetValue(current, out CaveRoomShape room)) return room;
            }
            return null;
        }

        /// <summary>
        /// Builds the doorways and each room's connection heights from the rooms' RoomConnections.
        /// Connections of two rooms that meet at one spot with the same type form a door. Connection
        /// heights, from every connection, are the floor levels where
        /// a room meets others; their lowest and highest are its landings. Everything is rebuilt,
        /// because this reruns whenever the dungeon's rooms change.
        /// </summary>
        private void AddVerticalConnections(CaveMapData map)
        {
            map.Doors.Clear();
            connectionPoints.Clear();
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                CaveRoomShape room = map.Rooms[i];
                room.ConnectionHeights.Clear();
                room.FloorMin = float.PositiveInfinity;
                room.FloorMax = float.NegativeInfinity;
                if (roomConnectionType == null || !map.RoomTransforms.TryGetValue(room.Id, out Transform transform) || !transform) continue;
                foreach (Component connection in RoomConnections(transform))
                {
                    if (!connection) continue;
                    Transform point = connection.transform;
                    Vector3 position = point.position;
                    // The entrance leads out of the dungeon; a null type keeps it from pairing.
                    bool entrance = connectionEntranceField?.GetValue(connection) is bool flag && flag;
                    connectionPoints.Add(new CaveConnectionPoint
                    {
                        Room = room,
                        Position = position,
                        Axis = point.right,
                        Forward = point.forward,
                        Type = entrance ? null : connectionTypeField?.GetValue(connection) as string ?? string.Empty
                    });
                    room.ConnectionHeights.Add(position.y);
                    room.FloorMin = Mathf.Min(room.FloorMin, position.y);
                    room.FloorMax = Mathf.Max(room.FloorMax, position.y);
                }
            }
            var paired = new bool[connectionPoints.Count];
            for (int i = 0; i < connectionPoints.Count; i++)
            {
                if (paired[i]) continue;
                paired[i] = true;
                CaveConnectionPoint first = connectionPoints[i];
                int match = -1;
                for (int j = i + 1; j < connectionPoints.Count && first.Type != null; j++)
                {
                    CaveConnectionPoint second = connectionPoints[j];
                    if (!paired[j] && ConnectionsMeet(first.Room.Id, first.Position, first.Type, second.Room.Id, second.Position, second.Type))
                    {
                        match = j;
                        break;
                    }
                }
                // A connection with no partner opens onto nothing the map knows, so it is no door.
                if (match < 0) continue;
                paired[match] = true;
                map.Doors.Add(BuildDoor(first, connectionPoints[match]));
            }
            connectionPoints.Clear();
        }

        /// <summary>
        /// Two connections form one doorway when they belong to different rooms, lie within
        /// ConnectionMatchDistance and carry the same type (an empty type matches any). A null
        /// type, the dungeon entrance, never pairs.
        /// </summary>
        internal static bool ConnectionsMeet(string roomA, Vector3 positionA, string typeA, string roomB, Vector3 positionB, string typeB)
        {
            if (typeA == null || typeB == null || string.Equals(roomA, roomB, StringComparison.Ordinal)) return false;
            if (typeA.Length > 0 && typeB.Length > 0 && !string.Equals(typeA, typeB, StringComparison.Ordinal)) return false;
            return (positionA - positionB).sqrMagnitude <= ConnectionMatchDistance * ConnectionMatchDistance;
        }

        private IEnumerable<Component> RoomConnections(Transform roomTransform)
        {
            // m_roomConnections is filled lazily by the game, so an empty cache falls back to the
            // room's children.
            Component roomComponent = roomType != null ? roomTransform.GetComponent(roomType) : null;
            if (roomComponent && roomConnectionsField?.GetValue(roomComponent) is System.Collections.IList cached && cached.Count > 0)
            {
                var result = new List<Component>(cached.Count);
                foreach (object entry in cached)
                    if (entry is Component component) result.Add(component);
                return result;
            }
            return roomTransform.GetComponentsInChildren(roomConnectionType, true);
        }

        private CaveDoorShape BuildDoor(CaveConnectionPoint connection, CaveConnectionPoint other)
        {
            Vector3 position = (connection.Position + other.Position) * 0.5f;
            Vector3 forward = new Vector3(connection.Forward.x, 0f, connection.Forward.z);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            return new CaveDoorShape
            {
                RoomA = connection.Room.Id,
                RoomB = other.Room.Id,
                Position = position,
                Axis = connection.Axis,
                PassageStart = position - forward * DoorPassageHalfLength,
                PassageEnd = position + forward * DoorPassageHalfLength,
                OpeningWidth = MeasureDoorOpening(position, connection.Axis)
            };
        }

        /// <summary>
        /// Probes sideways from a metre above the doorway's floor to the jambs, up to
        /// DoorOpeningProbe each way; at least a metre.
        /// </summary>
        private float MeasureDoorOpening(Vector3 position, Vector3 axis)
        {
            Vector3 side = new Vector3(axis.x, 0f, axis.z);
            if (side.sqrMagnitude < 0.0001f) return 0f;
            side.Normalize();
            Vector3 origin = position + Vector3.up;
            float width = 0f;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float nearest = DoorOpeningProbe;
                int hitCount = Physics.RaycastNonAlloc(origin, side * sign, surveyHits, DoorOpeningProbe, IgnoreRaycastMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; i++)
                    if (surveyHits[i].collider && surveyHits[i].distance < nearest) nearest = surveyHits[i].distance;
                width += nearest;
            }
            return Mathf.Max(1f, width);
        }

        /// <summary>
        /// Zooms the full cave map by the game's wheel, once a frame, while the pointer is on the
        /// map and not on its controls. A wheel step of 0.1 zooms by 1.25, and one frame moves at
        /// most three steps.
        /// </summary>
        private void ApplyCaveMapScroll()
        {
            if (lastMapScrollFrame == Time.frameCount) return;
            lastMapScrollFrame = Time.frameCount;
            float scroll = 0f;
            try
            {
                if (readGameScroll != null) scroll = readGameScroll();
            }
            catch
            {
                scroll = 0f;
            }
            if (Mathf.Abs(scroll) < 0.0001f || !TryGetCaveMapPoint(GetMapPointer(), out _)) return;
            float scale = Mathf.Clamp(
                fullMapZoomScale * Mathf.Pow(1.25f, Mathf.Clamp(scroll * 10f, -3f, 3f)),
                MinimumCaveMapZoom,
                MaximumCaveMapZoom);
            if (Mathf.Abs(scale - fullMapZoomScale) > 0.0001f) ZoomCaveMap(scale);
        }

        /// <summary>
        /// The sonar stage: restores plans from saved data a few rooms a tick, refreshes the floor
        /// layout once measured bases have changed, and surveys the room the player is in. A room's
        /// findings are published every SurveyPublishDelay, and at once when the player leaves it.
        /// </summary>
        private void UpdateRoomFloorPlans(Transform player, CaveMapData map)
        {
            if (map == null || !map.FloorsReady) return;
            float now = Time.unscaledTime;
            RestoreRoomFloorPlans(map);
            if (map.FloorLayoutDirty && map.RoomLayoutBuilt && now >= map.NextFloorLayoutRefresh)
                RefreshFloorLayout(map);
            CaveRoomShape room = null;
            if (!string.IsNullOrEmpty(map.ActiveRoomId)) map.RoomsById.TryGetValue(map.ActiveRoomId, out room);
            if (!ReferenceEquals(room, surveyRoom))
            {
                if (surveyRoom != null && surveyRoom.SurveyChangesPending &&
                    map.RoomsById.TryGetValue(surveyRoom.Id, out CaveRoomShape left) && ReferenceEquals(left, surveyRoom))
                {
                    PublishSurvey(map, surveyRoom, now);
                }
                surveyRoom = room;
            }
            if (room == null || !player) return;
            if (room.Survey == null) room.Survey = new CaveVisibilitySurvey(room.Size);
            SurveyRoom(player, map, room, room.Survey);
            if (room.SurveyChangesPending && now >= room.NextSurveyPublishAt) PublishSurvey(map, room, now);
        }

        private void RestoreRoomFloorPlans(CaveMapData map)
        {
            int restored = 0;
            while (map.RestoreSurveyCursor < map.Rooms.Count && restored < RestoredPlansPerTick)
            {
                CaveRoomShape room = map.Rooms[map.RestoreSurveyCursor++];
                if (room.FloorPlan != null) continue;
                if (map.SurveyHeightsByRoom.TryGetValue(room.Id, out float[] heights))
                    room.FloorPlan = CaveFloorGrid.FromHeights(room.Size, heights);
                else if (HasExploredCells(map, room.Id))
                    room.FloorPlan = CaveFloorGrid.ExploredMask(room.Size);
                else
                    continue;
                room.ExploredCellRevision++;
                restored++;
            }
            if (restored > 0) map.Revision++;
        }

        private void SurveyRoom(Transform player, CaveMapData map, CaveRoomShape room, CaveVisibilitySurvey survey)
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            double budget = System.Diagnostics.Stopwatch.Frequency * 0.00025d;
            // The cell under the player is measured first, so the ground height is known at once.
            int playerCell = CaveFloorGrid.CellAt(room.Size, Quaternion.Inverse(room.Rotation) * (player.position - room.Center));
            if (playerCell >= 0 && float.IsNaN(survey.Heights[playerCell])) MeasureSurveyCell(player, map, room, survey, playerCell);
            survey.GroundHeight = playerCell >= 0 && IsFloorHeight(survey.Heights[playerCell])
                ? room.Center.y + survey.Heights[playerCell]
                : float.NaN;
            map.ExploredCellsByRoom.TryGetValue(room.Id, out HashSet<int> explored);
            Vector3 eye = player.position + Vector3.up * SurveyEyeHeight;
            int count = survey.Heights.Length;
            for (int step = 0; step < Math.Min(count, SurveyCellsPerTick); step++)
            {
                if (step > 0 && System.Diagnostics.Stopwatch.GetTimestamp() - started >= budget) break;
                int cell = survey.Cursor;
                survey.Cursor = (cell + 1) % count;
                if (float.IsNaN(survey.Heights[cell]))
                {
                    MeasureSurveyCell(player, map, room, survey, cell);
                    // A cell with no floor matters only as a wall beside explored floor.
                    if (float.IsPositiveInfinity(survey.Heights[cell]) && ((explored != null && explored.Count > 0) || survey.Pending.Count > 0))
                        MarkSurveyChanged(room);
                }
                float height = survey.Heights[cell];
                if (!IsFloorHeight(height) || survey.Pending.Contains(cell) || (explored != null && explored.Contains(cell))) continue;
                Vector3 floor = room.Center + room.Rotation * (CaveFloorGrid.CellCenter(room.Size, cell) + Vector3.up * height);
                if (!SurveyCellVisible(player, eye, floor)) continue;
                survey.Pending.Add(cell);
                MarkSurveyChanged(room);
            }
        }

        private static bool IsFloorHeight(float height)
        {
            return !float.IsNaN(height) && !float.IsInfinity(height);
        }

        private static void MarkSurveyChanged(CaveRoomShape room)
        {
            if (room.SurveyChangesPending) return;
            room.SurveyChangesPending = true;
            room.NextSurveyPublishAt = Time.unscaledTime + SurveyPublishDelay;
        }

        /// <summary>
        /// Casts down through the cell from the top of the room box to a little below its bottom.
        /// The floor is the highest walkable hit (normal y at least 0.55), on this room's own
        /// geometry or geometry of no room, with SurveyHeadroom free above it, so the top of a wall
        /// under the ceiling does not count. Moving bodies and the player are ignored. With no such
        /// hit the cell holds no floor.
        /// </summary>
        private void MeasureSurveyCell(Transform player, CaveMapData map, CaveRoomShape room, CaveVisibilitySurvey survey, int cell)
        {
            Vector3 local = CaveFloorGrid.CellCenter(room.Size, cell);
            Vector3 origin = room.Center + room.Rotation * new Vector3(local.x, room.Size.y * 0.5f, local.z);
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, surveyHits, room.Size.y + RoomHeightTolerance, IgnoreRaycastMask, QueryTriggerInteraction.Ignore);
            float below = float.PositiveInfinity;
            survey.Heights[cell] = float.PositiveInfinity;
            while (true)
            {
                int pick = -1;
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = surveyHits[i];
                    if (hit.point.y >= below || (pick >= 0 && hit.point.y <= surveyHits[pick].point.y)) continue;
                    if (!hit.collider || hit.normal.y < 0.55f || IsMovingOrPlayer(hit.collider, player)) continue;
                    CaveRoomShape owner = OwningRoom(map, hit.collider.transform);
                    if (owner == null || owner == room) pick = i;
                }
                if (pick < 0) return;
                Vector3 point = surveyHits[pick].point;
                if (HasHeadroom(player, point))
                {
                    survey.Heights[cell] = point.y - room.Center.y;
                    return;
                }
                below = point.y;
            }
        }

        private bool HasHeadroom(Transform player, Vector3 point)
        {
            int hitCount = Physics.RaycastNonAlloc(point + Vector3.up * 0.05f, Vector3.up, headroomHits, SurveyHeadroom, IgnoreRaycastMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                if (headroomHits[i].collider && !IsMovingOrPlayer(headroomHits[i].collider, player)) return false;
            }
            return true;
        }

        private static bool IsMovingOrPlayer(Collider collider, Transform player)
        {
            return collider.attachedRigidbody || collider.transform.IsChildOf(player);
        }

        /// <summary>
        /// A floor point is seen when it lies within SurveyViewRadius across and nothing but the
        /// player or a moving body stands between the eye and a point 0.4 m above it.
        /// </summary>
        private bool SurveyCellVisible(Transform player, Vector3 eye, Vector3 floor)
        {
            Vector3 target = floor + Vector3.up * 0.4f;
            Vector3 delta = target - eye;
            if (delta.x * delta.x + delta.z * delta.z > SurveyViewRadius * SurveyViewRadius) return false;
            float distance = delta.magnitude;
            if (distance < 0.2f) return true;
            int hitCount = Physics.RaycastNonAlloc(eye, delta / distance, surveyHits, distance - 0.1f, IgnoreRaycastMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                if (surveyHits[i].collider && !IsMovingOrPlayer(surveyHits[i].collider, player)) return false;
            }
            return true;
        }

        /// <summary>
        /// Moves a room's survey into the map: seen cells join the explored set, heights are saved
        /// (NaN where unexplored), the floor plan is rebuilt, and the map redraws and is saved later.
        /// A room whose floor height was not yet measured asks for a floor layout refresh.
        /// </summary>
        private void PublishSurvey(CaveMapData map, CaveRoomShape room, float now)
        {
            room.SurveyChangesPending = false;
            CaveVisibilitySurvey survey = room.Survey;
            if (survey == null) return;
            if (!map.ExploredCellsByRoom.TryGetValue(room.Id, out HashSet<int> explored))
                map.ExploredCellsByRoom.Add(room.Id, explored = new HashSet<int>());
            explored.UnionWith(survey.Pending);
            survey.Pending.Clear();
            map.SurveyHeightsByRoom.TryGetValue(room.Id, out float[] saved);
            float[] heights = CaveFloorGrid.MergeSurvey(saved, survey.Heights, explored);
            map.SurveyHeightsByRoom[room.Id] = heights;
            room.FloorPlan = CaveFloorGrid.FromHeights(room.Size, heights);
            room.ExploredCellRevision++;
            map.Revision++;
            mapsDirty = true;
            if (!room.HasConnectionFloor && !room.MeasuredBaseReady && !map.FloorLayoutDirty && explored.Count > 0)
            {
                map.FloorLayoutDirty = true;
                map.NextFloorLayoutRefresh = now + FloorLayoutRefreshDelay;
            }
        }
    }
}
