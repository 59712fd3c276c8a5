/*
 * Keeps per-cave map state and turns measured room heights into floor bands, plus two mesh-built
 * UI graphics for the map. Each cave's rooms, doors and portals live in a CaveMapData keyed by
 * string. AssignFloorBands feeds one height sample per room to CaveMapFloorPolicy.Build, writes
 * back the bands, re-derives door, portal and entrance floors, then bumps the revisions.
 * RefreshFloorLayout wraps that pass, resets the caches and label sentinels that depend on floors,
 * and recomputes the player's floor. GetExploredFloorPlan caches a trimmed explored plan per room
 * and band, and rebuilds it only when explored cells or the floor layout revision change.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CaveMapFeature : IDisposable
    {
        /// <summary>
        /// Cave data keyed with ordinal string comparison, so keys differing only in case or
        /// culture are distinct caves; caveOrder's constructor argument is only an initial
        /// capacity.
        /// </summary>
        private readonly Dictionary<string, CaveMapData> caveMaps = new Dictionary<string, CaveMapData>(StringComparer.Ordinal);
        private readonly List<string> caveOrder = new List<string>(MaximumCavesPerWorld);
        /// <summary>
        /// Visible and full-map draw lists are kept as fields and reused, so filling them again
        /// does not allocate new lists.
        /// </summary>
        private readonly List<CaveRoomDraw> visibleRooms = new List<CaveRoomDraw>(64);
        private readonly List<CaveDoorDraw> visibleDoors = new List<CaveDoorDraw>(96);
        private readonly List<CaveRoomDraw> fullMapRooms = new List<CaveRoomDraw>(64);
        private readonly List<CaveDoorDraw> fullMapDoors = new List<CaveDoorDraw>(96);
        private readonly List<CaveMapPlayerArrow> miniMapPlayerArrows = new List<CaveMapPlayerArrow>(8);
        private readonly List<CaveMapPlayerArrow> fullMapPlayerArrows = new List<CaveMapPlayerArrow>(8);
        private readonly List<CaveMapPinMarker> miniMapPinMarkers = new List<CaveMapPinMarker>(16);
        private readonly List<CaveMapPinMarker> fullMapPinMarkers = new List<CaveMapPinMarker>(16);
        private readonly List<CavePinRenderData> cavePinData = new List<CavePinRenderData>(32);
        private readonly HashSet<object> cavePinDeduplication = new HashSet<object>();
        private readonly List<Transform> cavePlayerTransforms = new List<Transform>(8);
        /// <summary>
        /// Preallocated two-element argument array (a position and a flag) reused across calls
        /// instead of allocating one each time.
        /// </summary>
        private readonly object[] dungeonLocationArguments = new object[] { Vector3.zero, true };
        private readonly List<CaveMapPortalMarker> miniMapPortalMarkers = new List<CaveMapPortalMarker>(2);
        private readonly List<CaveMapPortalMarker> fullMapPortalMarkers = new List<CaveMapPortalMarker>(2);
        /// <summary>
        /// -1 means no frame has been recorded yet, so the first frame comparison always differs.
        /// </summary>
        private int lastSmallZoomReadFrame = -1;
        private float smallMapZoomScale = 1f;
        private float caveMinimapZoomOutMultiplier = 1f;
        private float currentSmallMapZoom = DefaultSmallMapZoom;
        /// <summary>
        /// Full-map layout cache keys start at impossible values so the first layout always
        /// recomputes; RefreshFloorLayout resets fullMapLayoutRevision to -1 to force the same
        /// after floors change.
        /// </summary>
        private int fullMapLayoutRevision = -1;
        private int fullMapLayoutFloor = int.MinValue;
        private float fullMapLayoutWidth = -1f;
        private float fullMapLayoutHeight = -1f;
        private float fullMapScale = 1f;
        private float fullMapZoomScale = 1f;
        private int lastCavePingFrame = -1;
        private int lastMapScrollFrame = -1;
        private readonly Dictionary<Graphic, bool> hiddenWorldGraphics = new Dictionary<Graphic, bool>();
        private readonly Dictionary<Graphic, bool> hiddenSatelliteSmallMapGraphics = new Dictionary<Graphic, bool>();
        private readonly List<Graphic> satelliteSmallMapGraphicScratch = new List<Graphic>(32);
        /// <summary>
        /// int.MinValue marks a floor label as never drawn; RefreshFloorLayout resets the mini and
        /// full label bands to it so labels are rebuilt against the new floors.
        /// </summary>
        private int miniFloorLabelBand = int.MinValue;
        private int miniFloorLabelPlayerBand = int.MinValue;
        private int fullFloorLabelBand = int.MinValue;
        private int fullFloorLabelPlayerBand = int.MinValue;
        private int lastFullMapMode = -1;
        private int lastRenderedRevision = -1;
        private readonly List<NativeRemoteMarker> nativeRemoteMarkers = new List<NativeRemoteMarker>(8);
        private readonly Dictionary<CanvasGroup, float> hiddenNativePinLayers = new Dictionary<CanvasGroup, float>();
        private readonly Dictionary<Component, DungeonContext> dungeonContexts = new Dictionary<Component, DungeonContext>();
        private readonly List<Component> loadedDungeonGenerators = new List<Component>(16);
        /// <summary>
        /// Fixed buffer of 16 hits, so any query filling it can report at most 16 supporting
        /// surfaces.
        /// </summary>
        private readonly RaycastHit[] supportingFloorHits = new RaycastHit[16];
        /// <summary>
        /// Tick totals and peaks have five slots each, matched by index to the five names in
        /// caveWorkLabels.
        /// </summary>
        private readonly long[] caveWorkTicks = new long[5];
        private readonly long[] caveWorkPeaks = new long[5];
        private readonly Dictionary<string, string> localizedMapNames = new Dictionary<string, string>();
        private static readonly string[] caveWorkLabels = new[] { "world", "detection", "layout", "sonar", "display" };

        /// <summary>
        /// Everything known about one cave. FloorHeights and FloorRoomCounts are parallel lists
        /// indexed by floor band, and Revision increases on every floor reassignment.
        /// </summary>
        private sealed class CaveMapData
        {
            /// <summary>
            /// Room id to the set of explored cell indices; GetExploredFloorPlan returns null for
            /// rooms with no entry or an empty set.
            /// </summary>
            internal readonly Dictionary<string, HashSet<int>> ExploredCellsByRoom = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            /// <summary>
            /// Survey heights are relative to the room's Center.y; AssignFloorBands adds Center.y
            /// back and ignores NaN and infinite entries.
            /// </summary>
            internal readonly Dictionary<string, float[]> SurveyHeightsByRoom = new Dictionary<string, float[]>(StringComparer.Ordinal);
            internal readonly HashSet<string> RemovedPinKeys = new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<string> ArchivedCustomPins = new List<string>();
            internal readonly HashSet<string> ExploredDoorKeys = new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<CaveRoomShape> Rooms = new List<CaveRoomShape>(64);
            internal readonly List<CaveDoorShape> Doors = new List<CaveDoorShape>(96);
            internal readonly List<CavePortalShape> Portals = new List<CavePortalShape>(2);
            internal readonly List<float> FloorHeights = new List<float>(8);
            internal readonly List<int> FloorRoomCounts = new List<int>(8);
            internal readonly Dictionary<string, Transform> RoomTransforms = new Dictionary<string, Transform>(StringComparer.Ordinal);
            internal readonly Dictionary<Transform, CaveRoomShape> RoomByTransform = new Dictionary<Transform, CaveRoomShape>();
            internal readonly Dictionary<string, CaveRoomShape> RoomsById = new Dictionary<string, CaveRoomShape>(StringComparer.Ordinal);
            internal readonly HashSet<string> LayoutSeenIds = new HashSet<string>(StringComparer.Ordinal);
            internal int LayoutContextRevision = -1;
            /// <summary>
            /// Default separation of 4 units; AssignFloorBands replaces it with the value the floor
            /// policy computes.
            /// </summary>
            internal float MinimumFloorSeparation = 4f;
            internal string ActiveRoomId;
            internal int LayoutRoomCursor;
            internal int LayoutFinalizationStage;
            internal int RestoreSurveyCursor;
            internal bool RoomLayoutBuilt;
            /// <summary>
            /// Entrance band is derived from EntranceWorldHeight, then overridden by an entrance
            /// room and then by that room's first portal.
            /// </summary>
            internal int EntranceFloorBand;
            internal float EntranceWorldHeight;
            /// <summary>
            /// Incremented on each AssignFloorBands call; cached explored plans compare against it
            /// to detect stale floor slices.
            /// </summary>
            internal int FloorLayoutRevision;
            internal bool FloorsReady;
            internal bool FloorLayoutDirty;
            internal float NextFloorLayoutRefresh;
            internal int Revision;
        }

        /// <summary>
        /// Geometry and floor data for one room. FloorMin and FloorMax start at opposite
        /// infinities, so a room with no recorded connection range overlaps no floor slice in
        /// RoomVisibleOnFloor.
        /// </summary>
        private sealed class CaveRoomShape
        {
            internal string Id;
            internal string Name;
            internal Vector3 Center;
            internal Quaternion Rotation;
            internal Vector3 Size;
            internal int FloorBand;
            internal bool IsVerticalConnector;
            internal bool HasVerticalName;
            internal bool HasConnectionFloor;
            internal bool MeasuredBaseReady;
            internal float BaseFloorHeight;
            internal float FloorMin = float.PositiveInfinity;
            internal float FloorMax = float.NegativeInfinity;
            /// <summary>
            /// Sorted in place by AssignFloorBands, which uses the median entry as the room's base
            /// floor.
            /// </summary>
            internal readonly List<float> ConnectionHeights = new List<float>(8);
            internal bool IsEntrance;
            internal CaveRoomFloorPlan FloorPlan;
            internal CaveVisibilitySurvey Survey;
            internal bool SurveyChangesPending;
            internal float NextSurveyPublishAt;
            internal int ExploredCellRevision;
            /// <summary>
            /// Explored plans keyed by floor band for vertical connectors and by -1 for every other
            /// room.
            /// </summary>
            internal readonly Dictionary<int, CaveExploredPlan> ExploredPlans = new Dictionary<int, CaveExploredPlan>();
        }

        private sealed class CaveExploredPlan
        {
            internal CaveRoomFloorPlan Plan;
            /// <summary>
            /// -1 never matches a real revision, so a new cache entry is built on first use.
            /// </summary>
            internal int Revision = -1;
            internal int LayoutRevision = -1;
        }

        private sealed class CavePortalShape
        {
            internal Vector3 Position;
            internal string RoomId;
            internal int FloorBand;
        }

        /// <summary>
        /// A doorway between two rooms. RoomA and RoomB are room ids, and FloorBandA and FloorBandB
        /// change only when that id is found in RoomsById.
        /// </summary>
        private sealed class CaveDoorShape
        {
            internal string RoomA;
            internal string RoomB;
            internal Vector3 Position;
            internal Vector3 Axis;
            internal Vector3 PassageStart;
            internal Vector3 PassageEnd;
            internal float OpeningWidth;
            internal int FloorBandA;
            internal int FloorBandB;
        }

        private sealed class NativeRemoteMarker
        {
            internal object Pin;
            internal Image Image;
            internal RectTransform Root;
            internal Sprite Icon;
        }

        private sealed class DungeonContext
        {
            internal Component Location;
            internal Component Generator;
            /// <summary>
            /// Defaults to an empty array rather than null, and ChildCount -1 guarantees the first
            /// child count seen counts as a change.
            /// </summary>
            internal Component[] Rooms = Array.Empty<Component>();
            internal int ChildCount = -1;
            internal int Revision;
            internal int SpawnRevision = -1;
            internal Bounds Bounds;
            internal float RetryAt;
        }

        private struct CaveConnectionPoint
        {
            internal CaveRoomShape Room;
            internal Vector3 Position;
            internal Vector3 Axis;
            internal Vector3 Forward;
            internal string Type;
        }

        /// <summary>
        /// Harmony prefix with a void return, so the original method always runs afterwards. When
        /// the feature's minimap receives a world point outside the dungeon interior during an
        /// active dungeon, it leaves cave mode: it flags a pending native world-map open, restores
        /// the large map image and hides the cave overlay.
        /// </summary>
        private static void NativeWorldPointPrefix(object __instance, Vector3 __0)
        {
            CaveMapFeature feature = mapInputOwner;
            if (feature == null
                || !Plugin.ModEnabled
                || feature.activeDungeonLocation == null
                || __instance != feature.minimapInstance
                || feature.IsNativeDungeonInterior(__0))
            {
                return;
            }

            feature.nativeWorldMapOpenPending = true;
            feature.fullMapCaveMode = false;
            feature.RestoreLargeMapImage();
            if (feature.fullMapOverlayRoot != null)
                feature.fullMapOverlayRoot.SetActive(false);
        }

        /// <summary>
        /// Passing previous as -1 asks for a floor with no prior floor to favour.
        /// </summary>
        private static int FloorForHeight(CaveMapData map, float height, int previous)
        {
            return CaveMapFloorPolicy.FindPlayerFloor(map.FloorHeights, height, previous);
        }

        /// <summary>
        /// Computes each room's base height, builds the floor layout from all rooms, then assigns
        /// bands. With connection heights 9, 2, 5, sorting gives 2, 5, 9 and index 3/2 = 1 picks 5;
        /// with four heights the upper middle is chosen. Without connections, survey heights such
        /// as -1, NaN, 0.5 around a centre of 10 give 10.5. MeasuredBaseReady stops re-measuring
        /// once a survey value has been used.
        /// </summary>
        private static void AssignFloorBands(CaveMapData map)
        {
            CaveRoomFloorSample[] samples = new CaveRoomFloorSample[map.Rooms.Count];
            for (int index = 0; index < map.Rooms.Count; index++)
            {
                CaveRoomShape room = map.Rooms[index];
                room.HasConnectionFloor = room.ConnectionHeights.Count > 0;
                if (room.HasConnectionFloor)
                {
                    room.ConnectionHeights.Sort();
                    room.BaseFloorHeight = room.ConnectionHeights[room.ConnectionHeights.Count / 2];
                }
                else if (!room.MeasuredBaseReady)
                {
                    room.BaseFloorHeight = room.Center.y;
                    if (map.SurveyHeightsByRoom.TryGetValue(room.Id, out float[] heights))
                    {
                        List<float> sorted = new List<float>();
                        for (int h = 0; h < heights.Length; h++)
                            if (!float.IsNaN(heights[h]) && !float.IsInfinity(heights[h])) sorted.Add(heights[h]);
                        if (sorted.Count > 0)
                        {
                            sorted.Sort();
                            room.BaseFloorHeight = room.Center.y + sorted[sorted.Count / 2];
                            room.MeasuredBaseReady = true;
                        }
                    }
                }
                samples[index] = new CaveRoomFloorSample
                {
                    BaseHeight = room.BaseFloorHeight,
                    RoomHeight = room.Size.y,
                    LowerLanding = room.HasConnectionFloor ? room.FloorMin : room.BaseFloorHeight,
                    UpperLanding = room.HasConnectionFloor ? room.FloorMax : room.BaseFloorHeight,
                    NamedConnector = room.HasVerticalName
                };
            }
            CaveFloorLayout layout = CaveMapFloorPolicy.Build(samples);
            map.MinimumFloorSeparation = layout.MinimumSeparation;
            map.FloorHeights.Clear();
            map.FloorHeights.AddRange(layout.Heights);
            map.FloorRoomCounts.Clear();
            // Counts are zeroed per band before tallying; each RoomBands entry must be a valid
            // index into Heights or the increment below throws.
            for (int index = 0; index < layout.Heights.Count; index++) map.FloorRoomCounts.Add(0);
            for (int index = 0; index < map.Rooms.Count; index++)
            {
                CaveRoomShape room = map.Rooms[index];
                room.FloorBand = layout.RoomBands[index];
                room.IsVerticalConnector = layout.Connectors[index];
                map.FloorRoomCounts[room.FloorBand]++;
            }
            // Order matters: the height-based guess is overridden by the first entrance room's
            // band, and RefreshMarkerFloors may override it again from an entrance portal.
            map.EntranceFloorBand = FloorForHeight(map, map.EntranceWorldHeight, -1);
            for (int index = 0; index < map.Rooms.Count; index++) if (map.Rooms[index].IsEntrance) { map.EntranceFloorBand = map.Rooms[index].FloorBand; break; }
            RefreshMarkerFloors(map);
            // Bumping FloorLayoutRevision and Revision invalidates explored-plan caches and
            // anything keyed on the map revision.
            map.FloorLayoutRevision++;
            map.FloorsReady = true;
            map.FloorLayoutDirty = false;
            map.Revision++;
        }

        /// <summary>
        /// Recomputes door and portal floors from the current bands. Only the first portal that
        /// lies in an entrance room sets EntranceFloorBand.
        /// </summary>
        private static void RefreshMarkerFloors(CaveMapData map)
        {
            foreach (CaveDoorShape door in map.Doors)
            {
                if (map.RoomsById.TryGetValue(door.RoomA, out CaveRoomShape roomA)) door.FloorBandA = RoomPointFloor(map, roomA, door.Position);
                if (map.RoomsById.TryGetValue(door.RoomB, out CaveRoomShape roomB)) door.FloorBandB = RoomPointFloor(map, roomB, door.Position);
            }
            bool entrancePortalFloorFound = false;
            foreach (CavePortalShape portal in map.Portals)
            {
                if (map.RoomsById.TryGetValue(portal.RoomId, out CaveRoomShape room))
                {
                    portal.FloorBand = RoomPointFloor(map, room, portal.Position);
                    if (!entrancePortalFloorFound && room.IsEntrance)
                    {
                        map.EntranceFloorBand = portal.FloorBand;
                        entrancePortalFloorFound = true;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a point's floor from its height, using the room's band and connector status as
        /// context.
        /// </summary>
        private static int RoomPointFloor(CaveMapData map, CaveRoomShape room, Vector3 position)
        {
            return CaveMapFloorPolicy.PointFloor(map.FloorHeights, position.y, room.FloorBand, room.IsVerticalConnector);
        }

        /// <summary>
        /// Reassigns floors, then clears caches that depend on them: pins refresh immediately,
        /// floor labels redraw, and the last rendered map and full-map layout are forgotten.
        /// </summary>
        private void RefreshFloorLayout(CaveMapData map)
        {
            AssignFloorBands(map);
            nextCavePinRefreshAt = 0f;
            miniFloorLabelBand = fullFloorLabelBand = int.MinValue;
            lastRenderedMap = null;
            fullMapLayoutRevision = -1;
            // With no floors, Math.Max(0, -1) yields 0, so the active band clamps to 0 rather than
            // to a negative range.
            activeFloorBand = Mathf.Clamp(activeFloorBand, 0, Math.Max(0, map.FloorHeights.Count - 1));
            if (!string.IsNullOrEmpty(map.ActiveRoomId) && map.RoomsById.TryGetValue(map.ActiveRoomId, out CaveRoomShape activeRoom))
            {
                // Prefers the survey's measured ground height and falls back to the room's base
                // height when there is no survey or the reading is NaN.
                float feet = activeRoom.Survey != null && !float.IsNaN(activeRoom.Survey.GroundHeight) ? activeRoom.Survey.GroundHeight : activeRoom.BaseFloorHeight;
                playerFloorBand = CaveMapFloorPolicy.PlayerFloor(map.FloorHeights, feet, playerFloorBand ?? activeRoom.FloorBand, activeRoom.FloorBand, activeRoom.IsVerticalConnector);
                // A manual floor choice keeps the viewed floor; otherwise the view follows the
                // player.
                if (!manualFloorSelection) activeFloorBand = playerFloorBand.Value;
            }
        }

        /// <summary>
        /// A room always shows on its own band. A vertical connector also shows on any valid band
        /// whose slice overlaps its range: a slice of 4 to 8 and a connector spanning 2 to 5
        /// overlap, so it is drawn.
        /// </summary>
        private static bool RoomVisibleOnFloor(CaveMapData map, CaveRoomShape room, int band)
        {
            if (room.FloorBand == band) return true;
            if (!room.IsVerticalConnector || band < 0 || band >= map.FloorHeights.Count) return false;
            CaveMapFloorPolicy.Slice(map.FloorHeights, band, out float bottom, out float top);
            return room.FloorMax >= bottom && room.FloorMin <= top;
        }

        /// <summary>
        /// Returns null when the room has no floor plan or no explored cells. Otherwise it rebuilds
        /// the cached plan when the cell revision or floor layout revision has changed, passing the
        /// old plan in for reuse.
        /// </summary>
        private static CaveRoomFloorPlan GetExploredFloorPlan(CaveMapData map, CaveRoomShape room, int band)
        {
            if (room.FloorPlan == null
                || !map.ExploredCellsByRoom.TryGetValue(room.Id, out HashSet<int> cells)
                || cells.Count == 0)
            {
                return null;
            }

            // Non-connectors share one bucket since their plan does not depend on the viewed
            // floor.
            int bucket = room.IsVerticalConnector ? band : -1;
            if (!room.ExploredPlans.TryGetValue(bucket, out CaveExploredPlan cached))
                room.ExploredPlans.Add(bucket, cached = new CaveExploredPlan());
            if (cached.Revision != room.ExploredCellRevision
                || cached.LayoutRevision != map.FloorLayoutRevision)
            {
                float minFeet = float.NegativeInfinity;
                float maxFeet = float.PositiveInfinity;
                // Only connectors are clipped to the band's slice, shifted by Center.y into the
                // same room-relative space as the survey heights; other rooms keep an unbounded
                // range.
                if (room.IsVerticalConnector)
                {
                    CaveMapFloorPolicy.Slice(map.FloorHeights, band, out minFeet, out maxFeet);
                    minFeet -= room.Center.y;
                    maxFeet -= room.Center.y;
                }
                cached.Plan = CaveFloorGrid.BuildExplored(
                    room.FloorPlan,
                    cells,
                    cached.Plan,
                    minFeet,
                    maxFeet);
                cached.Revision = room.ExploredCellRevision;
                cached.LayoutRevision = map.FloorLayoutRevision;
            }
            return cached.Plan;
        }
    }

    /// <summary>
    /// Circular mask drawn as a 48-segment triangle fan around the rect centre, with radius half
    /// the shorter side and at least 1.
    /// </summary>
    internal sealed class CaveMapCircleMask : MaskableGraphic
    {
        private const int Segments = 48;

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = rectTransform.rect;
            Vector2 center = rect.center;
            float radius = Mathf.Max(1f, Mathf.Min(rect.width, rect.height) * 0.5f);
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = Color.white;
            vertex.position = center;
            int first = vertexHelper.currentVertCount;
            vertexHelper.AddVert(vertex);
            // Loops Segments + 1 times, so the last rim vertex repeats the first (angle 2π) and
            // the fan closes: 1 centre plus 49 rim vertices, 48 triangles.
            for (int index = 0; index <= Segments; index++)
            {
                float angle = Mathf.PI * 2f * index / Segments;
                vertex.position = new Vector3(
                    center.x + Mathf.Cos(angle) * radius,
                    center.y + Mathf.Sin(angle) * radius,
                    0f);
                vertexHelper.AddVert(vertex);
            }
            for (int index = 0; index < Segments; index++)
                vertexHelper.AddTriangle(first, first + index + 1, first + index + 2);
        }
    }

    /// <summary>
    /// Map background: a filled quad in the paper colour with a thin edge-coloured frame inset from
    /// the rect.
    /// </summary>
    internal sealed class CaveMapWorldBackdrop : MaskableGraphic
    {
        private static readonly Color32 Paper = new Color32(54, 42, 31, 255);
        private static readonly Color32 Edge = new Color32(191, 156, 103, 180);

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = rectTransform.rect;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = Paper;
            int first = vertexHelper.currentVertCount;
            vertex.position = new Vector3(rect.xMin, rect.yMin, 0f);
            vertexHelper.AddVert(vertex);
            vertex.position = new Vector3(rect.xMin, rect.yMax, 0f);
            vertexHelper.AddVert(vertex);
            vertex.position = new Vector3(rect.xMax, rect.yMax, 0f);
            vertexHelper.AddVert(vertex);
            vertex.position = new Vector3(rect.xMax, rect.yMin, 0f);
            vertexHelper.AddVert(vertex);
            // Two triangles split the quad along the bottom-left to top-right diagonal.
            vertexHelper.AddTriangle(first, first + 1, first + 2);
            vertexHelper.AddTriangle(first, first + 2, first + 3);
            // The frame sits 8 units inside each edge, and each side is a 1.2-unit-wide strip.
            float inset = 8f;
            AddLine(vertexHelper, new Vector2(rect.xMin + inset, rect.yMin + inset), new Vector2(rect.xMax - inset, rect.yMin + inset), 1.2f, Edge);
            AddLine(vertexHelper, new Vector2(rect.xMax - inset, rect.yMin + inset), new Vector2(rect.xMax - inset, rect.yMax - inset), 1.2f, Edge);
            AddLine(vertexHelper, new Vector2(rect.xMax - inset, rect.yMax - inset), new Vector2(rect.xMin + inset, rect.yMax - inset), 1.2f, Edge);
            AddLine(vertexHelper, new Vector2(rect.xMin + inset, rect.yMax - inset), new Vector2(rect.xMin + inset, rect.yMin + inset), 1.2f, Edge);
        }

        /// <summary>
        /// Draws a line as a quad offset half the width along the perpendicular. From (0,0) to
        /// (10,0) at width 1.2 the perpendicular is (0,1), scaled to 0.6, giving corners at y =
        /// ±0.6. Segments shorter than 0.01 units are skipped, which also avoids normalising a zero
        /// vector.
        /// </summary>
        private static void AddLine(VertexHelper vertexHelper, Vector2 start, Vector2 end, float width, Color32 color)
        {
            Vector2 delta = end - start;
            if (delta.sqrMagnitude < 0.0001f) return;
            Vector2 offset = new Vector2(-delta.y, delta.x).normalized * (width * 0.5f);
            int first = vertexHelper.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = start - offset; vertexHelper.AddVert(vertex);
            vertex.position = start + offset; vertexHelper.AddVert(vertex);
            vertex.position = end + offset; vertexHelper.AddVert(vertex);
            vertex.position = end - offset; vertexHelper.AddVert(vertex);
            vertexHelper.AddTriangle(first, first + 1, first + 2);
            vertexHelper.AddTriangle(first + 2, first + 3, first);
        }
    }
}
