/*
 * Tracks which generated dungeon location the player stands in, builds a per-cave room map from
 * game objects read by reflection, records explored rooms, and keeps those records per world in a
 * tab-separated file beside the plugin config. TickCore drives one update: it checks the world
 * identity, re-detects the dungeon on a timer, resolves the minimap, then advances the room layout
 * a little, samples exploration and refreshes the overlays. When the world UID changes, the old
 * world's maps are saved, every per-cave cache is cleared and the new world's file is loaded.
 * Reflection handles are looked up lazily and cached in fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CaveMapFeature : IDisposable
    {
        private const float CaveViewDiameterMeters = 48f;
        /// <summary>
        /// Seconds between dungeon checks; inside a cave the slower ActiveCaveDetectionInterval is
        /// used unless the player has left the native interior.
        /// </summary>
        private const float DetectionInterval = 0.5f;
        private const float ActiveCaveDetectionInterval = 1.5f;
        /// <summary>
        /// Seconds of unscaled time between exploration samples.
        /// </summary>
        private const float SampleInterval = 0.2f;
        private const float DefaultSmallMapZoom = 0.01f;
        private const float MinimumSmallMapZoomScale = 0.05f;
        /// <summary>
        /// AddRoom ignores further rooms once a cave holds this many.
        /// </summary>
        private const int MaximumRoomsPerCave = 256;
        /// <summary>
        /// GetOrCreateCaveMap evicts the oldest-created cave past this count, and LoadWorldMaps
        /// skips new cave keys beyond it.
        /// </summary>
        private const int MaximumCavesPerWorld = 24;
        /// <summary>
        /// Sub-folder of the config directory holding one rooms file per world.
        /// </summary>
        private const string MapFolderName = "ImmersiveCameraEnhanced-CaveMaps-v2";
        private const string SatelliteMapLayerRootName = "SatelliteMap";

        private Type locationType;
        private MethodInfo getLocationMethod;
        private FieldInfo dungeonGeneratorField;
        /// <summary>
        /// Filled by ResolveRoomReflection; any of these may stay null. roomSizeField is read
        /// without a null check in AddRoom, so success is only recorded when it and roomType exist.
        /// </summary>
        private FieldInfo roomSizeField;
        private FieldInfo roomConnectionsField;
        private FieldInfo roomDividerField;
        private FieldInfo roomEntranceField;
        private FieldInfo connectionTypeField;
        private FieldInfo connectionEntranceField;
        private Type teleportType;
        private string lastExplorationRoomId;
        private Vector3 lastExplorationPosition;
        private bool hasLastExplorationPosition;
        private Type roomType;
        private Type roomConnectionType;
        private bool locationReflectionResolved;
        private bool roomReflectionResolved;
        private Type minimapType;
        private PropertyInfo minimapInstanceProperty;
        private FieldInfo minimapSmallImageField;
        private FieldInfo minimapLargeImageField;
        private FieldInfo minimapLargeRootField;
        private FieldInfo minimapSmallPinRootField;
        private FieldInfo minimapSmallPinNameRootField;
        private FieldInfo minimapPinsField;
        private FieldInfo minimapPingPinsField;
        private FieldInfo minimapPlayerPinsField;
        private FieldInfo minimapDeathPinField;
        private FieldInfo minimapPingIconField;
        private FieldInfo minimapSelectedIconsField;
        private FieldInfo pinPositionField;
        private FieldInfo pinIconField;
        private FieldInfo pinTypeField;
        private FieldInfo pinDoubleSizeField;
        private PropertyInfo chatInstanceProperty;
        private MethodInfo chatSendPingMethod;
        private bool minimapReflectionResolved;
        private bool minimapLookupFailed;
        private object minimapInstance;
        private RawImage minimapSmallImage;
        private RawImage minimapLargeImage;
        private GameObject minimapLargeRoot;
        private FieldInfo minimapSmallZoomField;
        private RawImage hiddenSmallMapImage;
        private bool hiddenSmallMapImageOriginalEnabled;
        private bool hiddenSmallMapImageStateCaptured;
        private GameObject overlayRoot;
        private CaveMapPlan overlay;
        private CaveMapPlan miniMapPlan;
        private RectTransform miniMapPanRect;
        private Transform miniMapPlayerArrowRoot;
        private Transform miniMapPinRoot;
        private GameObject fullMapOverlayRoot;
        private RectTransform fullMapPanRect;
        private Transform fullMapPinRoot;
        private CaveMapWorldBackdrop fullMapBackdrop;
        private CaveMapPlan fullMapPlan;
        private CaveMapPlayerArrow fullMapArrow;
        private RawImage hiddenLargeMapImage;
        private Text miniMapFloorLabel;
        private Text fullMapModeLabel;
        private Text fullMapFloorLabel;
        private Button fullMapModeButton;
        private Button fullMapPreviousFloorButton;
        private Button fullMapNextFloorButton;
        private GameObject fullMapControlsRoot;
        private bool fullMapCaveMode;
        private bool hiddenLargeMapImageOriginalEnabled;
        private bool hiddenLargeMapImageStateCaptured;
        private float fullMapCenterX;
        private float fullMapCenterZ;
        private bool fullMapDragging;
        private Vector2 fullMapLastMousePosition;
        private bool fullMapWasOpen;
        private static CaveMapFeature mapInputOwner;
        private static bool mapInputHooksInstalled;
        private Func<float> readGameScroll;
        private Func<Vector3> readGamePointer;
        private float nextWorldGraphicScanAt;
        private float nextSatelliteSmallMapScanAt;
        private bool worldGraphicsSuppressed;
        private bool satelliteSmallMapGraphicsSuppressed;
        private Vector2 miniMapBackgroundSize;
        private bool fullFloorLabelManual;

        private float nextLanguageCheckAt;
        private bool isPortugueseUi;
        private bool languageResolved;
        private Type localizationType;
        private PropertyInfo localizationInstanceProperty;
        private FieldInfo localizationInstanceField;
        private MethodInfo selectedLanguageMethod;

        private Type starDistanceSystemType;
        private Type starZoneSystemType;
        private Type starLevelIndicatorType;
        private FieldInfo starRingArtField;
        private FieldInfo starZoneArtField;
        private FieldInfo starLineOverlayField;
        private FieldInfo starLevelIndicatorTextField;
        private MethodInfo starLevelIndicatorRefreshMethod;
        private MethodInfo starGetOverlayMethod;
        private PropertyInfo starOverlayEnabledProperty;
        private object[] suppressedStarOverlays;
        private bool[] starOverlayOriginalEnabled;
        private bool starLevelReflectionResolved;
        private bool starLevelSuppressed;
        private bool starIndicatorLookupResolved;
        private float nextStarIndicatorTextResolveAt;
        private Text suppressedStarIndicator;
        private bool starIndicatorOriginalActive;
        private static bool suppressStarIndicatorRefresh;
        private static bool starIndicatorPatchInstalled;
        private float nextStarLevelResolveAt;

        private Type satelliteMapApiType;
        private bool satelliteMapDetectionResolved;
        private bool satelliteMapDetected;

        private Component activeDungeonLocation;
        private string activeCaveKey;
        /// <summary>
        /// activeFloorBand is the floor shown; playerFloorBand is the floor of the last sample,
        /// null until the first sample in a cave. manualFloorSelection keeps a user-picked floor
        /// shown until the player's own floor changes.
        /// </summary>
        private int activeFloorBand;
        private int? playerFloorBand;
        private bool manualFloorSelection;
        private float nextDetectionAt;
        private float nextSampleAt;
        private float nextWorldIdentityCheckAt;
        /// <summary>
        /// Zero means no world is loaded yet; RefreshWorldIdentity never adopts a UID of zero.
        /// </summary>
        private long currentWorldId;
        private string currentWorldMapPath;
        /// <summary>
        /// SaveWorldMaps writes only while this is set. It is cleared after a load and after a
        /// successful write.
        /// </summary>
        private bool mapsDirty;
        private bool disposed;
        private CaveMapData lastRenderedMap;
        private int lastRenderedFloorBand;
        private bool roomLayoutStatusLogged;
        private float nextPlayerRosterRefreshAt;
        private float nextCavePinRefreshAt;
        private GameObject hiddenSmallMapPinRoot;
        private GameObject hiddenSmallMapPinNameRoot;
        private bool hiddenSmallMapPinRootOriginalActive;
        private bool hiddenSmallMapPinNameRootOriginalActive;
        private Camera caveLocalCamera;
        private float nextLocalCameraResolveAt;
        private bool cavePresentationActive;

        private FieldInfo pinNameField;
        private FieldInfo pinCheckedField;
        private MethodInfo removeNativePinMethod;
        private bool projectingCavePing;
        private float projectedPingHeight;
        private Vector2 mapLeftDownPointer;
        private float mapLeftDownAt;
        private bool mapPointerMoved;
        private int nativeRemoteMarkerCount;
        private FieldInfo nativeLargeMarkerField;
        private FieldInfo nativePinImageField;
        private FieldInfo nativePinRootField;
        private Image nativeLocalMarker;
        private Func<object, Vector3> readNativePinPosition;
        private bool fullMapFocusPlayer;
        private FieldInfo nativeLargePinRootField;
        private FieldInfo nativeLargePinNameRootField;
        private DungeonContext activeDungeonContext;
        private FieldInfo allLocationsField;
        private FieldInfo generatorAlgorithmField;
        private Type dungeonGeneratorType;
        private Func<Vector3, bool> nativeInteriorCheck;
        private PropertyInfo worldNetworkInstanceProperty;
        private MethodInfo worldNetworkIdMethod;
        private bool worldNetworkReflectionResolved;
        private bool profileCaveWork;
        private int caveWorkStage;
        private long caveWorkStageStart;
        private long caveTickSum;
        private long caveTickPeak;
        private int caveTickCount;
        private float nextCaveWorkLogAt;
        private GameObject fullMapControlsHost;
        private bool nativeWorldMapOpenPending;
        private object mapLocalizationInstance;
        private Func<string, string> localizeMapText;
        private string mapUiLanguage;

        /// <summary>
        /// Runs one update for the given player transform. World identity is checked first because
        /// a world change clears activeDungeonLocation, and that must happen before detection
        /// compares against it.
        /// </summary>
        private void TickCore(Transform player)
        {
            if (disposed) return;
            // A missing config entry, a disabled feature or a destroyed player tears down any
            // active cave state.
            if (Plugin.EnableCaveMap == null || !Plugin.EnableCaveMap.Value || !player)
            {
                LeaveActiveCave();
                return;
            }
            BeginCaveWorkStage(0);

            RefreshWorldIdentity();
            float now = Time.unscaledTime;
            // Each Period press scales the cave zoom-out by 0.78, clamped to 0.12..1: 1 → 0.78 →
            // 0.61 and so on, and after nine presses 0.107 becomes 0.12.
            if (activeDungeonLocation && Input.GetKeyDown(KeyCode.Period))
                caveMinimapZoomOutMultiplier = Mathf.Clamp(caveMinimapZoomOutMultiplier * 0.78f, 0.12f, 1f);

            BeginCaveWorkStage(1);
            // While a cave is still marked active but the player is outside the native interior,
            // detection is forced this tick, so leaving is noticed without waiting 1.5 s.
            if (activeDungeonLocation && !IsNativeDungeonInterior(player.position)) nextDetectionAt = 0f;
            if (now >= nextDetectionAt)
            {
                nextDetectionAt = now + (activeDungeonLocation ? ActiveCaveDetectionInterval : DetectionInterval);
                Component found = FindCurrentDungeonLocation(player.position);
                // Any change of location, including to none, first runs LeaveActiveCave on the old
                // one, then resets every per-cave field. The full map opens in cave mode only if
                // the large map is already showing.
                if (found != activeDungeonLocation)
                {
                    LeaveActiveCave();
                    activeDungeonLocation = found;
                    activeCaveKey = found ? BuildCaveKey(found) : null;
                    activeFloorBand = 0;
                    lastRenderedMap = null;
                    nextSampleAt = 0f;
                    playerFloorBand = null;
                    manualFloorSelection = false;
                    roomLayoutStatusLogged = false;
                    fullMapCaveMode = minimapLargeRoot && minimapLargeRoot.activeInHierarchy;
                    fullMapLayoutRevision = -1;
                }
            }
            if (!activeDungeonLocation || string.IsNullOrEmpty(activeCaveKey))
            {
                SetCaveMapPresentation(false);
                return;
            }
            RefreshUiLanguage(now);
            // A missing compatibility setting counts as allowed; only an explicit false hides the
            // cave map when a satellite map is detected.
            if (IsSatelliteMapDetected() && Plugin.EnableCaveMapSatelliteCompatibility != null && !Plugin.EnableCaveMapSatelliteCompatibility.Value)
            {
                SetCaveMapPresentation(false);
                return;
            }

            // Without the minimap handles there is nothing to draw into, so presentation is turned
            // off.
            if (!TryResolveMinimap())
            {
                SetCaveMapPresentation(false);
                return;
            }

            SetCaveMapPresentation(true);
            CaveMapData map = GetOrCreateCaveMap(activeCaveKey);
            // The entrance height is refreshed on every tick from the generator's transform,
            // overriding the value set when the map was created.
            if (activeDungeonContext != null && activeDungeonContext.Generator)
                map.EntranceWorldHeight = activeDungeonContext.Generator.transform.position.y;
            BeginCaveWorkStage(2);
            EnsureRoomLayout(activeDungeonLocation, map, player.position);

            if (now >= nextSampleAt)
            {
                nextSampleAt = now + SampleInterval;
                // A null floor means the sample placed the player on no floor, and the floor
                // selection is left as it is.
                int? floor = RecordExploredRoom(player.position, map);
                if (floor.HasValue)
                {
                    // Example: the player is on band 1 and the user picks band 3. While the player
                    // stays on 1, band 3 stays shown. When a sample reports band 2, floorChanged
                    // is true, band 2 is shown and the manual flag clears. On the first sample in
                    // a cave, playerFloorBand is null, so floorChanged is false and, with no
                    // manual flag, the sampled floor is adopted.
                    bool floorChanged = playerFloorBand.HasValue && playerFloorBand.Value != floor.Value;
                    playerFloorBand = floor.Value;
                    if (!manualFloorSelection || floorChanged)
                    {
                        activeFloorBand = floor.Value;
                        manualFloorSelection = false;
                    }
                }
            }

            // Floor plans are updated before the roster and overlays so that those draw from this
            // tick's floor data.
            BeginCaveWorkStage(3);
            UpdateRoomFloorPlans(player, map);
            BeginCaveWorkStage(4);
            RefreshPlayerRoster(player, map, now);
            RefreshOverlay(player, map);
            UpdateFullMapPresentation(player, map);
            SetOverlayVisible(true);
        }

        private void RefreshWorldIdentity()
        {
            float now = Time.unscaledTime;
            // Polls at most every two seconds of unscaled time.
            if (now < nextWorldIdentityCheckAt) return;
            nextWorldIdentityCheckAt = now + 2f;
            try
            {
                // Resolved once. If the ZNet type is absent, the handles stay null and each later
                // poll returns at the null check.
                if (!worldNetworkReflectionResolved)
                {
                    worldNetworkReflectionResolved = true;
                    Type zNet = FindLoadedTypeQuietly("ZNet");
                    worldNetworkInstanceProperty = zNet?.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    worldNetworkIdMethod = AccessTools.Method(zNet, "GetWorldUID", Type.EmptyTypes);
                }
                object network = worldNetworkInstanceProperty?.GetValue(null, null);
                if (network == null || worldNetworkIdMethod == null) return;
                object value = worldNetworkIdMethod.Invoke(network, null);
                // The UID must come back as a boxed long. Zero is treated as not ready, and an
                // unchanged UID does nothing.
                if (!(value is long id) || id == 0 || currentWorldId == id) return;

                // Saving must run before currentWorldMapPath is replaced; otherwise the old
                // world's rooms would be written to the new world's file.
                SaveWorldMaps();
                caveMaps.Clear();
                dungeonContexts.Clear();
                activeDungeonContext = null;
                caveOrder.Clear();
                currentWorldId = id;
                currentWorldMapPath = BuildWorldMapPath(id);
                LoadWorldMaps();
                // Clearing the active cave makes the next detection treat the current location as
                // newly entered, against the freshly loaded maps.
                activeDungeonLocation = null;
                activeCaveKey = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds &lt;config folder&gt;/&lt;MapFolderName&gt;/world-&lt;UID as 16 hex
        /// digits&gt;-rooms.txt. For example, UID 255 gives world-00000000000000FF-rooms.txt and
        /// UID -1 gives FFFFFFFFFFFFFFFF. It returns null without a plugin instance or config path,
        /// and then loading and saving are skipped.
        /// </summary>
        private static string BuildWorldMapPath(long worldId)
        {
            string configPath = Plugin.Instance != null ? Plugin.Instance.Config.ConfigFilePath : null;
            string configFolder = string.IsNullOrEmpty(configPath) ? null : Path.GetDirectoryName(configPath);
            if (string.IsNullOrEmpty(configFolder)) return null;
            return Path.Combine(configFolder, MapFolderName, "world-" + worldId.ToString("X16") + "-rooms.txt");
        }

        /// <summary>
        /// Each line has four tab-separated fields: the base64 UTF-8 cave key, a record tag, a
        /// base64 payload and a fourth field. LoadCaveExtension gets the first chance at each line;
        /// whatever it declines is read here as a D door key or as a room id with a cell bitset.
        /// </summary>
        private void LoadWorldMaps()
        {
            if (string.IsNullOrEmpty(currentWorldMapPath) || !File.Exists(currentWorldMapPath)) return;
            try
            {
                foreach (string line in File.ReadLines(currentWorldMapPath))
                {
                    string[] parts = line.Split('\t');
                    // Lines with any other field count or tag are skipped without stopping the
                    // load.
                    if (parts.Length != 4 || (parts[1] != "C" && parts[1] != "D" && parts[1] != "H" && parts[1] != "P" && parts[1] != "R")) continue;
                    string key = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    CaveMapData map;
                    if (!caveMaps.TryGetValue(key, out map))
                    {
                        // Keys already present keep accumulating records; new keys beyond the cap
                        // are dropped line by line.
                        if (caveMaps.Count >= MaximumCavesPerWorld) continue;
                        map = new CaveMapData();
                        caveMaps.Add(key, map);
                        caveOrder.Add(key);
                    }
                    if (LoadCaveExtension(map, parts)) continue;
                    if (parts[1] == "D")
                        map.ExploredDoorKeys.Add(Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])));
                    else
                    {
                        string roomId = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                        // Bit i of the bitset is bit (i & 7) of byte i >> 3, low bit first. Byte
                        // 0x05 therefore means cells 0 and 2. At most 4096 cells are read.
                        byte[] bits = Convert.FromBase64String(parts[3]);
                        HashSet<int> cells;
                        if (!map.ExploredCellsByRoom.TryGetValue(roomId, out cells)) map.ExploredCellsByRoom.Add(roomId, cells = new HashSet<int>());
                        int limit = Math.Min(bits.Length * 8, 4096);
                        for (int index = 0; index < limit; index++)
                            if ((bits[index >> 3] & (1 << (index & 7))) != 0) cells.Add(index);
                    }
                }
                // Door keys are only kept for caves that also loaded survey heights; other caves
                // lose them here.
                foreach (CaveMapData map in caveMaps.Values)
                    if (map.SurveyHeightsByRoom.Count == 0) map.ExploredDoorKeys.Clear();
                // The in-memory maps now match the file. An exception, such as invalid base64,
                // ends the load at that line and keeps everything read before it.
                mapsDirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Rewrites the whole file (append false) for the current world, caves in caveOrder order,
        /// so the oldest-first eviction order survives a reload.
        /// </summary>
        private void SaveWorldMaps()
        {
            if (!mapsDirty || string.IsNullOrEmpty(currentWorldMapPath)) return;
            try
            {
                string folder = Path.GetDirectoryName(currentWorldMapPath);
                if (string.IsNullOrEmpty(folder)) return;
                Directory.CreateDirectory(folder);
                using (StreamWriter writer = new StreamWriter(currentWorldMapPath, false, Encoding.UTF8))
                {
                    for (int index = 0; index < caveOrder.Count; index++)
                    {
                        string key = caveOrder[index];
                        CaveMapData map;
                        if (!caveMaps.TryGetValue(key, out map)) continue;
                        string encodedKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
                        foreach (KeyValuePair<string, HashSet<int>> room in map.ExploredCellsByRoom)
                        {
                            // Empty rooms and rooms whose cells are all 4096 or more produce no
                            // line.
                            if (room.Value == null || room.Value.Count == 0) continue;
                            int highest = -1;
                            foreach (int cell in room.Value) if (cell > highest && cell < 4096) highest = cell;
                            if (highest < 0) continue;
                            // The array is sized to the highest kept cell. For cells {0, 2, 9},
                            // the highest is 9, which gives two bytes: 0x05 and 0x02.
                            byte[] bits = new byte[(highest >> 3) + 1];
                            foreach (int cell in room.Value)
                                if (cell >= 0 && cell <= highest) bits[cell >> 3] |= (byte)(1 << (cell & 7));
                            writer.Write(encodedKey);
                            writer.Write("\tC\t");
                            writer.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(room.Key)));
                            writer.Write('\t');
                            writer.WriteLine(Convert.ToBase64String(bits));
                        }
                        foreach (string door in map.ExploredDoorKeys)
                        {
                            writer.Write(encodedKey);
                            writer.Write("\tD\t");
                            writer.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(door)));
                            // The "-" fills the fourth column that LoadWorldMaps requires on every
                            // line.
                            writer.WriteLine("\t-");
                        }
                        SaveCaveExtensions(writer, encodedKey, map);
                    }
                }
                // Reached only after a complete write; if the write throws, the flag stays set and
                // a later save tries again.
                mapsDirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Returns the first type with this exact name across loaded assemblies, or null.
        /// Assemblies that throw during lookup are skipped. The bare names passed here only match
        /// types outside any namespace.
        /// </summary>
        private static Type FindLoadedTypeQuietly(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                try
                {
                    Type type = assemblies[index].GetType(fullName, false);
                    if (type != null) return type;
                }
                catch
                {
                }
            }
            return null;
        }

        private void ResolveRoomReflection()
        {
            // A failed resolve leaves the flag false, so lookup is retried on every call until
            // Room and its size field are found.
            if (roomReflectionResolved) return;
            try
            {
                roomType = FindLoadedTypeQuietly("Room");
                roomConnectionType = FindLoadedTypeQuietly("RoomConnection");
                roomSizeField = AccessTools.Field(roomType, "m_size");
                roomConnectionsField = AccessTools.Field(roomType, "m_roomConnections");
                roomDividerField = AccessTools.Field(roomType, "m_divider");
                roomEntranceField = AccessTools.Field(roomType, "m_entrance");
                connectionTypeField = AccessTools.Field(roomConnectionType, "m_type");
                connectionEntranceField = AccessTools.Field(roomConnectionType, "m_entrance");
                teleportType = FindLoadedTypeQuietly("Teleport");
                roomReflectionResolved = roomType != null && roomSizeField != null;
            }
            catch
            {
                roomType = null;
                roomConnectionType = null;
                roomReflectionResolved = false;
            }
        }

        /// <summary>
        /// Eviction is by creation order: caveOrder is only appended on creation, so revisiting a
        /// cave does not protect it. With 24 caves stored, creating a 25th removes caveOrder[0].
        /// </summary>
        private CaveMapData GetOrCreateCaveMap(string caveKey)
        {
            CaveMapData map;
            if (caveMaps.TryGetValue(caveKey, out map)) return map;
            if (caveMaps.Count >= MaximumCavesPerWorld && caveOrder.Count > 0)
            {
                string old = caveOrder[0];
                caveOrder.RemoveAt(0);
                caveMaps.Remove(old);
            }
            map = new CaveMapData();
            map.EntranceWorldHeight = activeDungeonContext != null && activeDungeonContext.Generator ? activeDungeonContext.Generator.transform.position.y : 0f;
            caveMaps.Add(caveKey, map);
            caveOrder.Add(caveKey);
            return map;
        }

        /// <summary>
        /// Builds the room layout in small slices across ticks. A change in the context revision
        /// restarts the build from room zero.
        /// </summary>
        private void EnsureRoomLayout(Component location, CaveMapData map, Vector3 playerPosition)
        {
            DungeonContext state = activeDungeonContext;
            if (map == null || state == null || state.Location != location) return;
            if (map.LayoutContextRevision != state.Revision)
            {
                map.LayoutContextRevision = state.Revision;
                map.LayoutRoomCursor = 0;
                map.LayoutFinalizationStage = 0;
                map.RoomLayoutBuilt = false;
                map.FloorsReady = false;
            }
            if (map.RoomLayoutBuilt || state.Rooms.Length == 0) return;

            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // About 0.35 ms in stopwatch ticks; with a 10 MHz frequency, that is 3500 ticks.
            double budget = System.Diagnostics.Stopwatch.Frequency * 0.00035d;
            int converted = 0;
            // At most four rooms are converted per call, stopping early once the time budget is
            // spent.
            while (map.LayoutRoomCursor < state.Rooms.Length && converted++ < 4)
            {
                AddRoom(state.Rooms[map.LayoutRoomCursor++], location, map, map.LayoutSeenIds);
                if (System.Diagnostics.Stopwatch.GetTimestamp() - started >= budget) return;
            }
            if (map.LayoutRoomCursor < state.Rooms.Length) return;

            // One finalization stage runs per call after the last room. For 40 rooms within
            // budget, ten calls convert rooms and the tenth also runs stage 0; stages 1, 2 and the
            // default follow on the next three calls.
            switch (map.LayoutFinalizationStage++)
            {
                case 0: AddVerticalConnections(map); break;
                case 1: RefreshFloorLayout(map); map.RestoreSurveyCursor = 0; break;
                case 2:
                    DiscoverCavePortals(location, map);
                    RefreshMarkerFloors(map);
                    // int.MinValue matches no real band, so both floor labels are rebuilt on the
                    // next refresh.
                    fullFloorLabelBand = miniFloorLabelBand = int.MinValue;
                    map.Revision++;
                    break;
                default:
                    // If no room was added, this stays false and later calls keep reaching this
                    // branch.
                    map.RoomLayoutBuilt = map.Rooms.Count > 0;
                    if (map.RoomLayoutBuilt && !roomLayoutStatusLogged)
                    {
                        Plugin.Debug("Cave room layout discovered " + map.Rooms.Count + " rooms across " + map.FloorHeights.Count + " floors.");
                        roomLayoutStatusLogged = true;
                    }
                    break;
            }
        }

        private void AddRoom(Component roomComponent, Component location, CaveMapData map, HashSet<string> seenRoomIds)
        {
            // Null or inactive rooms, and any room past the per-cave cap, are ignored.
            if (!roomComponent || !roomComponent.gameObject.activeInHierarchy || map.Rooms.Count >= MaximumRoomsPerCave) return;
            Vector3Int rawSize;
            try
            {
                object divider = roomDividerField?.GetValue(roomComponent);
                // Rooms flagged as dividers are not mapped, and neither are rooms whose size is
                // not a Vector3Int or has a non-positive x or z. A reflection error also skips the
                // room.
                if (divider is bool && (bool)divider) return;
                object sizeValue = roomSizeField.GetValue(roomComponent);
                if (sizeValue is Vector3Int) rawSize = (Vector3Int)sizeValue; else return;
                if (rawSize.x <= 0 || rawSize.z <= 0) return;
            }
            catch
            {
                return;
            }
            Transform transform = roomComponent.transform;
            // Each axis is made positive with a minimum of 1, so a zero or negative height becomes
            // 1.
            var size = new Vector3(Mathf.Max(1f, Mathf.Abs(rawSize.x)), Mathf.Max(1f, Mathf.Abs(rawSize.y)), Mathf.Max(1f, Mathf.Abs(rawSize.z)));
            Vector3 position = transform.position;
            string roomId = BuildRoomId(roomComponent.gameObject.name, position, size, transform.rotation);
            // Rooms whose rounded id has been seen already in this build are skipped.
            if (!seenRoomIds.Add(roomId)) return;
            string name = roomComponent.gameObject.name;
            string normalized = name.ToLowerInvariant();
            // A case-insensitive name check marks likely stairs, ladders and similar rooms as
            // vertical.
            bool vertical = normalized.Contains("stair") || normalized.Contains("ladder") || normalized.Contains("vertical") || normalized.Contains("spiral") || normalized.Contains("elevator") || normalized.Contains("levelchange");
            var room = new CaveRoomShape { Id = roomId, Name = name, Center = position, Rotation = transform.rotation, Size = size, HasVerticalName = vertical, BaseFloorHeight = position.y };
            object entrance = roomEntranceField?.GetValue(roomComponent);
            room.IsEntrance = entrance is bool && (bool)entrance;

            // The room is registered in all four lookups, keyed by id and by transform, so later
            // passes can go either way.
            map.Rooms.Add(room);
            map.RoomsById[roomId] = room;
            map.RoomByTransform[transform] = room;
            map.RoomTransforms[roomId] = transform;
        }

        /// <summary>
        /// Joins the name, position and size (each times 10 and rounded) and yaw rounded to 5
        /// degrees. For "Room" at (1.23, -4.56, 7), size (8, 4, 8) and yaw 92.4, the id is
        /// "Room|12,-46,70|80,40,80|90". Saved cells are keyed by this id, so they only match a
        /// room regenerated with the same name, rounded placement and yaw.
        /// </summary>
        private static string BuildRoomId(string roomName, Vector3 position, Vector3 size, Quaternion rotation)
        {
            int yaw = Mathf.RoundToInt(rotation.eulerAngles.y / 5f) * 5;
            return roomName + "|" +
                Mathf.RoundToInt(position.x * 10f) + "," + Mathf.RoundToInt(position.y * 10f) + "," + Mathf.RoundToInt(position.z * 10f) + "|" +
                Mathf.RoundToInt(size.x * 10f) + "," + Mathf.RoundToInt(size.y * 10f) + "," + Mathf.RoundToInt(size.z * 10f) + "|" +
                yaw;
        }
    }
}
