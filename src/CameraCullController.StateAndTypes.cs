/*
 * Holds the private state shared by the other parts of the camera controller: caches keyed by
 * renderers, colliders, transforms and meshes; reusable buffers and scratch collections for
 * physics and renderer queries; frame stamps and timestamps; and static token lists for name-based
 * classification. The only code that runs here is the construction of CameraRuntimeOptions
 * snapshots and the one-time call that computes the fixed cylinder radius. Most integer frame
 * stamps start at -1 and most timestamps at -1f or NaN, so a first comparison cannot match a real
 * value. The nested types are small data holders: a settings snapshot, a debug contact record, a
 * weapon category enum, and two structs kept in fixed-size arrays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Stores one bool per renderer for Unity's per-renderer Renderer.forceRenderingOff flag.
        /// Dictionary.Add throws on a duplicate key and the indexer overwrites, so the earliest
        /// recorded value survives only if the key is checked before it is written.
        /// </summary>
        private readonly Dictionary<Renderer, bool> originalForceRenderingOff = new Dictionary<Renderer, bool>();

        /// <summary>
        /// A separate map for the first-person player's renderers, so entries recorded here and
        /// entries in originalForceRenderingOff never overwrite each other.
        /// </summary>
        private readonly Dictionary<Renderer, bool> firstPersonPlayerOriginalForceRenderingOff =
            new Dictionary<Renderer, bool>();

        /// <summary>
        /// The HashSet holds each renderer once, even when a query returns duplicates. The list
        /// starts with capacity 64 and can be cleared and refilled without allocating until it
        /// grows past that.
        /// </summary>
        private readonly HashSet<Renderer> firstPersonPlayerCurrentRenderers = new HashSet<Renderer>();
        private readonly List<Renderer> firstPersonPlayerRendererScratch = new List<Renderer>(64);

        /// <summary>
        /// ShadowCastingMode comes from UnityEngine.Rendering, which is why that namespace is
        /// imported.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> originalShadowCastingMode = new Dictionary<Renderer, ShadowCastingMode>();
        /// <summary>
        /// Five renderer-keyed maps for leaf-only state: an original mesh, a current mesh, a
        /// reusable mesh plus the source mesh it was built from, and a separate shadow GameObject.
        /// Keeping the source next to the reusable mesh allows a comparison with the renderer's
        /// present source.
        /// </summary>
        private readonly Dictionary<Renderer, Mesh> leafOnlyOriginalMeshes = new Dictionary<Renderer, Mesh>();
        private readonly Dictionary<Renderer, Mesh> leafOnlyMeshes = new Dictionary<Renderer, Mesh>();
        private readonly Dictionary<Renderer, Mesh> leafOnlyReusableMeshes = new Dictionary<Renderer, Mesh>();
        private readonly Dictionary<Renderer, Mesh> leafOnlyReusableSources = new Dictionary<Renderer, Mesh>();
        private readonly Dictionary<Renderer, GameObject> leafOnlyShadowObjects = new Dictionary<Renderer, GameObject>();
        /// <summary>
        /// Unity's Mesh.vertices and Mesh.triangles return a new copy on each read. Holding one
        /// array per mesh means a repeat lookup returns the stored array instead.
        /// </summary>
        private readonly Dictionary<Mesh, Vector3[]> meshVertexCache = new Dictionary<Mesh, Vector3[]>();
        private readonly Dictionary<Mesh, int[]> meshTriangleCache = new Dictionary<Mesh, int[]>();
        /// <summary>
        /// Caches that map a collider or a transform to its renderers, a transform to a vegetation
        /// root, and a root to a bool side state.
        /// </summary>
        private readonly Dictionary<Collider, Renderer[]> colliderRendererCache = new Dictionary<Collider, Renderer[]>();
        private readonly Dictionary<Transform, Renderer[]> treeRendererCache = new Dictionary<Transform, Renderer[]>();
        private readonly Dictionary<Transform, Transform> vegetationRootCache = new Dictionary<Transform, Transform>();
        private readonly Dictionary<Transform, bool> vegetationRootCameraSideState = new Dictionary<Transform, bool>();
        /// <summary>
        /// In these bool classification caches a stored false is as much a cached answer as true.
        /// Only ContainsKey or TryGetValue, not the stored value, tells whether an object has
        /// already been classified.
        /// </summary>
        private readonly Dictionary<Renderer, bool> mobRendererClassification = new Dictionary<Renderer, bool>();
        /// <summary>
        /// One name string is kept per transform, so repeated name checks reuse the same string.
        /// </summary>
        private readonly Dictionary<Transform, string> hierarchyNameCache = new Dictionary<Transform, string>();
        private readonly Dictionary<Collider, bool> foundationWoodClassification = new Dictionary<Collider, bool>();
        /// <summary>
        /// shapeOccluders and nextShapeOccluders form a current/next pair: one set can be filled
        /// while the other is still being read, and the two can then be compared. The list of
        /// capacity 128 below is scratch storage for that work.
        /// </summary>
        private readonly HashSet<Renderer> shapeOccluders = new HashSet<Renderer>();
        /// <summary>
        /// -1f means no movement toward the camera has started, since Unity time values are zero or
        /// greater.
        /// </summary>
        private float towardCameraMovementStartedAt = -1f;
        private readonly HashSet<Renderer> nextShapeOccluders = new HashSet<Renderer>();
        private readonly List<Renderer> shapeOccluderScratch = new List<Renderer>(128);
        /// <summary>
        /// A byte counter per renderer holds 0 to 255. In C#'s default unchecked context,
        /// incrementing past 255 wraps to 0.
        /// </summary>
        private readonly Dictionary<Renderer, byte> shapeOccluderExitMisses = new Dictionary<Renderer, byte>();
        /// <summary>
        /// Records a time per renderer; it sits beside the miss counts in shapeOccluderExitMisses
        /// for the same renderer keys.
        /// </summary>
        private readonly Dictionary<Renderer, float> shapeOccluderOutsideSince = new Dictionary<Renderer, float>();
        private readonly Dictionary<Renderer, bool> vegetationClassification = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Transform, bool> nativeSwampTree2Cullability = new Dictionary<Transform, bool>();
        private readonly Dictionary<Renderer, bool> waterRendererClassification = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Renderer, bool> smallVegetationClassification = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider, bool> vegetationColliderClassification = new Dictionary<Collider, bool>();
        private readonly Dictionary<Collider, bool> entityColliderClassification = new Dictionary<Collider, bool>();
        private readonly Dictionary<Collider, bool> waterColliderClassification = new Dictionary<Collider, bool>();
        private readonly CameraDoorAnimationFilter doorAnimationCollision = new CameraDoorAnimationFilter();
        private readonly Dictionary<Collider, bool> structureColliderClassification = new Dictionary<Collider, bool>();
        private readonly Dictionary<Collider, bool> foundationFloorRoofColliderClassification =
            new Dictionary<Collider, bool>();
        private readonly Dictionary<Collider, bool> housePillarColliderClassification = new Dictionary<Collider, bool>();
        private readonly Dictionary<Transform, bool> boatRootComponentClassification = new Dictionary<Transform, bool>();
        /// <summary>
        /// A CapsuleCollider per tree transform, plus the reverse map from collider to transform.
        /// With both, a physics hit on a probe collider leads back to its tree in one lookup.
        /// </summary>
        private readonly Dictionary<Transform, CapsuleCollider> youngTreeProbeColliders =
            new Dictionary<Transform, CapsuleCollider>();

        private readonly Dictionary<Collider, Transform> youngTreeProbeOwners = new Dictionary<Collider, Transform>();
        private readonly Dictionary<Transform, Bounds> youngTreeProbeBounds = new Dictionary<Transform, Bounds>();
        /// <summary>
        /// The desired set and the scratch list support keeping probes in sync. A Dictionary
        /// modified during its own enumeration throws, so entries to remove are first copied to a
        /// list.
        /// </summary>
        private readonly HashSet<Transform> youngTreeProbeDesired = new HashSet<Transform>();
        private readonly List<Transform> youngTreeProbeScratch = new List<Transform>(64);

        /// <summary>
        /// Maps a 2D integer cell to the renderers in it, so a renderer spanning several cells sits
        /// in each cell's list. That is why spatialQueryCandidates is a HashSet: gathering four
        /// neighbouring cells that share one renderer yields that renderer once.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<Renderer>> vegetationSpatialGrid =
            new Dictionary<Vector2Int, List<Renderer>>();

        private readonly HashSet<Renderer> spatialQueryCandidates = new HashSet<Renderer>();
        private readonly HashSet<Collider> shapeColliders = new HashSet<Collider>();
        /// <summary>
        /// These fixed 512-slot buffers are reused, so a query does not allocate each time. A query
        /// writing into one can hold at most 512 results.
        /// </summary>
        private readonly Collider[] shapeColliderBuffer = new Collider[512];
        private readonly Collider[] youngTreeColliderBuffer = new Collider[512];
        /// <summary>
        /// Empty arrays rather than null, so loops over them run zero times before the arrays are
        /// assigned.
        /// </summary>
        private Renderer[] vegetationRenderers = new Renderer[0];
        private Renderer[] housePillarRenderers = new Renderer[0];
        private readonly CameraDistanceHud distanceHud = new CameraDistanceHud();
        private readonly List<CameraCollisionDebugContact> debugCameraColliderContacts =
            new List<CameraCollisionDebugContact>(32);

        /// <summary>
        /// Unity frame numbers are never negative, so a -1 stamp differs from the current frame on
        /// the first comparison and lets the guarded work run that first time.
        /// </summary>
        private Quaternion cameraBasePositionBasis = Quaternion.identity;
        private int cameraBasePositionBasisFrame = -1;
        private int lastVerboseCameraMode = -1;
        private int cameraBasePositionReferenceFrame = -1;
        /// <summary>
        /// Raycast hit buffer of 128; crosshairAimHits further down holds 256.
        /// </summary>
        private readonly RaycastHit[] automaticCrosshairAimHits = new RaycastHit[128];
        private int placementGhostRefreshFrame = -1;
        private int gameMenuVisibilityFrame = -1;
        private int cameraInputBlockFrame = -1;
        /// <summary>
        /// Unlike the static token lists, these instance arrays can be replaced at run time. While
        /// they are empty, matching against them finds nothing.
        /// </summary>
        private string[] vegetationTokens = new string[0];
        private string[] protectedTokens = new string[0];
        /// <summary>
        /// HashSet.Add returns false for a value already present and leaves the set unchanged, so
        /// each integer is recorded once.
        /// </summary>
        private readonly HashSet<int> unknownCameraColliders = new HashSet<int>();
        private int cameraScrollReadFrame = -1;
        private int cameraScrollScaledFrame = -1;
        private int cameraScrollStepFrame = -1;
        /// <summary>
        /// Each cached scroll or zoom value is paired with a -1 frame stamp. 2, 1 and 0.05 are the
        /// values a read returns before the first refresh.
        /// </summary>
        private float cameraScrollStepCached = 2f;
        private int cameraZoomSensitivityFrame = -1;
        private float cameraZoomSensitivityCached = 1f;
        private int cameraScrollClampFrame = -1;
        private float cameraScrollClampCached = 0.05f;
        private float savedThirdPersonDistance = 4f;
        private readonly FirstPersonScrollGate firstPersonScrollGate = new FirstPersonScrollGate();
        private int firstPersonScrollFrame = -1;
        /// <summary>
        /// Identity leaves any rotation it is multiplied with unchanged, so the sway starts with no
        /// effect.
        /// </summary>
        private Quaternion firstPersonSwayRotation = Quaternion.identity;
        private int firstPersonEffectsFrame = -1;

        /// <summary>
        /// The static lists are created once when the type initialises and are shared by every
        /// instance. All entries are lowercase except boatComponentTypeNames. Short entries such as
        /// "ore", "tin" and "ash" also occur inside longer words, so matching whole names versus
        /// substrings decides how widely they apply.
        /// </summary>
        private static readonly string[] stoneTokens =
        [
            "rock", "stone", "boulder", "ore", "oredeposit", "flint", "obsidian", "silvervein", "copperdeposit",
            "tin", "crystal", "volcanic", "magmarock", "ashlandrock", "ashlandsrock", "rockashland", "grausten",
            "blackmarble", "flametal"
        ];

        /// <summary>
        /// Overlaps other lists: "yggdrasil", "stubbe", "stump" and "swamptree" are also in
        /// largeTreeTokens, and every entry of swampTreeTokens and guckTokens appears here as well.
        /// </summary>
        private static readonly string[] nonCullableNaturalTokens =
        [
            "yggdrasil", "worldtree", "world_tree", "greattree", "great_tree", "swamptree", "swamp_tree", "swamp tree",
            "swamp_ancient_tree", "stubbe", "stump", "treestump", "tree_stump", "ashlandstump", "treelog", "tree_log",
            "fallenlog", "fallen_log", "fallentree", "fallen_tree", "downedtree", "downed_tree", "downedlog",
            "downed_log", "lyingtree", "lying_tree", "lyinglog", "lying_log", "guck", "gucksack", "guck_sack"
        ];

        private static readonly string[] yggdrasilSproutTokens = ["yggashoot", "yggdrasilshoot", "ygg_shoot"];
        private static readonly string[] swampTreeTokens = ["swamptree", "swamp_tree", "swamp tree", "swamp_ancient_tree"];

        /// <summary>
        /// Its single entry "swamptree2" begins with "swamptree", an entry of swampTreeTokens, so
        /// any name containing it also contains that token.
        /// </summary>
        private static readonly string[] nativeUnbreakableSwampTreeTokens =
            ["swamptree2"];

        private static readonly string[] guckTokens = ["guck", "gucksack", "guck_sack"];

        private static readonly string[] smallVegetationTokens =
        [
            "grass", "bush", "shrub", "fern", "reed", "heath", "heather", "thistle", "dandelion", "berry", "raspberry",
            "blueberry", "cloudberry", "mushroom", "plant", "vine", "flax", "barley", "carrot", "turnip", "onion"
        ];

        /// <summary>
        /// treeRootTokens below is this list minus "tree", "juniper", "treelog", "treebase",
        /// "trunk" and "branch"; every other entry appears in both.
        /// </summary>
        private static readonly string[] largeTreeTokens =
        [
            "tree", "beech", "birch", "oak", "pine", "fir", "ash", "juniper", "yggdrasil", "treelog", "treebase",
            "trunk", "branch", "stubbe", "stump", "treestump", "tree_stump", "ashlandstump", "swamptree", "swamp_tree",
            "infestedtree01", "tree_log", "fallen", "downed", "lying"
        ];

        private static readonly string[] treeRootTokens =
        [
            "beech", "birch", "oak", "pine", "fir", "ash", "yggdrasil", "stubbe", "stump", "treestump", "tree_stump",
            "ashlandstump", "swamptree", "swamp_tree", "infestedtree01", "tree_log", "fallen", "downed", "lying"
        ];

        private static readonly string[] youngTreeTokens =
        [
            "sapling", "seedling", "youngtree", "young_tree", "smalltree", "small_tree", "tree_small", "beech_small",
            "birch_small", "pine_small", "fir_small", "oak_small", "ash_small"
        ];

        private static readonly string[] explicitLeafRendererTokens =
        [
            "leaf", "leaves", "leafmesh", "leafcard", "leafcluster", "leafclump", "canopy", "treetop", "crown", "needle",
            "needles"
        ];

        /// <summary>
        /// "branch" is also in largeTreeTokens and "wood" in woodStructureTokens, so one name can
        /// hit several lists.
        /// </summary>
        private static readonly string[] trunkTokens = ["trunk", "treelog", "treebase", "stem", "bark", "wood", "branch"];
        private static readonly string[] vegetationTagTokens = ["tree", "vegetation", "foliage"];

        /// <summary>
        /// Shares "beam", "pole", "pillar", "column", "support", "post", "verticalbeam",
        /// "stonecolumn" and "stonepillar" with housePillarTokens.
        /// </summary>
        private static readonly string[] structureTokens =
        [
            "wall", "foundation", "floor", "roof", "ceiling", "beam", "pole", "stake", "fence", "gate", "door", "house",
            "building", "bridge", "ladder", "chest", "bed", "workbench", "portal", "pillar", "column", "support", "post",
            "verticalbeam", "stonecolumn", "stonepillar", "arch"
        ];

        private static readonly string[] boatPrefabTokens = ["ship", "boat", "raft", "karve", "longship", "drakkar"];

        private static readonly string[] boatTagTokens = ["ship", "boat", "vessel", "raft"];

        /// <summary>
        /// These are type names written in their own mixed casing, not lowercase name fragments
        /// like the other lists.
        /// </summary>
        private static readonly string[] boatComponentTypeNames =
        [
            "Ship", "ShipControll", "ShipControl", "Boat", "Vessel"
        ];

        /// <summary>
        /// explicitPillarTokens below leaves out "beam" and "pole". It adds "vertical", which is
        /// contained in this list's "verticalbeam", "verticalpost" and "verticalsupport".
        /// </summary>
        private static readonly string[] housePillarTokens =
        [
            "pillar", "pole", "support", "woodpole", "corewood", "ironbeam", "beam", "post", "column", "verticalbeam",
            "woodpost", "woodcolumn", "stonepillar", "stonecolumn", "marblecolumn", "blackmarblecolumn", "ironcolumn",
            "rockpillar",
            "verticalpost", "verticalsupport", "pilar", "coluna", "poste"
        ];

        private static readonly string[] explicitPillarTokens =
            ["pillar", "column", "support", "post", "vertical", "pilar", "coluna", "poste"];

        /// <summary>
        /// Every entry contains "arch", which is itself an entry of structureTokens.
        /// </summary>
        private static readonly string[] stoneArchTokens =
        [
            "stone_arch", "stonearch", "arch_stone",
            "archstone", "marble_arch", "marblearch",
            "blackmarble_arch", "blackmarblearch",
            "grausten_arch", "graustenarch"
        ];

        private static readonly string[] woodStructureTokens =
        [
            "wood", "finewood", "corewood", "roundlog", "logwood", "ironwood", "woodwall", "woodfloor", "woodroof",
            "woodceiling"
        ];

        private static readonly string[] cameraPassThroughPropTokens =
        [
            "torch", "walltorch", "standingtorch", "lantern", "brazier", "sconce", "candle", "candlestick", "lamp",
            "fireplace", "ironfireplace", "bonfire", "firepit", "hearth", "lightfixture", "walllight", "wall_light",
            "arandela", "chandelier", "candelabra",
            "piece_table", "table_", "_table", "roundtable", "longtable", "woodtable", "marbletable", "workbench",
            "artisanstation", "magetable", "blackforge"
        ];

        private static readonly string[] waterSurfaceNameTokens =
        [
            "watersurface", "water_surface", "waterplane", "water_plane", "waterlevel", "water_level", "oceanwater",
            "ocean_water", "ocean_surface", "liquidvolume", "liquid_volume", "watervolume", "water_volume"
        ];

        /// <summary>
        /// The ceiling list holds roof, ceiling, floor and foundation; the floor list holds only
        /// floor and foundation; the roof-surface list holds only roof and ceiling.
        /// foundationFloorRoofTokens further down holds the same four as the ceiling list.
        /// </summary>
        private static readonly string[] advancedPlanarFloorTokens = ["floor", "foundation"];
        private static readonly string[] advancedPlanarCeilingTokens = ["roof", "ceiling", "floor", "foundation"];
        private static readonly string[] advancedRoofSurfaceTokens = ["roof", "ceiling"];

        /// <summary>
        /// Five 2D offsets: the centre first, then one unit up, down, left and right.
        /// </summary>
        private static readonly Vector2[] advancedBoundaryProbeOffsets =
            [Vector2.zero, Vector2.up, Vector2.down, Vector2.left, Vector2.right];

        private static readonly string[] darkEnvironmentTokens =
        [
            "cave", "crypt", "dungeon", "burial", "interior", "mine", "infested", "sunken", "mist", "fog",
            "tomb", "temple", "frostcave", "queen"
        ];

        private static readonly string[] foundationFloorRoofTokens = ["foundation", "floor", "ceiling", "roof"];

        /// <summary>
        /// None of these eight entries appears in housePillarTokens.
        /// </summary>
        private static readonly string[] nonPillarStructuralTokens =
            ["wall", "foundation", "floor", "ceiling", "roof", "door", "gate", "fence"];

        private static readonly string[] worldUiTokens =
        [
            "nameplate", "name_plate", "healthbar", "health_bar", "worldtext", "world_text", "floatingtext",
            "floating_text", "overhead", "canvas", "hud"
        ];

        private readonly RaycastHit[] crosshairAimHits = new RaycastHit[256];
        private int crosshairAimMouseStateFrame = -1;
        private int crosshairBowDrawingReadFrame = -1;
        private int crosshairBowDrawReadFrame = -1;
        private int crosshairCachedSettingsRevision = -1;
        private int crosshairAimEngagementFrame = -1;
        private int crosshairAimAltHoldFrame = -1;
        private float crosshairAimAltHoldStartedAt = -1f;
        private float crosshairBowSkillFactor = 1f;
        /// <summary>
        /// A one-slot argument array allocated once. A call taking a single object argument can
        /// reuse it by setting slot 0 instead of building a new array each time.
        /// cameraRenderOffsetArguments further down follows the same shape.
        /// </summary>
        private readonly object?[] crosshairSkillFactorArguments = [null];
        private int firstPersonEquipmentReadFrame = -1;
        private int crosshairMouseProcessedFrame = -1;
        private int crosshairAimDirectionFrame = -1;
        private Vector3 crosshairAimDirection = Vector3.forward;
        private float crosshairAimComputedFov = -1f;
        private float crosshairAimComputedZoom = -1f;
        private string customCrosshairConfiguredValue = "crosshair.png";
        private int customCrosshairConfigRevision = -1;
        /// <summary>
        /// Twelve texture slots, all null until assigned.
        /// </summary>
        private readonly Texture2D?[] crosshairRingTextures = new Texture2D?[12];
        private string crosshairDiagnosticsLastTarget = "none";
        /// <summary>
        /// NaN compares unequal to every float, itself included, so an equality check against a
        /// newly computed value cannot match until a real number is stored.
        /// </summary>
        private float widthFov = float.NaN;
        private float zoomMathFov = float.NaN;
        private float perspectiveFov = float.NaN;
        private readonly HashSet<Renderer> firstPersonEquippedRenderers = new HashSet<Renderer>();
        private readonly HashSet<Renderer> firstPersonHeldRenderers = new HashSet<Renderer>();
        private readonly List<Renderer> firstPersonRendererQuery = new List<Renderer>(96);
        private readonly FirstPersonBodyMesh firstPersonBody = new FirstPersonBodyMesh();
        private readonly FirstPersonBodycam firstPersonBodycam = new FirstPersonBodycam();
        private readonly FirstPersonMotionBlurGuard firstPersonMotionBlur = new FirstPersonMotionBlurGuard();
        private readonly FirstPersonAnimationParameters firstPersonAnimationParameters = new FirstPersonAnimationParameters();
        private readonly FirstPersonRenderHeading firstPersonRenderHeading = new FirstPersonRenderHeading();
        private readonly CameraZoomHudProjection cameraZoomHudProjection = new CameraZoomHudProjection();
        private Vector3 firstPersonPresentationRootOffset = Vector3.zero;
        private Quaternion firstPersonPresentationBaseRotation = Quaternion.identity;
        private readonly FirstPersonWorldCollision firstPersonWorldCollision = new FirstPersonWorldCollision();
        private readonly CameraEnvironmentCull cameraEnvironmentCull = new CameraEnvironmentCull();
        private readonly Collider[] cameraEnvironmentHits = new Collider[128];
        private readonly List<Renderer> cameraEnvironmentRenderers = new List<Renderer>(64);
        private readonly Dictionary<Transform, Renderer[]> cameraEnvironmentRoots = new();
        private readonly RaycastHit[] cameraSurfaceContactHits = new RaycastHit[128];
        /// <summary>
        /// Sixteen struct slots. Default structs have Valid false and zeroed fields, so an
        /// untouched slot reads as not valid.
        /// </summary>
        private readonly AdvancedHeightBoundaryCacheEntry[] advancedHeightBoundaryCache = new AdvancedHeightBoundaryCacheEntry[16];
        private float advancedCameraContactOrbitLimit = 3f;
        private int advancedCameraRequestedOrbitFrame = -1;
        private int cameraRenderAnchorFrame = -1;
        private readonly object[] cameraRenderOffsetArguments = [null];
        private int nativeCollisionFrame = -1;
        private float nativeRecoveryClearSince = -1f;
        private int nativeResponseOriginFrame = -1;
        /// <summary>
        /// Thirty-two probe records, each starting with zero vectors, zero radius and Hit false.
        /// </summary>
        private readonly NativeCameraProbe[] nativeCameraProbes = new NativeCameraProbe[32];
        private int nativeCameraProbeFrame = -1;
        private int restStateFrame = -1;
        private readonly RaycastHit[] advancedCameraHits = new RaycastHit[64];
        private readonly RaycastHit[] outdoorVerticalCenterlineHits = new RaycastHit[24];
        private readonly Collider[] advancedCameraOverlap = new Collider[256];
        private readonly Collider[] cameraCollisionOverlap = new Collider[512];
        /// <summary>
        /// The largest overlap buffer, at 1024 colliders.
        /// </summary>
        private readonly Collider[] cameraCylinderOverlaps = new Collider[1024];
        /// <summary>
        /// -1f marks that no clear interval has started for the cylinder or collision-distance
        /// checks.
        /// </summary>
        private float cameraCylinderClearStartedAt = -1f;
        private float collisionDistanceClearStartedAt = -1f;
        private readonly AdvancedCameraShelterState advancedShelterState = new AdvancedCameraShelterState();
        private readonly AdvancedCameraTemporaryDisableState advancedCameraTemporaryDisableState = new AdvancedCameraTemporaryDisableState();
        private readonly CaveMapFeature caveMapFeature = new CaveMapFeature();
        private Quaternion cameraPositionPreviousRotation = Quaternion.identity;
        private int cameraPositionFrameStartFrame = -1;
        private readonly CameraCylinderContactDistance outdoorCylinderContactDistance = new CameraCylinderContactDistance();
        private int buildingHammerStateFrame = -1;
        private readonly CameraOverlayCanvas retainedOverlay = new CameraOverlayCanvas();
        private int runtimePlayerFrame = -1;
        /// <summary>
        /// Per-collider pass results with initial capacity 128. The frame and revision stamps below
        /// sit beside this cache.
        /// </summary>
        private readonly Dictionary<Collider, bool> collisionFilterPass = new Dictionary<Collider, bool>(128);
        private int collisionFilterFrame = -1;
        private int collisionFilterRevision = -1;
        private readonly List<Collider> centerColliderScratch = new List<Collider>(16);
        private int volumeGeometryRevision = -1;
        private int overlayRevision = -1;

        private static readonly string[] advancedHeightIgnoredObjectTokens =
        [
            "chest", "table", "workbench", "portal", "bed", "forge", "station", "torch", "sconce", "lantern",
            "brazier", "fireplace", "hearth", "candle", "lamp", "lightfixture", "arandela", "chandelier", "candelabra"
        ];

        /// <summary>
        /// An immutable snapshot of camera tuning. Each readonly field is computed once, by its
        /// initialiser, when an instance is constructed: it reads a Plugin config entry and clamps
        /// it. Revision records Plugin.RuntimeSettingsRevision at that moment, so comparing it with
        /// the current revision shows whether a held snapshot is older than the settings.
        /// </summary>
        private sealed class CameraRuntimeOptions
        {
            /// <summary>
            /// No snapshot yet. The field initialisers below read bound config entries, which do
            /// not exist before Awake, so the first RuntimeOptions read builds the real options.
            /// </summary>
            internal static readonly CameraRuntimeOptions Defaults = null;
            internal readonly int Revision = Plugin.RuntimeSettingsRevision;
            /// <summary>
            /// Values are clamped to 0.05–2. Example: a configured 0.01 becomes 0.05 and 3 becomes
            /// 2; a null entry yields DefaultShapeQueryInterval.
            /// </summary>
            internal readonly float QueryInterval = Plugin.CylinderCheckInterval != null
                ? Mathf.Clamp(Plugin.CylinderCheckInterval.Value, 0.05f, 2f)
                : DefaultShapeQueryInterval;

            /// <summary>
            /// Clamped to 0–2 with a 0.6 fallback. MovementDelay below uses 0.1–5 with a 0.5
            /// fallback, and RecoverySpeed uses 0.1–30 with a 20 fallback.
            /// </summary>
            internal readonly float RestoreDelay = Plugin.CylinderRestoreDelay != null
                ? Mathf.Clamp(Plugin.CylinderRestoreDelay.Value, 0f, 2f)
                : 0.6f;

            internal readonly float MovementDelay = Plugin.MovementLeavesOnlyActivationDelay != null
                ? Mathf.Clamp(Plugin.MovementLeavesOnlyActivationDelay.Value, 0.1f, 5f)
                : 0.5f;

            internal readonly float RecoverySpeed = Plugin.CameraCollisionRecoverySpeed != null
                ? Mathf.Clamp(Plugin.CameraCollisionRecoverySpeed.Value, 0.1f, 30f)
                : 20f;

            /// <summary>
            /// These five fields read .Value with no fallback branch. Their ranges are:
            /// ApexDistance 0–5, RearLength 0.5–30, WidthPercent 0–100, RearMultiplier 1–4 and
            /// GrowthExponent 1–6. Example: a RearMultiplier of 0.5 becomes 1.
            /// </summary>
            internal readonly float ApexDistance = Mathf.Clamp(Plugin.ConeCharacterDistance.Value, 0f, 5f);
            internal readonly float RearLength = Mathf.Clamp(Plugin.BackCylinderLength.Value, 0.5f, 30f);
            internal readonly float WidthPercent = Mathf.Clamp(Plugin.CylinderCameraWidthPercent.Value, 0f, 100f);
            internal readonly float RearMultiplier = Mathf.Clamp(Plugin.ConeRearRadiusMultiplier.Value, 1f, 4f);
            internal readonly float GrowthExponent = Mathf.Clamp(Plugin.ConeGrowthExponent.Value, 1f, 6f);
        }

        /// <summary>
        /// A debug record of a collider contact. The collider is fixed per record, while
        /// ContactPoint and SeenAt are writable, so an existing record can be refreshed in place.
        /// </summary>
        private sealed class CameraCollisionDebugContact
        {
            internal readonly Collider Collider;
            internal Vector3 ContactPoint;
            internal float SeenAt;

            internal CameraCollisionDebugContact(Collider collider, Vector3 contactPoint, float seenAt)
            {
                Collider = collider;
                ContactPoint = contactPoint;
                SeenAt = seenAt;
            }
        }

        /// <summary>
        /// Default is the first member and so has value 0, which is what an unassigned field of
        /// this enum holds.
        /// </summary>
        private enum CrosshairWeaponCategory
        {
            Default,
            Melee,
            Bow,
            Magic,
            Tools
        }

        private struct AdvancedHeightBoundaryCacheEntry
        {
            internal float X;
            internal float Z;
            internal float ReferenceHeight;
            internal float Height;
            internal float ExpiresAt;
            internal int CollisionMask;
            internal bool Floor;
            internal bool Valid;
        }

        private struct NativeCameraProbe
        {
            internal Vector3 Start;
            internal Vector3 End;
            internal Vector3 Contact;
            internal float Radius;
            internal bool Hit;
        }

        /// <summary>
        /// The three world axes right, up and forward, one entry each.
        /// </summary>
        private static readonly Vector3[] ColliderInteriorProbeAxes =
        [
            Vector3.right,
            Vector3.up,
            Vector3.forward
        ];

        /// <summary>
        /// A static readonly initialiser: CalculateFixedCameraCylinderRadius runs once when the
        /// type is initialised, and all instances share the result. Later changes to anything it
        /// reads do not update this value.
        /// </summary>
        private static readonly float fixedCameraCylinderRadius = CalculateFixedCameraCylinderRadius();
        private int freeLookInputFrame = -1;
        private Quaternion freeLookInitialRotation = Quaternion.identity;
        private int cameraZoomScrollFrame = -1;
        private int cameraZoomStateFrame = -1;
        private int zoomInputFrame = -1;
        /// <summary>
        /// Current and target magnification both start at 1, so they are equal and leave nothing to
        /// close at the start.
        /// </summary>
        private float cameraZoomMagnification = 1f;
        private float cameraZoomTargetMagnification = 1f;
        /// <summary>
        /// Both field-of-view values hold 65 until other values are stored.
        /// </summary>
        private float thirdPersonOriginalFov = 65f;
        private float firstPersonOriginalFov = 65f;
        private float zoomMathBetterArcheryMagnification = 1f;
    }
}
