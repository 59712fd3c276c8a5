/*
 * Fits the solid colliders of building-piece prefabs more closely to their visible opaque meshes,
 * and carries those fits over to pieces spawned in the world. Install hooks the object database's
 * Awake, which collects the Hammer's build pieces and builds one PrefabPlan per accepted prefab;
 * it also hooks several piece Awake and OnEnable methods, which look a spawned object up by its
 * prefab name. A spawned object gets a plan only if its network prefab hash and its hierarchy both
 * match. Each matched collider gets a ColliderEdit, which SetEnabled switches between original and
 * fitted shapes. All state lives in static collections, pruned of destroyed Unity objects and
 * cleared by RestoreAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace CameraCull
{
internal static class NativeConstructionColliders
{
    /// <summary>
    /// Keyed by the prefab asset itself, so a prefab is planned only once and ApplyNativePiece can
    /// skip the prefab when its own hooked Awake runs.
    /// </summary>
    private static readonly Dictionary<GameObject, PrefabPlan> prefabs = new Dictionary<GameObject, PrefabPlan>();
    /// <summary>
    /// Ordinal keys with any "(Clone)" suffix removed; the first prefab planned under a name wins,
    /// and later prefabs with the same name are skipped.
    /// </summary>
    private static readonly Dictionary<string, PrefabPlan> plansByName = new Dictionary<string, PrefabPlan>(StringComparer.Ordinal);
    /// <summary>
    /// One ColliderEdit per live collider instance; SetEnabled and RestoreAll walk this map to
    /// switch every applied fit.
    /// </summary>
    private static readonly Dictionary<Collider, ColliderEdit> editedColliders = new Dictionary<Collider, ColliderEdit>();
    /// <summary>
    /// Spawned roots that already received their plan, so the several hooked Awake and OnEnable
    /// calls on one object apply it only once.
    /// </summary>
    private static readonly Dictionary<GameObject, PrefabPlan> pieces = new Dictionary<GameObject, PrefabPlan>();
    /// <summary>
    /// Scratch lists reused by PruneDestroyedColliders, because entries cannot be removed from a
    /// dictionary while it is being enumerated.
    /// </summary>
    private static readonly List<Collider> deadColliders = new List<Collider>();
    private static readonly List<GameObject> deadPieces = new List<GameObject>();
    /// <summary>
    /// Every mesh this class creates (baked skinned poses, readable copies and fitted envelopes) is
    /// recorded here so RestoreAll can destroy them.
    /// </summary>
    private static readonly List<Mesh> generatedMeshes = new List<Mesh>();
    /// <summary>
    /// Caches the vertex array of each readable mesh, so a mesh shared by many renderers has its
    /// vertices copied out only once.
    /// </summary>
    private static readonly Dictionary<Mesh, Vector3[]> meshVertices = new Dictionary<Mesh, Vector3[]>();
    /// <summary>
    /// Maps a non-readable source mesh to its readable copy; a source is never copied twice.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> readableMeshes = new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// Per prefab root, the container's "open" object when it is inactive by default, or null;
    /// filled lazily by IsNonBodyBranch.
    /// </summary>
    private static readonly Dictionary<Transform, Transform> inactiveContainerOpen = new Dictionary<Transform, Transform>();
    private static readonly HashSet<string> stairPieces = new HashSet<string>(StringComparer.Ordinal) { "ashwood_stair", "blackmarble_stair", "piece_dvergr_spiralstair", "piece_dvergr_spiralstair_right", "piece_grausten_stonestair", "stone_stair", "wood_stair", "wood_stepladder" };
    /// <summary>
    /// Local-space distance within which two box faces count as lying on the same plane.
    /// </summary>
    private const float GeometryTolerance = 0.002f;
    /// <summary>
    /// World-space cap on how far any face, radius or capsule end may move outward, so for example
    /// a fit never grows a wall by more than half a unit on one side.
    /// </summary>
    private const float MaximumFaceGrowth = 0.5f;
    /// <summary>
    /// Upper bound on vertices fed into one combined mesh-collider envelope; BuildMeshEnvelope
    /// gives up on that collider past this.
    /// </summary>
    private const int MaximumCombinedVertices = 200000;
    /// <summary>
    /// Starts false, so plans are recorded on spawned pieces but take effect only after
    /// SetEnabled(true).
    /// </summary>
    private static bool enabled;
    private static bool installed;
    /// <summary>
    /// Reflected members filled by CacheNetworkIdentity. If getViewZdo, getZdoPrefab or
    /// nativeStableHash stays null, IsNativeWorldPiece rejects every object and plans carry a hash
    /// of 0.
    /// </summary>
    private static Type nativeViewType;
    private static MethodInfo getViewZdo;
    private static MethodInfo getZdoPrefab;
    private static Func<string, int> nativeStableHash;

    /// <summary>
    /// Runs once per install; the installed flag makes repeat calls do nothing until RestoreAll
    /// clears it.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (installed || harmony == null)
            return;

        installed = true;
        // Must come before any capture, because BuildPlan stores nativeStableHash of the prefab
        // name in each plan and IsNativeWorldPiece later compares against it.
        CacheNetworkIdentity();

        // A prefix with priority 800 on the database Awake, so it runs ahead of lower-priority
        // prefixes, while the piece hooks below are postfixes that run after the component's own
        // Awake or OnEnable.
        Patch(harmony, "ObjectDB", "Awake", "CaptureNativePrefabs", true, 800);
        // The same callback hangs off several components' Awake and OnEnable, so a piece is caught
        // whichever of them fires first; the pieces map turns the later calls into no-ops.
        Patch(harmony, "Piece", "Awake", "ApplyNativePiece", false, 0);
        Patch(harmony, "WearNTear", "Awake", "ApplyNativePiece", false, 0);
        Patch(harmony, "WearNTear", "OnEnable", "ApplyNativePiece", false, 0);
        Patch(harmony, "ZNetView", "Awake", "ApplyNativePiece", false, 0);

        // When the database already exists at install time, its Awake has passed, so the capture
        // runs directly on the instance found through whichever of the listed member names exists
        // first.
        Type databaseType = AccessTools.TypeByName("ObjectDB");
        if (databaseType != null)
        {
            object database = ReadMember(databaseType, null, "m_instance", "instance", "s_instance");
            if (database != null)
                CaptureNativePrefabs(database);
        }
    }

    /// <summary>
    /// Looks up the type and a method declared on that type by name, and quietly skips the patch
    /// when either is absent. The callback is found by name among this class's static methods, and
    /// the priority is applied to the hook.
    /// </summary>
    private static void Patch(Harmony harmony, string typeName, string methodName, string callback, bool prefix, int priority)
    {
        Type type = AccessTools.TypeByName(typeName);
        MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(type, methodName);
        if (method == null)
            return;

        HarmonyMethod hook = new HarmonyMethod(typeof(NativeConstructionColliders).GetMethod(callback, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)) { priority = priority };
        if (prefix)
            harmony.Patch(method, hook);
        else
            harmony.Patch(method, null, hook);
    }

    /// <summary>
    /// Harmony binds the patched instance to __instance. Each build piece is planned at most once.
    /// A piece is skipped when it is not a live GameObject, is already known, is rejected by
    /// NativeConstructionManifest, or shares a planned name. A failure while planning one prefab is
    /// reported and skips only that prefab, and the outer catch keeps the hooked Awake from
    /// failing.
    /// </summary>
    public static void CaptureNativePrefabs(object __instance)
    {
        try
        {
            IEnumerable pieceList = FindHammerPieces(__instance);
            if (pieceList == null)
                return;

            foreach (object value in pieceList)
            {
                // The Unity bool conversion rejects destroyed objects as well as null.
                if (!(value is GameObject prefab) || !prefab || prefabs.ContainsKey(prefab) || !NativeConstructionManifest.Matches(prefab))
                    continue;

                string prefabName = GetPrefabName(prefab.name);
                if (plansByName.ContainsKey(prefabName))
                    continue;

                PrefabPlan plan;
                try { plan = BuildPlan(prefab, prefabName); }
                catch (Exception exception) { Plugin.Report(exception); continue; }
                if (plan == null)
                    continue;

                prefabs.Add(prefab, plan);
                plansByName.Add(prefabName, plan);
                Plugin.Debug("Native construction collider fit " + prefabName + ": " + plan.Edits.Length + " corrected, " + plan.UnchangedCount + " already fitted, " + plan.UnsupportedCount + " preserved unsupported colliders.");
            }
            // Capture runs rarely, so it is a convenient point to drop map entries for objects
            // destroyed since the last pass.
            PruneDestroyedColliders();
        }
        catch (Exception exception) { Plugin.Report(exception); }
    }

    /// <summary>
    /// Receives the hooked component and treats its GameObject as the piece root. It strips
    /// "(Clone)" to find a plan, for example "stone_stair(Clone)" becomes "stone_stair". The plan
    /// is applied only when the object is a networked world instance of that prefab and its
    /// hierarchy still matches what was planned.
    /// </summary>
    public static void ApplyNativePiece(object __instance)
    {
        if (!(__instance is Component component) || !component)
            return;

        GameObject root = component.gameObject;
        // Prefab assets are excluded so their own colliders are never edited, and roots already in
        // pieces are not processed again.
        if (prefabs.ContainsKey(root) || pieces.ContainsKey(root))
            return;

        PrefabPlan plan;
        if (!plansByName.TryGetValue(GetPrefabName(root.name), out plan))
            return;

        try
        {
            if (IsNativeWorldPiece(root, plan) && plan.Matches(root))
            {
                ApplyPlan(root, plan);
                pieces.Add(root, plan);
                // The mask prunes on every 256th recorded piece, for example at counts 256 and
                // 512, which bounds map growth without scanning on every spawn.
                if ((pieces.Count & 255) == 0)
                    PruneDestroyedColliders();
            }
        }
        catch (Exception exception) { Plugin.Report(exception); }
    }

    /// <summary>
    /// Returns early when the value is unchanged. Otherwise it prunes first so only live colliders
    /// are touched, then pushes every tracked collider to its fitted or original shape; Apply and
    /// Restore each refuse colliders that were changed by something else.
    /// </summary>
    internal static void SetEnabled(bool value)
    {
        if (enabled == value)
            return;

        enabled = value;
        PruneDestroyedColliders();
        foreach (KeyValuePair<Collider, ColliderEdit> edit in editedColliders)
        {
            if (!edit.Key)
                continue;
            if (enabled)
                edit.Value.Apply();
            else
                edit.Value.Restore();
        }
    }

    /// <summary>
    /// Resolves the network view, ZDO and string-hash types by name, and returns before binding any
    /// method unless each comes from the expected assembly, so same-named types elsewhere are
    /// ignored.
    /// </summary>
    private static void CacheNetworkIdentity()
    {
        nativeViewType = AccessTools.TypeByName("ZNetView");
        Type zdoType = AccessTools.TypeByName("ZDO");
        Type utilityType = AccessTools.TypeByName("StringExtensionMethods");
        if (nativeViewType == null || zdoType == null || utilityType == null ||
            nativeViewType.Assembly.GetName().Name != "assembly_valheim" ||
            zdoType.Assembly.GetName().Name != "assembly_valheim" ||
            utilityType.Assembly.GetName().Name != "assembly_utils")
            return;

        getViewZdo = AccessTools.Method(nativeViewType, "GetZDO", Type.EmptyTypes);
        getZdoPrefab = AccessTools.Method(zdoType, "GetPrefab", Type.EmptyTypes);
        MethodInfo compute = AccessTools.Method(utilityType, "GetStableHashCode", new Type[] { typeof(string) });
        // The delegate is created only for a static string-to-int method, which keeps
        // Delegate.CreateDelegate from failing on a different signature.
        if (compute != null && compute.IsStatic && compute.ReturnType == typeof(int))
            nativeStableHash = (Func<string, int>)Delegate.CreateDelegate(typeof(Func<string, int>), compute);
    }

    /// <summary>
    /// The scene check rejects prefab assets and other objects outside a loaded scene. A matching
    /// network object must then report a ZDO whose prefab hash equals the hash stored in the plan,
    /// so an object that only shares the name is not treated as that prefab.
    /// </summary>
    private static bool IsNativeWorldPiece(GameObject root, PrefabPlan plan)
    {
        if (!root.scene.IsValid() || nativeViewType == null || getViewZdo == null || getZdoPrefab == null || nativeStableHash == null)
            return false;

        Component view = root.GetComponent(nativeViewType);
        if (!view)
            return false;

        object zdo = getViewZdo.Invoke(view, null);
        // The pattern match unboxes the reflected return value and fails when GetPrefab returns
        // anything other than an int.
        return zdo != null && getZdoPrefab.Invoke(zdo, null) is int actual && actual == plan.NativeHash;
    }

    /// <summary>
    /// Clears enabled first so pieces spawned during or after this call are not refitted. Edits are
    /// restored before generated meshes are destroyed, so mesh colliders get their original meshes
    /// back first. Every cache is then emptied and installed is reset, which lets Install run
    /// again.
    /// </summary>
    internal static void RestoreAll()
    {
        enabled = false;
        PruneDestroyedColliders();
        foreach (KeyValuePair<Collider, ColliderEdit> edit in editedColliders)
            if (edit.Key)
                edit.Value.Restore();
        foreach (Mesh mesh in generatedMeshes)
            if (mesh)
                UnityEngine.Object.Destroy(mesh);
        generatedMeshes.Clear();
        meshVertices.Clear();
        readableMeshes.Clear();
        inactiveContainerOpen.Clear();
        editedColliders.Clear();
        pieces.Clear();
        prefabs.Clear();
        plansByName.Clear();
        installed = false;
    }

    /// <summary>
    /// Finds the first item named exactly "Hammer" with an ItemDrop from the game assembly. It
    /// follows m_itemData, m_shared, m_buildPieces and m_pieces by reflection and returns the first
    /// ItemDrop's result even when that chain ends in null.
    /// </summary>
    private static IEnumerable FindHammerPieces(object database)
    {
        IEnumerable items = database == null ? null : ReadMember(database.GetType(), database, "m_items") as IEnumerable;
        if (items == null)
            return null;

        foreach (object value in items)
        {
            if (!(value is GameObject item) || !item || item.name != "Hammer")
                continue;

            foreach (Component component in item.GetComponents<Component>())
            {
                if (!component || component.GetType().Name != "ItemDrop" || component.GetType().Assembly.GetName().Name != "assembly_valheim")
                    continue;

                object itemData = ReadMember(component.GetType(), component, "m_itemData");
                object shared = itemData == null ? null : ReadMember(itemData.GetType(), itemData, "m_shared");
                object buildPieces = shared == null ? null : ReadMember(shared.GetType(), shared, "m_buildPieces");
                return buildPieces == null ? null : ReadMember(buildPieces.GetType(), buildPieces, "m_pieces") as IEnumerable;
            }
        }
        return null;
    }

    /// <summary>
    /// For each candidate name in order, a field wins over a property, and indexed properties are
    /// skipped. The first hit's value is returned, so a member holding null and a missing member
    /// both yield null.
    /// </summary>
    private static object ReadMember(Type type, object instance, params string[] names)
    {
        for (int index = 0; index < names.Length; index++)
        {
            FieldInfo field = type.GetField(names[index], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
                return field.GetValue(instance);

            PropertyInfo property = type.GetProperty(names[index], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.GetIndexParameters().Length == 0)
                return property.GetValue(instance, null);
        }
        return null;
    }

    /// <summary>
    /// Removes one trailing "(Clone)" only, so "a(Clone)(Clone)" becomes "a(Clone)"; null and names
    /// without the suffix pass through unchanged.
    /// </summary>
    private static string GetPrefabName(string name)
    {
        return name == null || !name.EndsWith("(Clone)", StringComparison.Ordinal) ? name : name.Substring(0, name.Length - "(Clone)".Length);
    }

    /// <summary>
    /// Returns null for prefabs carrying a Ship component or having no opaque body meshes.
    /// Otherwise each enabled, non-trigger collider outside snow, destruction, blocker or
    /// open-container branches is fitted by type against the meshes assigned to it. Each collider
    /// is then counted as edited, already fitted or unsupported. Every collider, including triggers
    /// and disabled ones, is still recorded in the plan for hierarchy matching.
    /// </summary>
    private static PrefabPlan BuildPlan(GameObject prefab, string name)
    {
        foreach (Component component in prefab.GetComponents<Component>())
        {
            if (!component || component.GetType().Name != "Ship" || component.GetType().Assembly.GetName().Name != "assembly_valheim")
                continue;

            return null;
        }

        WearStates wearStates = GetWearStates(prefab.transform);
        Collider[] allColliders = prefab.GetComponentsInChildren<Collider>(true);
        MeshFilter[] meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
        List<BodyMesh> body = GetBodyMeshes(prefab, meshFilters);
        if (body.Count == 0)
            return null;

        List<Collider> colliders = new List<Collider>();
        foreach (Collider collider in allColliders)
            if (collider && collider.enabled && !collider.isTrigger && !IsNonBodyBranch(prefab.transform, collider.transform))
                colliders.Add(collider);
        // Part assignment must run before the loop, because every branch below reads the points
        // and triangle groups it distributes.
        List<PartGeometry> parts = BuildPartAssignments(prefab.transform, colliders, body, wearStates);

        List<ColliderPlan> edits = new List<ColliderPlan>();
        int unchanged = 0;
        int unsupported = 0;
        foreach (Collider collider in colliders)
        {
            // Box colliders take one of three fits: the point-based assigned fit, the assigned fit
            // when a visual fit would push an exterior face too far, or the visual fit of their
            // exterior faces.
            if (collider is BoxCollider box)
            {
                PartGeometry part = FindPart(parts, box);
                // The compatible parts and body share the box's door motion and wear state, so for
                // example a broken-state mesh never widens an intact-state box.
                List<PartGeometry> partColliders = GetCompatibleParts(part, parts, wearStates);
                List<BodyMesh> partBody = GetCompatibleBody(part, body, wearStates, name);
                List<BodyMesh> ownedBodyMeshes = GetOwnedBodyMeshes(box, partBody, partColliders);
                // Set when some body meshes hang at or below this box's transform and no other
                // compatible collider sits there, so the box fits to those meshes alone; a box on
                // the prefab root is excluded because the whole body hangs below it.
                bool bodyOwnsWhole = ownedBodyMeshes.Count > 0 && box.transform != prefab.transform;
                Bounds union = new Bounds(box.center, box.size);
                // The union of all compatible box colliders, expressed in this box's local space,
                // tells which faces lie on the outside of the assembly. When bodyOwnsWhole is set,
                // the union stays the box's own bounds. useAssignedFit is set when no union exists,
                // because a compatible part is not a box or is not axis-aligned with this one. In
                // that case the box falls back to the point-based assigned fit.
                bool useAssignedFit = !bodyOwnsWhole && !TryGetBoxUnion(box, partColliders, out union);
                // A single compatible collider gives no union to tell inside faces from outside
                // ones, so unless the manifest marks the piece solid or non-structural, the
                // point-based fit is used.
                if (!bodyOwnsWhole && partColliders.Count == 1 && !NativeConstructionManifest.IsSolidBoxPiece(name) && !NativeConstructionManifest.IsNonStructuralPiece(name))
                    useAssignedFit = true;
                if (useAssignedFit)
                {
                    if (!TryFitAssignedBox(part, parts, name, out Bounds assigned))
                    {
                        unsupported++;
                        continue;
                    }
                    if (Close(box.center, assigned.center) && Close(box.size, assigned.size))
                        unchanged++;
                    else
                        edits.Add(ColliderPlan.ForBox(prefab.transform, box, assigned));
                    continue;
                }

                Bounds visualBounds;
                // Bounds of the chosen meshes' vertices, or of their mesh bounds when vertices
                // were unavailable, expressed in the box's local space.
                if (!TryGetVisualBounds(box.transform, bodyOwnsWhole ? ownedBodyMeshes : partBody, out visualBounds))
                {
                    unsupported++;
                    continue;
                }

                Bounds original = new Bounds(box.center, box.size);
                Vector3 visualMinimum = original.min;
                Vector3 visualMaximum = original.max;
                Vector3 scale = box.transform.lossyScale;
                bool exposedExteriorFace = false;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Converts the world cap to this axis's local units; for example a lossy scale
                    // of 2 allows 0.25 local units of growth.
                    float maxLocalGrowth = MaximumFaceGrowth / Mathf.Max(0.0001f, Mathf.Abs(scale[axis]));
                    // A face is exterior when it lies on the union's boundary. It is flagged when
                    // the visuals reach past it by more than the cap; for example original max 1,
                    // union max 1, visual max 1.4 and a cap of 0.25 gives 0.4 > 0.25.
                    bool pointsOutward = Mathf.Abs(original.min[axis] - union.min[axis]) <= GeometryTolerance && original.min[axis] - visualBounds.min[axis] > maxLocalGrowth ||
                                         Mathf.Abs(original.max[axis] - union.max[axis]) <= GeometryTolerance && visualBounds.max[axis] - original.max[axis] > maxLocalGrowth;
                    exposedExteriorFace |= pointsOutward;
                    float expandedMinimum, expandedMaximum;
                    // The expanded extents from the shared geometry helper become this axis of the
                    // visual fit.
                    NativeConstructionFitGeometry.ExpandExteriorAxis(original.min[axis], original.max[axis], union.min[axis], union.max[axis], visualBounds.min[axis], visualBounds.max[axis], GeometryTolerance, maxLocalGrowth, out expandedMinimum, out expandedMaximum);
                    visualMinimum[axis] = expandedMinimum;
                    visualMaximum[axis] = expandedMaximum;
                }

                // A single over-limit exterior face sends the whole box to the point-based fit
                // instead of a partial visual stretch.
                if (exposedExteriorFace)
                {
                    if (!TryFitAssignedBox(part, parts, name, out Bounds fitted))
                    {
                        unsupported++;
                        continue;
                    }
                    if (Close(box.center, fitted.center) && Close(box.size, fitted.size))
                        unchanged++;
                    else
                        edits.Add(ColliderPlan.ForBox(prefab.transform, box, fitted));
                    continue;
                }

                Bounds visualFit = new Bounds((visualMinimum + visualMaximum) * 0.5f, visualMaximum - visualMinimum);
                // Close allows a squared offset of 1e-8, that is a distance of up to 0.0001,
                // before a change counts as an edit.
                if (Close(original.center, visualFit.center) && Close(original.size, visualFit.size))
                    unchanged++;
                else
                    edits.Add(ColliderPlan.ForBox(prefab.transform, box, visualFit));
                continue;
            }

            // Mesh colliders need a shared mesh, and non-convex ones are taken only when no
            // rigidbody is attached. A null envelope with unsupportedMesh false means there was
            // nothing to add, and counts as already fitted.
            if (collider is MeshCollider mesh && mesh.sharedMesh && (mesh.convex || !mesh.attachedRigidbody))
            {
                Mesh fitted = BuildMeshEnvelope(mesh, body, colliders.Count, out bool unsupportedMesh, FindPart(parts, collider));
                if (fitted)
                    edits.Add(ColliderPlan.ForMesh(prefab.transform, mesh, fitted));
                else if (unsupportedMesh)
                    unsupported++;
                else
                    unchanged++;
            }
            else if (collider is SphereCollider sphere)
            {
                // Part points are stored in the collider's local space, so they are mapped back to
                // world space before measuring from the sphere's world center.
                PartGeometry part = FindPart(parts, collider);
                if (part.Points.Count == 0)
                {
                    unsupported++;
                    continue;
                }

                float radius = sphere.radius;
                float largest = Mathf.Max(part.Scale.x, Mathf.Max(part.Scale.y, part.Scale.z));
                Vector3 world = part.Matrix.MultiplyPoint3x4(sphere.center);
                foreach (Vector3 point in part.Points)
                {
                    // requiredRadius holds the radius needed in the sphere's local units: the world
                    // distance divided by the largest axis scale. For example, a distance of 3
                    // with a largest scale of 2 gives 1.5.
                    float requiredRadius = (part.Matrix.MultiplyPoint3x4(point) - world).magnitude / Mathf.Max(0.0001f, largest);
                    // Growth is judged in world units: with radius 1 and largest scale 2, a
                    // required 1.2 adds 0.4 and is accepted, while 1.3 adds 0.6 and that point is
                    // ignored rather than failing the sphere.
                    if ((requiredRadius - sphere.radius) * largest <= MaximumFaceGrowth)
                        radius = Mathf.Max(radius, requiredRadius);
                }
                // Changes below 0.0001 local units count as already fitted.
                if (Math.Abs(radius - sphere.radius) <= 0.0001f)
                    unchanged++;
                else
                    edits.Add(ColliderPlan.ForSphere(prefab.transform, sphere, radius));
            }
            else if (collider is CapsuleCollider capsule)
            {
                PartGeometry part = FindPart(parts, collider);
                if (part.Points.Count == 0)
                {
                    unsupported++;
                    continue;
                }

                int direction = capsule.direction;
                // The two axes perpendicular to the capsule axis; for direction 1 (Y) they are 0
                // and 2.
                int radialA = (direction + 1) % 3;
                int radialB = (direction + 2) % 3;
                float radius = capsule.radius;
                float largest = Mathf.Max(part.Scale[radialA], part.Scale[radialB]);
                foreach (Vector3 point in part.Points)
                {
                    Vector3 delta = point - capsule.center;
                    // Only the perpendicular offset counts here, scaled to world units per axis
                    // and divided by the larger radial scale, so the radius stays in the capsule's
                    // local units.
                    float requiredRadius = Mathf.Sqrt(delta[radialA] * delta[radialA] * part.Scale[radialA] * part.Scale[radialA] + delta[radialB] * delta[radialB] * part.Scale[radialB] * part.Scale[radialB]) / Mathf.Max(0.0001f, largest);
                    if ((requiredRadius - capsule.radius) * largest <= MaximumFaceGrowth)
                        radius = Mathf.Max(radius, requiredRadius);
                }

                float largestRadial = Mathf.Max(part.Scale[radialA], part.Scale[radialB]);
                // A capsule is never shorter than its diameter; for example radius 0.5 with radial
                // and axial scales of 1 gives at least height 1.
                float fittedHeight = Mathf.Max(capsule.height, 2f * radius * largestRadial / Mathf.Max(0.0001f, part.Scale[direction]));
                foreach (Vector3 point in part.Points)
                {
                    Vector3 delta = point - capsule.center;
                    float requiredRadial = radius * largestRadial;
                    // How far along the axis the point lies beyond the point where the end cap
                    // still reaches at its radial distance. With world radius 0.5, a point 0.3
                    // off-axis and 1.0 along it gives 1.0 - sqrt(0.25 - 0.09) = 0.6, hence a
                    // required height of 2 × (0.5 + 0.6) = 2.2 at scale 1.
                    float requiredAxial = Mathf.Max(0f, Mathf.Abs(delta[direction] * part.Scale[direction]) - Mathf.Sqrt(Mathf.Max(0f, requiredRadial * requiredRadial - (delta[radialA] * delta[radialA] * part.Scale[radialA] * part.Scale[radialA] + delta[radialB] * delta[radialB] * part.Scale[radialB] * part.Scale[radialB]))));
                    float requiredHeight = 2f * (requiredRadial + requiredAxial) / Mathf.Max(0.0001f, part.Scale[direction]);
                    // Height growth is halved before comparing with the cap, because it is shared
                    // between the two capsule ends.
                    if ((requiredHeight - capsule.height) * part.Scale[direction] * 0.5f <= MaximumFaceGrowth)
                        fittedHeight = Mathf.Max(fittedHeight, requiredHeight);
                }
                float heightIncrease = fittedHeight - capsule.height;
                // The radius-driven minimum height can alone exceed the cap; such capsules are
                // counted unsupported and left untouched.
                if (heightIncrease * part.Scale[direction] * 0.5f > MaximumFaceGrowth)
                    unsupported++;
                else if (Math.Abs(radius - capsule.radius) <= 0.0001f && Math.Abs(fittedHeight - capsule.height) <= 0.0001f)
                    unchanged++;
                else
                    edits.Add(ColliderPlan.ForCapsule(prefab.transform, capsule, radius, fittedHeight));
            }
            else
                unsupported++;
        }

        // The hash of the stripped name is what IsNativeWorldPiece compares against a spawned
        // object's ZDO prefab; 0 when no hash delegate was bound.
        return new PrefabPlan(prefab.transform, allColliders, meshFilters, edits.ToArray(), unchanged, unsupported, nativeStableHash == null ? 0 : nativeStableHash(name));
    }
    /// <summary>
    /// Forwards its arguments unchanged to NativeConstructionFitGeometry.ExpandExteriorAxis.
    /// </summary>
    internal static void ExpandExteriorAxis(float originalMin, float originalMax, float unionMin, float unionMax, float visualMin, float visualMax, float tolerance, float maximumGrowth, out float fittedMin, out float fittedMax)
    {
        NativeConstructionFitGeometry.ExpandExteriorAxis(originalMin, originalMax, unionMin, unionMax, visualMin, visualMax, tolerance, maximumGrowth, out fittedMin, out fittedMax);
    }

    /// <summary>
    /// True only for values that are neither NaN nor infinite; vertex transforms with such values
    /// are dropped rather than stretching bounds.
    /// </summary>
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

    /// <summary>
    /// Forwards unchanged to NativeConstructionFitGeometry.ExpandAssignedFace; TryFitAssignedBox
    /// calls it per point and axis.
    /// </summary>
    internal static void ExpandAssignedFace(float normal, float tangent0, float tangent1, float minimum, float maximum, float tangentMin0, float tangentMax0, float tangentMin1, float tangentMax1, float maximumGrowth, bool allowMin, bool allowMax, ref float fittedMin, ref float fittedMax)
    {
        NativeConstructionFitGeometry.ExpandAssignedFace(normal, tangent0, tangent1, minimum, maximum, tangentMin0, tangentMax0, tangentMin1, tangentMax1, maximumGrowth, allowMin, allowMax, ref fittedMin, ref fittedMax);
    }

    /// <summary>
    /// Builds one PartGeometry per collider, in collider order, and merges equivalent colliders
    /// into shared group ids. It then gives each body mesh a motion root, a wear state and an
    /// optional preferred group, and distributes vertices into the parts' Points and triangles into
    /// per-group index lists by nearest group.
    /// </summary>
    private static List<PartGeometry> BuildPartAssignments(Transform root, List<Collider> colliders, List<BodyMesh> body, WearStates states)
    {
        List<PartGeometry> parts = new List<PartGeometry>();
        foreach (Collider collider in colliders)
            parts.Add(new PartGeometry(root, collider, states));
        // A mesh collider on the same transform as an LOD renderer is tied to that LOD group, so
        // colliders for different LOD meshes of one group can still count as equivalent.
        foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = group.GetLODs();
            for (int lod = 0; lod < levels.Length; lod++)
                foreach (Renderer renderer in levels[lod].renderers)
                    if (renderer)
                        foreach (PartGeometry part in parts)
                            if (part.Collider is MeshCollider && part.Collider.transform == renderer.transform)
                                part.LodGroup = group;
        }

        // Each part takes the group of the first earlier equivalent part, else its own index; for
        // example if parts 0 and 2 are equivalent, groups are 0, 1, 0.
        for (int index = 0; index < parts.Count; index++)
        {
            parts[index].Group = index;
            for (int earlier = 0; earlier < index; earlier++)
                if (EquivalentParts(parts[index], parts[earlier]))
                {
                    parts[index].Group = parts[earlier].Group;
                    break;
                }
        }

        foreach (BodyMesh mesh in body)
        {
            mesh.Motion = FindDoorMotion(root, mesh.Transform);
            mesh.State = FindWearState(mesh.Transform, states);
            mesh.Preferred = -1;
            // The preferred group is the first part whose collider is on the mesh's transform or
            // an ancestor and which has no rival of another group at or under that collider;
            // NearestPart then considers only that group for this mesh.
            for (int index = 0; index < parts.Count; index++)
            {
                PartGeometry part = parts[index];
                if (part.Motion != mesh.Motion || !StateCanOwn(part.State, mesh.State))
                    continue;
                if (mesh.Transform != part.Collider.transform && !mesh.Transform.IsChildOf(part.Collider.transform))
                    continue;
                bool nestedRival = false;
                foreach (PartGeometry rival in parts)
                    if (rival != part && rival.Group != part.Group && StateCanOwn(rival.State, mesh.State) && (rival.Collider.transform == part.Collider.transform || rival.Collider.transform.IsChildOf(part.Collider.transform)))
                        nestedRival = true;
                if (!nestedRival)
                {
                    mesh.Preferred = part.Group;
                    break;
                }
            }
            // Each finite vertex goes, in local space, to every part of its nearest group, so
            // equivalent colliders all see the same points.
            if (mesh.Vertices != null)
                foreach (Vector3 local in mesh.Vertices)
                {
                    Vector3 world = mesh.Matrix.MultiplyPoint3x4(local);
                    int group = NearestPart(parts, mesh, world);
                    if (group < 0)
                        continue;
                    foreach (PartGeometry part in parts)
                        if (part.Group == group)
                            part.Points.Add(part.Inverse.MultiplyPoint3x4(world));
                }
            // Triangles are assigned by their centroid's nearest group. Their indices stay in the
            // full vertex array's numbering so BuildMeshEnvelope can rebuild them per group; this
            // needs AllVertices, so only readable meshes get triangle groups.
            if (mesh.AllVertices != null)
            {
                mesh.Triangles = new Dictionary<int, List<int>>();
                foreach (int subMeshIndex in mesh.SubMeshes)
                {
                    int[] triangles = mesh.Mesh.GetTriangles(subMeshIndex);
                    for (int triangle = 0; triangle + 2 < triangles.Length; triangle += 3)
                    {
                        int first = triangles[triangle];
                        int second = triangles[triangle + 1];
                        int third = triangles[triangle + 2];
                        Vector3 centroid = mesh.Matrix.MultiplyPoint3x4((mesh.AllVertices[first] + mesh.AllVertices[second] + mesh.AllVertices[third]) / 3f);
                        int group = NearestPart(parts, mesh, centroid);
                        if (group < 0)
                            continue;
                        List<int> owned;
                        if (!mesh.Triangles.TryGetValue(group, out owned))
                            mesh.Triangles.Add(group, owned = new List<int>());
                        owned.Add(first);
                        owned.Add(second);
                        owned.Add(third);
                    }
                }
            }
        }
        return parts;
    }

    /// <summary>
    /// Returns the group whose surface is nearest to the world point, or -1. The starting bound
    /// 0.250001 is a squared distance, so points farther than about 0.5 units from every compatible
    /// collider are unowned. Distances within 1e-6 from two different groups count as a tie and
    /// also return -1, so ambiguous points own nothing.
    /// </summary>
    private static int NearestPart(List<PartGeometry> parts, BodyMesh body, Vector3 world)
    {
        if (!Finite(world.x) || !Finite(world.y) || !Finite(world.z))
            return -1;

        float bestDistance = 0.250001f;
        int best = -1;
        bool tie = false;
        foreach (PartGeometry part in parts)
        {
            if (part.Motion != body.Motion || !StateCanOwn(part.State, body.State) ||
                (body.Preferred >= 0 && part.Group != body.Preferred))
                continue;
            float distance = part.DistanceSquared(world);
            if (distance < bestDistance - 0.000001f)
            {
                bestDistance = distance;
                best = part.Group;
                tie = false;
            }
            else if (Math.Abs(distance - bestDistance) <= 0.000001f && best >= 0 && part.Group != best)
                tie = true;
        }
        return tie ? -1 : best;
    }

    /// <summary>
    /// Two parts are equivalent only with the same collider type, door motion and wear state. Mesh
    /// colliders also need equal convexity and placement plus the same mesh or LOD group, while
    /// spheres and capsules compare world center, radius, segment and axis; a capsule axis may
    /// point either way. Boxes and other types compare world corners, each corner of the first
    /// needing a match in the second.
    /// </summary>
    private static bool EquivalentParts(PartGeometry first, PartGeometry second)
    {
        if (first.Collider.GetType() != second.Collider.GetType() || first.Motion != second.Motion || first.State != second.State)
            return false;
        if (first.Collider is MeshCollider firstMesh && second.Collider is MeshCollider secondMesh)
            return firstMesh.convex == secondMesh.convex && MatrixEqual(first.Matrix, second.Matrix) && (firstMesh.sharedMesh == secondMesh.sharedMesh || first.LodGroup && first.LodGroup == second.LodGroup);
        if (first.Collider is SphereCollider)
            return Close(first.Center, second.Center) && Math.Abs(first.WorldRadius - second.WorldRadius) <= 0.0001f;
        if (first.Collider is CapsuleCollider)
            return Close(first.Center, second.Center) && Math.Abs(first.WorldRadius - second.WorldRadius) <= 0.0001f && Math.Abs(first.HalfLine - second.HalfLine) <= 0.0001f && Mathf.Abs(Vector3.Dot(first.Axis, second.Axis)) >= 0.99999f;
        foreach (Vector3 point in first.Corners)
        {
            bool found = false;
            foreach (Vector3 other in second.Corners)
                if (Close(point, other)) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }

    /// <summary>
    /// Linear search that returns null for an unknown collider; in BuildPlan every filtered
    /// collider has a part, since parts are built from that same list.
    /// </summary>
    private static PartGeometry FindPart(List<PartGeometry> parts, Collider collider)
    {
        foreach (PartGeometry part in parts)
            if (part.Collider == collider)
                return part;
        return null;
    }

    /// <summary>
    /// Reads the new, worn and broken state objects from the first WearNTear component of the game
    /// assembly. It keeps only those on the root or under it, without duplicates, and marks the new
    /// one as Intact; a prefab without that component yields an empty set.
    /// </summary>
    private static WearStates GetWearStates(Transform root)
    {
        WearStates states = new WearStates();
        foreach (Component component in root.GetComponents<Component>())
        {
            if (!component || component.GetType().Name != "WearNTear" || component.GetType().Assembly.GetName().Name != "assembly_valheim")
                continue;

            foreach (string name in new[] { "m_new", "m_worn", "m_broken" })
            {
                GameObject state = ReadMember(component.GetType(), component, name) as GameObject;
                if (!state || (state.transform != root && !state.transform.IsChildOf(root)))
                    continue;
                if (!states.Roots.Contains(state.transform))
                    states.Roots.Add(state.transform);
                if (name == "m_new")
                    states.Intact = state.transform;
            }
            break;
        }
        return states;
    }

    /// <summary>
    /// Returns the nearest wear-state root at or above the transform, or null when the transform is
    /// shared by all states.
    /// </summary>
    private static Transform FindWearState(Transform transform, WearStates states)
    {
        for (Transform cursor = transform; cursor; cursor = cursor.parent)
            if (states.Roots.Contains(cursor))
                return cursor;
        return null;
    }

    /// <summary>
    /// A part without a wear state may own a body in any state; a part inside a state owns only
    /// bodies of that same state.
    /// </summary>
    private static bool StateCanOwn(Transform candidate, Transform body)
    {
        return !candidate || candidate == body;
    }

    private static List<PartGeometry> GetCompatibleParts(PartGeometry target, List<PartGeometry> parts, WearStates states)
    {
        // A stateless part is judged against the intact state, so it groups with the intact
        // colliders rather than worn or broken ones.
        Transform selectedState = target.State ? target.State : states.Intact;
        List<PartGeometry> result = new List<PartGeometry>();
        foreach (PartGeometry part in parts)
            if (part.Motion == target.Motion && StateCanOwn(part.State, selectedState))
                result.Add(part);
        return result;
    }

    private static List<BodyMesh> GetCompatibleBody(PartGeometry target, List<BodyMesh> body, WearStates states, string name)
    {
        Transform selectedState = target.State ? target.State : states.Intact;
        // Stateless, non-door parts of manifest solid-box pieces accept meshes from every wear
        // state, so they fit the largest outline of any state.
        bool intactSolid = !target.State && !target.Motion && NativeConstructionManifest.IsSolidBoxPiece(name);
        List<BodyMesh> result = new List<BodyMesh>();
        foreach (BodyMesh mesh in body)
            if (mesh.Motion == target.Motion && (intactSolid || !mesh.State || mesh.State == selectedState))
                result.Add(mesh);
        return result;
    }

    /// <summary>
    /// Only prefabs with a Door component of the game assembly have motion roots. A motion root is
    /// the nearest ancestor named "door" (any letter case) below the prefab root, and parts and
    /// meshes with different motion roots never share points or bounds.
    /// </summary>
    private static Transform FindDoorMotion(Transform root, Transform transform)
    {
        bool isDoor = false;
        foreach (Component component in root.GetComponents<Component>())
            if (component && component.GetType().Name == "Door" && component.GetType().Assembly.GetName().Name == "assembly_valheim")
            {
                isDoor = true;
                break;
            }

        if (!isDoor)
            return null;

        for (Transform cursor = transform; cursor && cursor != root; cursor = cursor.parent)
            if (string.Equals(cursor.name, "door", StringComparison.OrdinalIgnoreCase))
                return cursor;
        return null;
    }

    /// <summary>
    /// Starts from the part's own local bounds and grows faces toward its assigned points using the
    /// helper, within the per-axis local cap. Only faces lying on the union of compatible parts may
    /// grow, unless the piece is solid, non-structural or a stair, in which case every face may.
    /// Returns false when no points were assigned.
    /// </summary>
    private static bool TryFitAssignedBox(PartGeometry part, List<PartGeometry> parts, string name, out Bounds fitted)
    {
        fitted = part.Bounds;
        if (part.Points.Count == 0)
            return false;

        Vector3 minimum = part.Bounds.min;
        Vector3 maximum = part.Bounds.max;
        Vector3 fittedMinimum = minimum;
        Vector3 fittedMaximum = maximum;
        // The union is built in this part's local space from the world corners of every compatible
        // part, the part itself included, since its own state always passes StateCanOwn.
        Bounds union = new Bounds();
        bool hasUnion = false;
        foreach (PartGeometry other in parts)
        {
            if (other.Motion != part.Motion || !StateCanOwn(other.State, part.State ? part.State : part.IntactState))
                continue;
            foreach (Vector3 point in other.Corners)
                EncapsulatePoint(part.Inverse.MultiplyPoint3x4(point), ref union, ref hasUnion);
        }

        bool solidAssembly = NativeConstructionManifest.IsSolidBoxPiece(name) || NativeConstructionManifest.IsNonStructuralPiece(name) || stairPieces.Contains(name);

        foreach (Vector3 point in part.Points)
            for (int axis = 0; axis < 3; axis++)
            {
                int first = (axis + 1) % 3;
                int second = (axis + 2) % 3;
                float faceMinimum = fittedMinimum[axis];
                float faceMaximum = fittedMaximum[axis];
                // Tangential extents come from the original box, so a point only pushes a face it
                // lies across; growth on this axis is capped at 0.5 world units converted by the
                // part's scale.
                ExpandAssignedFace(point[axis], point[first], point[second], minimum[axis], maximum[axis], minimum[first], maximum[first], minimum[second], maximum[second], MaximumFaceGrowth / Mathf.Max(0.0001f, part.Scale[axis]), solidAssembly || Math.Abs(minimum[axis] - union.min[axis]) <= GeometryTolerance, solidAssembly || Math.Abs(maximum[axis] - union.max[axis]) <= GeometryTolerance, ref faceMinimum, ref faceMaximum);
                fittedMinimum[axis] = faceMinimum;
                fittedMaximum[axis] = faceMaximum;
            }

        fitted = new Bounds((fittedMinimum + fittedMaximum) * 0.5f, fittedMaximum - fittedMinimum);
        return true;
    }

    /// <summary>
    /// Builds the bounds, in the target box's local space, that contain every compatible box
    /// including the target. It fails when any compatible part is not a BoxCollider or is rotated
    /// other than by quarter turns or flips, since such a box has no axis-aligned bounds there.
    /// </summary>
    private static bool TryGetBoxUnion(BoxCollider target, List<PartGeometry> colliders, out Bounds result)
    {
        result = default(Bounds);
        bool ready = false;
        foreach (PartGeometry partGeometry in colliders)
        {
            BoxCollider box = partGeometry.Collider as BoxCollider;
            // The reference comparison tests only the cast result, that is whether the collider is
            // a BoxCollider.
            if ((object)box == null)
                return false;

            Matrix4x4 relative = target.transform.worldToLocalMatrix * box.transform.localToWorldMatrix;
            if (!AxisAligned(relative))
                return false;
            EncapsulateCorners(new Bounds(box.center, box.size), relative, ref result, ref ready);
        }
        return ready;
    }

    /// <summary>
    /// True when each basis vector maps onto exactly one axis and no two map onto the same one. For
    /// example a 90° turn about Y sends x to -z and passes, while 45° gives components of 0.707 and
    /// fails; a zero scale normalizes to zero and fails too.
    /// </summary>
    private static bool AxisAligned(Matrix4x4 matrix)
    {
        int used = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 direction = matrix.MultiplyVector(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward).normalized;
            float largest = Mathf.Max(Mathf.Abs(direction.x), Mathf.Max(Mathf.Abs(direction.y), Mathf.Abs(direction.z)));
            if (largest < 0.99999f)
                return false;
            int destination = Mathf.Abs(direction.x) >= largest ? 0 : Mathf.Abs(direction.y) >= largest ? 1 : 2;
            if ((used & (1 << destination)) != 0)
                return false;
            used |= 1 << destination;
        }
        return true;
    }

    /// <summary>
    /// Collects opaque body meshes from enabled mesh renderers first, then from enabled skinned
    /// renderers. Renderers listed only in LOD levels above 0 are skipped, so each LOD group
    /// contributes its most detailed meshes once; renderers outside any LOD group are kept.
    /// </summary>
    private static List<BodyMesh> GetBodyMeshes(GameObject prefab, MeshFilter[] filters)
    {
        HashSet<Renderer> alternateLod = new HashSet<Renderer>();
        HashSet<Renderer> lodZero = new HashSet<Renderer>();
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = group.GetLODs();
            for (int level = 0; level < levels.Length; level++)
                foreach (Renderer renderer in levels[level].renderers)
                    if (renderer)
                    {
                        alternateLod.Add(renderer);
                        if (level == 0)
                            lodZero.Add(renderer);
                    }
        }

        List<BodyMesh> result = new List<BodyMesh>();
        foreach (MeshFilter filter in filters)
        {
            if (!filter || !filter.sharedMesh)
                continue;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.enabled || IsNonBodyBranch(prefab.transform, filter.transform) || (alternateLod.Contains(renderer) && !lodZero.Contains(renderer)))
                continue;
            AddBodyMesh(prefab, renderer, filter.sharedMesh, false, result);
        }

        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!renderer || !renderer.sharedMesh || !renderer.enabled || IsNonBodyBranch(prefab.transform, renderer.transform) || (alternateLod.Contains(renderer) && !lodZero.Contains(renderer)))
                continue;
            AddBodyMesh(prefab, renderer, renderer.sharedMesh, true, result);
        }
        return result;
    }

    /// <summary>
    /// Keeps submeshes whose material is opaque: render queue below 2500 and a RenderType tag
    /// (defaulting to "Opaque") without "Transparent". Only the prefab "crystal_wall_1x1" keeps all
    /// submeshes regardless. Skinned meshes are baked in their current pose into a new tracked
    /// mesh.
    /// </summary>
    private static void AddBodyMesh(GameObject prefab, Renderer renderer, Mesh sourceMesh, bool bake, List<BodyMesh> result)
    {
        Material[] materials = renderer.sharedMaterials;
        if (materials.Length == 0)
            return;

        List<int> subMeshes = new List<int>();
        string prefabName = GetPrefabName(prefab.name);
        for (int index = 0; index < sourceMesh.subMeshCount; index++)
        {
            // Submeshes beyond the material count reuse the last material, as the renderer does.
            Material material = materials[Math.Min(index, materials.Length - 1)];
            if (!material)
                continue;
            if (prefabName == "crystal_wall_1x1" || (material.renderQueue < 2500 && material.GetTag("RenderType", false, "Opaque").IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) < 0))
                subMeshes.Add(index);
        }
        if (subMeshes.Count == 0)
            return;

        Mesh mesh = ReadableMesh(sourceMesh) ?? sourceMesh;
        if (bake)
        {
            mesh = new Mesh { name = sourceMesh.name + " [native body pose]" };
            try { ((SkinnedMeshRenderer)renderer).BakeMesh(mesh, false); }
            catch
            {
                // The half-built mesh is destroyed before rethrowing, so a failed bake does not
                // leak a mesh that generatedMeshes would not know about.
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
            generatedMeshes.Add(mesh);
        }

        Vector3[] allVertices = null;
        Vector3[] vertices = null;
        if (mesh.isReadable)
        {
            if (!meshVertices.TryGetValue(mesh, out allVertices))
            {
                allVertices = mesh.vertices;
                meshVertices.Add(mesh, allVertices);
            }
            // With all submeshes kept the full array is shared; otherwise only vertices used by
            // kept triangles remain. For example keeping submeshes 0 and 2 of 3 drops vertices
            // used only by submesh 1.
            if (subMeshes.Count == mesh.subMeshCount)
                vertices = allVertices;
            else
            {
                HashSet<int> used = new HashSet<int>();
                foreach (int subMeshIndex in subMeshes)
                    foreach (int index in mesh.GetTriangles(subMeshIndex))
                        used.Add(index);
                vertices = new Vector3[used.Count];
                int output = 0;
                foreach (int index in used)
                    vertices[output++] = allVertices[index];
            }
        }
        else if (subMeshes.Count != mesh.subMeshCount)
            return;

        // The matrix is a snapshot of the prefab's renderer placement at planning time; later fits
        // all read this value.
        result.Add(new BodyMesh { Transform = renderer.transform, Mesh = mesh, Vertices = vertices, AllVertices = allVertices, SubMeshes = subMeshes.ToArray(), Matrix = renderer.transform.localToWorldMatrix });
    }

    /// <summary>
    /// Returns readable or null input unchanged, a cached copy when one exists, or a new tracked
    /// copy; null means a readable copy could not be made.
    /// </summary>
    private static Mesh ReadableMesh(Mesh source)
    {
        if (!source || source.isReadable)
            return source;
        Mesh readable;
        if (readableMeshes.TryGetValue(source, out readable))
            return readable;
        if (!NativeConstructionMeshData.TryCreateReadable(source, out readable))
            return null;
        readableMeshes.Add(source, readable);
        generatedMeshes.Add(readable);
        return readable;
    }

    /// <summary>
    /// Treats a transform as outside the body when it or an ancestor below the root has "snow" or
    /// "destruction" in its name (any letter case), is named "Pathfinding_blocker", or is the
    /// container's "open" object that starts inactive. The root's own name is never tested.
    /// </summary>
    private static bool IsNonBodyBranch(Transform root, Transform transform)
    {
        Transform defaultOpen;
        if (!inactiveContainerOpen.TryGetValue(root, out defaultOpen))
        {
            foreach (Component component in root.GetComponents<Component>())
            {
                if (!component || component.GetType().Name != "Container" || component.GetType().Assembly.GetName().Name != "assembly_valheim")
                    continue;
                GameObject open = ReadMember(component.GetType(), component, "m_open") as GameObject;
                // An active, missing or outside "open" object stops the search and caches null for
                // this root.
                if (!open || open.activeSelf || (open.transform != root && !open.transform.IsChildOf(root)))
                    break;
                defaultOpen = open.transform;
                break;
            }
            inactiveContainerOpen.Add(root, defaultOpen);
        }

        for (Transform cursor = transform; cursor && cursor != root; cursor = cursor.parent)
        {
            string name = cursor.name;
            if (name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("destruction", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name == "Pathfinding_blocker")
                return true;
            if (defaultOpen && cursor == defaultOpen)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns nothing when any other compatible collider sits on the same transform or beneath it,
    /// because then the meshes there cannot be given to this collider alone.
    /// </summary>
    private static List<BodyMesh> GetOwnedBodyMeshes(Collider collider, List<BodyMesh> body, List<PartGeometry> solids)
    {
        List<BodyMesh> owned = new List<BodyMesh>();
        foreach (PartGeometry solid in solids)
            if (solid.Collider != collider && (solid.Collider.transform == collider.transform || solid.Collider.transform.IsChildOf(collider.transform)))
                return owned;
        foreach (BodyMesh mesh in body)
            if (mesh.Transform == collider.transform || mesh.Transform.IsChildOf(collider.transform))
                owned.Add(mesh);
        return owned;
    }

    /// <summary>
    /// Grows bounds in the target's local space from each mesh's vertices, or from the eight
    /// corners of its mesh bounds when vertices are absent; returns false when no finite point was
    /// seen.
    /// </summary>
    private static bool TryGetVisualBounds(Transform target, List<BodyMesh> body, out Bounds result)
    {
        result = default(Bounds);
        bool ready = false;
        foreach (BodyMesh mesh in body)
        {
            Matrix4x4 meshToTarget = target.worldToLocalMatrix * mesh.Matrix;
            if (mesh.Vertices != null)
                foreach (Vector3 vertex in mesh.Vertices)
                    EncapsulatePoint(meshToTarget.MultiplyPoint3x4(vertex), ref result, ref ready);
            else
                EncapsulateCorners(mesh.Mesh.bounds, meshToTarget, ref result, ref ready);
        }
        return ready;
    }

    /// <summary>
    /// Starts from the collider's mesh and adds, in the collider's local space, each body mesh's
    /// triangles assigned to this part's group. It then returns a bounded convex hull or a combined
    /// mesh. A null result with unsupported false means the mesh collider already covers its body;
    /// unsupported true means the mesh is unreadable, too large, grows too far or could not be
    /// hulled.
    /// </summary>
    private static Mesh BuildMeshEnvelope(MeshCollider collider, List<BodyMesh> body, int colliderCount, out bool unsupported, PartGeometry part)
    {
        unsupported = false;
        Mesh source = ReadableMesh(collider.sharedMesh);
        if (!source || !source.isReadable)
        {
            unsupported = true;
            return null;
        }

        List<CombineInstance> inputs = new List<CombineInstance>();
        // The collider mesh's vertices are already in the collider's local space, hence the
        // identity matrix.
        AddMeshInputs(source, Matrix4x4.identity, inputs);
        List<MeshInput> added = new List<MeshInput>();
        // Every vertex that ends up in the envelope is collected here for the convex growth check
        // and hull.
        List<Vector3> supported = new List<Vector3>(source.vertices);
        List<Mesh> temporaryMeshes = new List<Mesh>();
        // Counts the source's vertices once per submesh input added above.
        int vertexCount = source.vertexCount * Math.Max(1, source.subMeshCount);
        bool grow = false;
        bool relevant = false;
        try
        {
            foreach (BodyMesh mesh in body)
            {
                List<int> owned;
                if (mesh.Triangles == null || !mesh.Triangles.TryGetValue(part.Group, out owned) || owned.Count == 0)
                    continue;
                relevant = true;
                // Maps a body mesh from its own local space through world space into the
                // collider's local space.
                Matrix4x4 localToCollider = part.Inverse * mesh.Matrix;
                // A body mesh that is the collider mesh itself at the same placement adds nothing
                // and is skipped.
                if (mesh.Mesh == source && MatrixEqual(localToCollider, Matrix4x4.identity))
                    continue;
                bool duplicate = false;
                foreach (MeshInput input in added)
                    if (input.Mesh == mesh.Mesh && MatrixEqual(input.Matrix, localToCollider) && SameIndices(input.SubMeshes, mesh.SubMeshes))
                    { duplicate = true; break; }
                if (duplicate)
                    continue;

                // Compacts the owned indices into a small vertex list; for example owned indices
                // 5, 9, 5 become vertices [v5, v9] and triangle indices 0, 1, 0.
                Dictionary<int, int> remap = new Dictionary<int, int>();
                List<Vector3> localVertices = new List<Vector3>();
                int[] triangles = new int[owned.Count];
                for (int index = 0; index < owned.Count; index++)
                {
                    int sourceIndex = owned[index];
                    int destination;
                    if (!remap.TryGetValue(sourceIndex, out destination))
                    {
                        destination = localVertices.Count;
                        remap.Add(sourceIndex, destination);
                        localVertices.Add(localToCollider.MultiplyPoint3x4(mesh.AllVertices[sourceIndex]));
                    }
                    triangles[index] = destination;
                }
                // For example 199,000 vertices already queued plus 2,000 more would pass the
                // 200,000 cap, so the whole collider is reported unsupported.
                if (vertexCount + localVertices.Count > MaximumCombinedVertices)
                {
                    unsupported = true;
                    return null;
                }
                Mesh partMesh = new Mesh { name = "native body part" };
                temporaryMeshes.Add(partMesh);
                // Meshes with more than 65535 vertices need 32-bit indices.
                if (localVertices.Count > 65535)
                    partMesh.indexFormat = IndexFormat.UInt32;
                partMesh.SetVertices(localVertices);
                partMesh.triangles = triangles;
                partMesh.RecalculateBounds();
                AddMeshInputs(partMesh, Matrix4x4.identity, inputs);
                added.Add(new MeshInput { Mesh = mesh.Mesh, Matrix = localToCollider, SubMeshes = mesh.SubMeshes });
                supported.AddRange(localVertices);
                vertexCount += localVertices.Count;
                grow = true;
            }
            if (!grow)
            {
                // When body meshes did own triangles but all were skipped as self or duplicates,
                // the collider already covers them and counts as fitted.
                unsupported = !relevant;
                return null;
            }
            Mesh combined = new Mesh { name = collider.sharedMesh.name + " [native construction fit]" };
            try
            {
                // Convex colliders are checked first: the combined points may not extend past the
                // collider's original mesh bounds by more than the world cap on any face.
                if (collider.convex)
                {
                    Bounds combinedBounds = default(Bounds);
                    bool any = false;
                    foreach (Vector3 point in supported)
                        EncapsulatePoint(point, ref combinedBounds, ref any);
                    for (int axis = 0; axis < 3; axis++)
                        if ((part.Bounds.min[axis] - combinedBounds.min[axis]) * part.Scale[axis] > MaximumFaceGrowth ||
                            (combinedBounds.max[axis] - part.Bounds.max[axis]) * part.Scale[axis] > MaximumFaceGrowth)
                        {
                            unsupported = true;
                            UnityEngine.Object.Destroy(combined);
                            return null;
                        }
                    // Above 128 distinct points the envelope is replaced by a convex hull of them
                    // built with System.Numerics vectors; smaller sets go through CombineMeshes
                    // like non-convex colliders.
                    if (new HashSet<Vector3>(supported).Count > 128)
                    {
                        System.Numerics.Vector3[] hullPoints = new System.Numerics.Vector3[supported.Count];
                        for (int index = 0; index < supported.Count; index++)
                            hullPoints[index] = new System.Numerics.Vector3(supported[index].x, supported[index].y, supported[index].z);
                        System.Numerics.Vector3[] hull;
                        int[] triangles;
                        if (!NativeConstructionConvexHull.TryBuild(hullPoints, out hull, out triangles))
                        {
                            unsupported = true;
                            UnityEngine.Object.Destroy(combined);
                            return null;
                        }
                        Vector3[] output = new Vector3[hull.Length];
                        for (int index = 0; index < output.Length; index++)
                            output[index] = new Vector3(hull[index].X, hull[index].Y, hull[index].Z);
                        combined.vertices = output;
                        combined.triangles = triangles;
                        combined.RecalculateBounds();
                        generatedMeshes.Add(combined);
                        return combined;
                    }
                }
                if (vertexCount > 65535)
                    combined.indexFormat = IndexFormat.UInt32;
                // Merges all inputs into one submesh, applying each input's matrix, without
                // lightmap data.
                combined.CombineMeshes(inputs.ToArray(), true, true, false);
                combined.RecalculateBounds();
                if (combined.vertexCount == 0)
                {
                    unsupported = true;
                    UnityEngine.Object.Destroy(combined);
                    return null;
                }
                generatedMeshes.Add(combined);
                return combined;
            }
            catch { if (combined) UnityEngine.Object.Destroy(combined); throw; }
        }
        finally
        {
            // The temporary per-part meshes are destroyed on every exit, including early returns
            // and exceptions, since only the combined or hull result is kept.
            foreach (Mesh temporary in temporaryMeshes)
                if (temporary)
                    UnityEngine.Object.Destroy(temporary);
        }
    }

    /// <summary>
    /// Two null arrays are equal and one null is not; otherwise the arrays must match element by
    /// element in order.
    /// </summary>
    private static bool SameIndices(int[] first, int[] second)
    {
        if (first == null || second == null || first.Length != second.Length)
            return first == second;
        for (int index = 0; index < first.Length; index++)
            if (first[index] != second[index])
                return false;
        return true;
    }

    /// <summary>
    /// All sixteen elements must agree within 1e-6.
    /// </summary>
    private static bool MatrixEqual(Matrix4x4 first, Matrix4x4 second)
    {
        for (int index = 0; index < 16; index++)
            if (Math.Abs(first[index] - second[index]) > 0.000001f)
                return false;
        return true;
    }

    /// <summary>
    /// Adds one CombineInstance per listed submesh, or per submesh of the mesh when no list is
    /// given.
    /// </summary>
    private static void AddMeshInputs(Mesh mesh, Matrix4x4 matrix, List<CombineInstance> inputs, int[] subMeshes = null)
    {
        if (subMeshes == null)
        {
            for (int index = 0; index < mesh.subMeshCount; index++)
                inputs.Add(new CombineInstance { mesh = mesh, transform = matrix, subMeshIndex = index });
            return;
        }

        foreach (int index in subMeshes)
            inputs.Add(new CombineInstance { mesh = mesh, transform = matrix, subMeshIndex = index });
    }

    /// <summary>
    /// Bits 0, 1 and 2 of the index pick min or max on x, y and z; for example index 5 (binary 101)
    /// is max x, min y, max z.
    /// </summary>
    private static void EncapsulateCorners(Bounds bounds, Matrix4x4 matrix, ref Bounds result, ref bool ready)
    {
        for (int index = 0; index < 8; index++)
            EncapsulatePoint(matrix.MultiplyPoint3x4(new Vector3((index & 1) == 0 ? bounds.min.x : bounds.max.x, (index & 2) == 0 ? bounds.min.y : bounds.max.y, (index & 4) == 0 ? bounds.min.z : bounds.max.z)), ref result, ref ready);
    }

    /// <summary>
    /// Non-finite points are skipped. The first accepted point seeds zero-size bounds, so the
    /// default bounds at the origin never get included.
    /// </summary>
    private static void EncapsulatePoint(Vector3 point, ref Bounds result, ref bool ready)
    {
        if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z))
            return;
        if (!ready)
        {
            result = new Bounds(point, Vector3.zero);
            ready = true;
        }
        else
            result.Encapsulate(point);
    }

    /// <summary>
    /// Each edit is resolved by sibling indices and component index within this instance. Triggers
    /// and unresolvable entries are skipped, and a collider reached again keeps its first
    /// ColliderEdit. Edits are recorded even while disabled, so a later SetEnabled(true) still
    /// finds them.
    /// </summary>
    private static void ApplyPlan(GameObject root, PrefabPlan plan)
    {
        foreach (ColliderPlan edit in plan.Edits)
        {
            Collider target = edit.Resolve(root.transform);
            if (!target || target.isTrigger)
                continue;
            ColliderEdit tracked;
            if (!editedColliders.TryGetValue(target, out tracked))
            {
                tracked = new ColliderEdit(target, edit);
                editedColliders.Add(target, tracked);
            }
            if (enabled)
                tracked.Apply();
        }
    }

    /// <summary>
    /// Unity reports destroyed objects as false, so dead keys are collected first and removed
    /// afterwards, because a dictionary cannot change while it is enumerated.
    /// </summary>
    private static void PruneDestroyedColliders()
    {
        deadColliders.Clear();
        foreach (KeyValuePair<Collider, ColliderEdit> edit in editedColliders)
            if (!edit.Key)
                deadColliders.Add(edit.Key);
        foreach (Collider collider in deadColliders)
            editedColliders.Remove(collider);
        deadColliders.Clear();

        deadPieces.Clear();
        foreach (KeyValuePair<GameObject, PrefabPlan> plan in pieces)
            if (!plan.Key)
                deadPieces.Add(plan.Key);
        foreach (GameObject root in deadPieces)
            pieces.Remove(root);
        deadPieces.Clear();
    }

    /// <summary>
    /// A squared distance of 1e-8 allows vectors up to 0.0001 apart.
    /// </summary>
    private static bool Close(Vector3 first, Vector3 second) { return (first - second).sqrMagnitude <= 0.00000001f; }
    /// <summary>
    /// The absolute dot product treats q and -q, which describe the same rotation, as equal.
    /// </summary>
    private static bool Close(Quaternion first, Quaternion second) { return Mathf.Abs(Quaternion.Dot(first, second)) >= 0.999999f; }

    /// <summary>
    /// Builds "index:name" steps from the root down, for example "0:Body/2:Frame"; sibling indices
    /// keep same-named children apart, and the root itself maps to an empty string.
    /// </summary>
    private static string Path(Transform root, Transform transform)
    {
        if (transform == root)
            return string.Empty;
        List<string> parts = new List<string>();
        for (Transform cursor = transform; cursor && cursor != root; cursor = cursor.parent)
            parts.Add(cursor.GetSiblingIndex() + ":" + cursor.name);
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>
    /// Holds the edits for one prefab plus identities of all its colliders, mesh filters and
    /// skinned renderers in GetComponentsInChildren order, so Matches can tell whether a spawned
    /// object is still shaped like the prefab that was measured.
    /// </summary>
    private sealed class PrefabPlan
    {
        private readonly ColliderIdentity[] colliders;
        private readonly FilterIdentity[] filters;
        private readonly SkinIdentity[] skins;

        internal readonly ColliderPlan[] Edits;
        internal readonly int NativeHash;
        internal readonly int UnchangedCount;
        internal readonly int UnsupportedCount;

        internal PrefabPlan(Transform root, Collider[] sourceColliders, MeshFilter[] sourceFilters, ColliderPlan[] edits, int unchanged, int unsupported, int nativeHash)
        {
            Edits = edits;
            NativeHash = nativeHash;
            UnchangedCount = unchanged;
            UnsupportedCount = unsupported;
            colliders = new ColliderIdentity[sourceColliders.Length];
            for (int index = 0; index < colliders.Length; index++)
                colliders[index] = new ColliderIdentity(root, sourceColliders[index]);

            filters = new FilterIdentity[sourceFilters.Length];
            for (int index = 0; index < filters.Length; index++)
                filters[index] = new FilterIdentity(root, sourceFilters[index]);

            // Skinned renderers are taken directly from the root, including disabled ones,
            // independent of which became body meshes.
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            skins = new SkinIdentity[renderers.Length];
            for (int index = 0; index < skins.Length; index++)
                skins[index] = new SkinIdentity(root, renderers[index]);
        }

        /// <summary>
        /// Component counts and each component's path, mesh and local placement must match in the
        /// same order. A collider with an edit must be in its original or fitted shape, and any
        /// other collider must keep its original shape. One mismatch rejects the whole object, so
        /// nothing is edited on a changed or different hierarchy.
        /// </summary>
        internal bool Matches(GameObject root)
        {
            Collider[] colliderList = root.GetComponentsInChildren<Collider>(true);
            MeshFilter[] filterList = root.GetComponentsInChildren<MeshFilter>(true);
            SkinnedMeshRenderer[] skinList = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (colliderList.Length != colliders.Length || filterList.Length != filters.Length || skinList.Length != skins.Length)
                return false;
            for (int index = 0; index < filters.Length; index++)
                if (!filters[index].Matches(root.transform, filterList[index]))
                    return false;
            for (int index = 0; index < skins.Length; index++)
                if (!skins[index].Matches(root.transform, skinList[index])) return false;
            for (int index = 0; index < colliders.Length; index++)
            {
                if (!colliders[index].Matches(root.transform, colliderList[index]))
                    return false;
                ColliderPlan edit = FindEdit(colliderList[index], root.transform);
                if (edit != null && !edit.IsOriginalOrFitted(colliderList[index]))
                    return false;
                if (edit == null && !colliders[index].MatchesOriginalGeometry(colliderList[index]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves every edit against this instance and returns the one that lands on the
        /// collider, or null.
        /// </summary>
        private ColliderPlan FindEdit(Collider collider, Transform root)
        {
            foreach (ColliderPlan edit in Edits)
                if (edit.Resolve(root) == collider)
                    return edit;
            return null;
        }
    }

    /// <summary>
    /// The root's own local placement is ignored, since spawned pieces sit anywhere in the world;
    /// child placement must match within tolerance.
    /// </summary>
    private sealed class FilterIdentity
    {
        private readonly string path;
        private readonly Mesh mesh;
        private readonly Vector3 position;
        private readonly Vector3 scale;
        private readonly Quaternion rotation;
        private readonly bool isRoot;

        internal FilterIdentity(Transform root, MeshFilter filter)
        {
            path = Path(root, filter.transform);
            mesh = filter.sharedMesh;
            isRoot = filter.transform == root;
            position = filter.transform.localPosition;
            rotation = filter.transform.localRotation;
            scale = filter.transform.localScale;
        }

        internal bool Matches(Transform root, MeshFilter filter)
        {
            return filter && filter.sharedMesh == mesh && Path(root, filter.transform) == path && (isRoot || Close(position, filter.transform.localPosition) && Close(rotation, filter.transform.localRotation) && Close(scale, filter.transform.localScale));
        }
    }

    /// <summary>
    /// Records the collider's path, type, layer, trigger flag and local placement, plus the shape
    /// fields of its own type only; the other shape fields stay at their defaults.
    /// </summary>
    private sealed class ColliderIdentity
    {
        private readonly string path;
        private readonly Type type;
        private readonly Vector3 position;
        private readonly Vector3 scale;
        private readonly Quaternion rotation;
        private readonly int layer;
        private readonly bool trigger;
        private readonly bool isRoot;
        private readonly Vector3 center;
        private readonly Vector3 size;
        private readonly Mesh originalMesh;
        private readonly float radius;
        private readonly float height;
        private readonly int direction;

        internal ColliderIdentity(Transform root, Collider collider)
        {
            path = Path(root, collider.transform);
            type = collider.GetType();
            layer = collider.gameObject.layer;
            trigger = collider.isTrigger;
            isRoot = collider.transform == root;
            position = collider.transform.localPosition;
            rotation = collider.transform.localRotation;
            scale = collider.transform.localScale;
            if (collider is BoxCollider box)
            {
                center = box.center;
                size = box.size;
            }
            else if (collider is MeshCollider mesh)
                originalMesh = mesh.sharedMesh;
            else if (collider is SphereCollider sphere)
            {
                center = sphere.center;
                radius = sphere.radius;
            }
            else if (collider is CapsuleCollider capsule)
            {
                center = capsule.center;
                radius = capsule.radius;
                height = capsule.height;
                direction = capsule.direction;
            }
        }

        internal bool Matches(Transform root, Collider collider)
        {
            return collider && collider.GetType() == type && collider.gameObject.layer == layer && collider.isTrigger == trigger && Path(root, collider.transform) == path && (isRoot || Close(position, collider.transform.localPosition) && Close(rotation, collider.transform.localRotation) && Close(scale, collider.transform.localScale));
        }

        /// <summary>
        /// Box, mesh, sphere and capsule colliders are compared with their own recorded shape;
        /// colliders of any other type always pass.
        /// </summary>
        internal bool MatchesOriginalGeometry(Collider collider)
        {
            if (collider is BoxCollider box)
                return Close(center, box.center) && Close(size, box.size);
            if (collider is MeshCollider mesh)
                return mesh.sharedMesh == originalMesh;
            if (collider is SphereCollider sphere)
                return Close(center, sphere.center) && Math.Abs(radius - sphere.radius) <= 0.0001f;
            return !(collider is CapsuleCollider capsule) || Close(center, capsule.center) && Math.Abs(radius - capsule.radius) <= 0.0001f && Math.Abs(height - capsule.height) <= 0.0001f && direction == capsule.direction;
        }
    }

    /// <summary>
    /// Skinned renderers are matched only by path and shared mesh, since their pose changes at
    /// runtime.
    /// </summary>
    private sealed class SkinIdentity
    {
        private readonly string path;
        private readonly Mesh mesh;

        internal SkinIdentity(Transform root, SkinnedMeshRenderer renderer)
        {
            path = Path(root, renderer.transform);
            mesh = renderer.sharedMesh;
        }

        internal bool Matches(Transform root, SkinnedMeshRenderer renderer)
        {
            return renderer && renderer.sharedMesh == mesh && Path(root, renderer.transform) == path;
        }
    }

    /// <summary>
    /// Addresses a collider by child indices from the root plus its index among the Colliders on
    /// that transform, and stores both original and fitted values so the shape can be switched
    /// either way.
    /// </summary>
    private sealed class ColliderPlan
    {
        internal string Path;
        internal Type Type;
        private int[] siblings;
        private int componentIndex;
        internal Vector3 OriginalCenter;
        internal Vector3 OriginalSize;
        internal Vector3 FittedCenter;
        internal Vector3 FittedSize;
        internal Mesh OriginalMesh;
        internal Mesh FittedMesh;
        internal bool OriginalConvex;
        internal MeshColliderCookingOptions OriginalCookingOptions;
        internal float OriginalRadius;
        internal float FittedRadius;
        internal float OriginalHeight;
        internal float FittedHeight;
        internal int Direction;

        internal static ColliderPlan ForBox(Transform root, BoxCollider box, Bounds fitted)
        {
            ColliderPlan plan = Address(root, box);
            plan.OriginalCenter = box.center;
            plan.OriginalSize = box.size;
            plan.FittedCenter = fitted.center;
            plan.FittedSize = fitted.size;
            return plan;
        }

        internal static ColliderPlan ForMesh(Transform root, MeshCollider collider, Mesh fitted)
        {
            ColliderPlan plan = Address(root, collider);
            plan.OriginalMesh = collider.sharedMesh;
            plan.FittedMesh = fitted;
            plan.OriginalConvex = collider.convex;
            plan.OriginalCookingOptions = collider.cookingOptions;
            return plan;
        }

        internal static ColliderPlan ForSphere(Transform root, SphereCollider collider, float radius)
        {
            ColliderPlan plan = Address(root, collider);
            plan.OriginalCenter = collider.center;
            plan.OriginalRadius = collider.radius;
            plan.FittedRadius = radius;
            return plan;
        }

        internal static ColliderPlan ForCapsule(Transform root, CapsuleCollider collider, float radius, float height)
        {
            ColliderPlan plan = Address(root, collider);
            plan.OriginalCenter = collider.center;
            plan.Direction = collider.direction;
            plan.OriginalRadius = collider.radius;
            plan.FittedRadius = radius;
            plan.OriginalHeight = collider.height;
            plan.FittedHeight = height;
            return plan;
        }

        /// <summary>
        /// For example a collider on the second child of the root's first child gets sibling
        /// indices [0, 1].
        /// </summary>
        private static ColliderPlan Address(Transform root, Collider collider)
        {
            List<int> path = new List<int>();
            for (Transform cursor = collider.transform; cursor && cursor != root; cursor = cursor.parent)
                path.Add(cursor.GetSiblingIndex());
            path.Reverse();
            Collider[] components = collider.GetComponents<Collider>();
            return new ColliderPlan { Path = NativeConstructionColliders.Path(root, collider.transform), Type = collider.GetType(), siblings = path.ToArray(), componentIndex = Array.IndexOf(components, collider) };
        }

        /// <summary>
        /// Returns null when any index falls outside the children or the component index is past
        /// the colliders there; the type is not checked here, so callers compare shape through the
        /// type-matched checks.
        /// </summary>
        internal Collider Resolve(Transform root)
        {
            Transform cursor = root;
            foreach (int sibling in siblings)
            {
                if (sibling < 0 || sibling >= cursor.childCount)
                    return null;
                cursor = cursor.GetChild(sibling);
            }
            Collider[] components = cursor.GetComponents<Collider>();
            return componentIndex < components.Length ? components[componentIndex] : null;
        }

        /// <summary>
        /// Accepts either recorded state, so edits can switch back and forth but leave alone
        /// colliders something else has reshaped. Sphere and capsule centers must equal the
        /// original, a capsule's radius and height must come from the same state, mesh colliders
        /// compare mesh references, and other types fail.
        /// </summary>
        internal bool IsOriginalOrFitted(Collider collider)
        {
            if (collider is BoxCollider box)
                return Close(box.center, OriginalCenter) && Close(box.size, OriginalSize) || Close(box.center, FittedCenter) && Close(box.size, FittedSize);
            if (collider is MeshCollider mesh)
                return mesh.sharedMesh == OriginalMesh || mesh.sharedMesh == FittedMesh;
            if (collider is SphereCollider sphere)
                return Close(sphere.center, OriginalCenter) && (Math.Abs(sphere.radius - OriginalRadius) <= 0.0001f || Math.Abs(sphere.radius - FittedRadius) <= 0.0001f);
            return collider is CapsuleCollider capsule && Close(capsule.center, OriginalCenter) && capsule.direction == Direction && (Math.Abs(capsule.radius - OriginalRadius) <= 0.0001f && Math.Abs(capsule.height - OriginalHeight) <= 0.0001f || Math.Abs(capsule.radius - FittedRadius) <= 0.0001f && Math.Abs(capsule.height - FittedHeight) <= 0.0001f);
        }
    }

    /// <summary>
    /// Vertices holds the opaque subset or null, AllVertices the full array of readable meshes,
    /// Preferred is -1 when no group is preferred, and Triangles maps a group id to flat index
    /// triplets.
    /// </summary>
    private sealed class BodyMesh
    {
        internal Transform Transform;
        internal Mesh Mesh;
        internal Vector3[] Vertices;
        internal Vector3[] AllVertices;
        internal int[] SubMeshes;
        internal Matrix4x4 Matrix;
        internal Transform Motion;
        internal Transform State;
        internal int Preferred;
        internal Dictionary<int, List<int>> Triangles;
    }

    /// <summary>
    /// Intact is the new-state root; Roots holds every distinct state root found under the prefab.
    /// </summary>
    private sealed class WearStates
    {
        internal Transform Intact;
        internal readonly List<Transform> Roots = new List<Transform>();
    }

    /// <summary>
    /// Snapshots one collider's placement at planning time. Bounds are in local space, Corners in
    /// world space and Points in local space. Center, Axis, WorldRadius and HalfLine are filled
    /// only for spheres and capsules, and Group is assigned later by BuildPartAssignments.
    /// </summary>
    private sealed class PartGeometry
    {
        internal readonly Collider Collider;
        internal readonly Bounds Bounds;
        internal readonly Matrix4x4 Matrix;
        internal readonly Matrix4x4 Inverse;
        internal readonly Vector3 Scale;
        internal readonly Vector3[] Corners;
        internal readonly Transform Motion;
        internal readonly Transform State;
        internal readonly Transform IntactState;
        internal LODGroup LodGroup;
        internal readonly Vector3 Center;
        internal readonly Vector3 Axis;
        internal readonly float WorldRadius;
        internal readonly float HalfLine;
        internal int Group;
        internal readonly List<Vector3> Points = new List<Vector3>();

        internal PartGeometry(Transform root, Collider collider, WearStates states)
        {
            Collider = collider;
            Matrix = collider.transform.localToWorldMatrix;
            Inverse = collider.transform.worldToLocalMatrix;
            // Per-axis world length of each local unit; for example a parent scale of 2 and a
            // local x scale of 0.5 give 1 on x.
            Scale = new Vector3(Matrix.MultiplyVector(Vector3.right).magnitude, Matrix.MultiplyVector(Vector3.up).magnitude, Matrix.MultiplyVector(Vector3.forward).magnitude);
            Motion = FindDoorMotion(root, collider.transform);
            State = FindWearState(collider.transform, states);
            IntactState = states.Intact;
            if (collider is BoxCollider box)
                Bounds = new Bounds(box.center, box.size);
            else if (collider is MeshCollider mesh && mesh.sharedMesh)
                Bounds = mesh.sharedMesh.bounds;
            else if (collider is SphereCollider sphere)
            {
                Bounds = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
                Center = Matrix.MultiplyPoint3x4(sphere.center);
                WorldRadius = sphere.radius * Mathf.Max(Scale.x, Mathf.Max(Scale.y, Scale.z));
            }
            else if (collider is CapsuleCollider capsule)
            {
                Vector3 size = Vector3.one * (capsule.radius * 2f);
                // Along the capsule axis the box is at least one diameter, matching a capsule
                // shorter than its width.
                size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                Bounds = new Bounds(capsule.center, size);
                Center = Matrix.MultiplyPoint3x4(capsule.center);
                Axis = Matrix.MultiplyVector(capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward).normalized;
                WorldRadius = capsule.radius * Mathf.Max(Scale[(capsule.direction + 1) % 3], Scale[(capsule.direction + 2) % 3]);
                // Half-length of the inner segment in world units; for example height 3 at scale 1
                // with world radius 0.5 gives 1.
                HalfLine = Mathf.Max(0f, capsule.height * Scale[capsule.direction] * 0.5f - WorldRadius);
            }
            else
                Bounds = new Bounds(Vector3.zero, Vector3.zero);

            Corners = new Vector3[8];
            for (int index = 0; index < 8; index++)
                Corners[index] = Matrix.MultiplyPoint3x4(new Vector3((index & 1) == 0 ? Bounds.min.x : Bounds.max.x, (index & 2) == 0 ? Bounds.min.y : Bounds.max.y, (index & 4) == 0 ? Bounds.min.z : Bounds.max.z));
        }

        /// <summary>
        /// Returns zero inside the collider. Spheres and capsules measure to their world surface,
        /// while boxes and mesh colliders clamp the point into local bounds and measure back in
        /// world space, so a non-uniform scale is handled.
        /// </summary>
        internal float DistanceSquared(Vector3 point)
        {
            if (Collider is SphereCollider)
            {
                float distance = Mathf.Max(0f, (point - Center).magnitude - WorldRadius);
                return distance * distance;
            }
            if (Collider is CapsuleCollider)
            {
                float along = Mathf.Clamp(Vector3.Dot(point - Center, Axis), -HalfLine, HalfLine);
                float distance = Mathf.Max(0f, (point - Center - Axis * along).magnitude - WorldRadius);
                return distance * distance;
            }
            Vector3 local = Inverse.MultiplyPoint3x4(point);
            Vector3 nearest = new Vector3(Mathf.Clamp(local.x, Bounds.min.x, Bounds.max.x), Mathf.Clamp(local.y, Bounds.min.y, Bounds.max.y), Mathf.Clamp(local.z, Bounds.min.z, Bounds.max.z));
            return (point - Matrix.MultiplyPoint3x4(nearest)).sqrMagnitude;
        }
    }

    /// <summary>
    /// Binds one live collider to its plan; Apply and Restore change the collider only while it
    /// still holds one of the plan's two shapes.
    /// </summary>
    private sealed class ColliderEdit
    {
        private readonly Collider collider;
        private readonly ColliderPlan plan;

        internal ColliderEdit(Collider collider, ColliderPlan plan)
        {
            this.collider = collider;
            this.plan = plan;
        }

        /// <summary>
        /// Skips triggers and colliders reshaped by something else. A mesh collider whose convexity
        /// or cooking options differ from the recorded ones is also left alone. Sphere centers stay
        /// unchanged because fits only change the radius.
        /// </summary>
        internal void Apply()
        {
            if (!collider || collider.isTrigger || !plan.IsOriginalOrFitted(collider))
                return;
            if (collider is MeshCollider guardedMesh && (guardedMesh.convex != plan.OriginalConvex || guardedMesh.cookingOptions != plan.OriginalCookingOptions))
                return;
            if (collider is BoxCollider box)
            {
                box.center = plan.FittedCenter;
                box.size = plan.FittedSize;
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != plan.FittedMesh)
                mesh.sharedMesh = plan.FittedMesh;
            else if (collider is SphereCollider sphere)
                sphere.radius = plan.FittedRadius;
            else if (collider is CapsuleCollider capsule)
            {
                capsule.radius = plan.FittedRadius;
                capsule.height = plan.FittedHeight;
            }
        }

        /// <summary>
        /// Works on triggers too, but only for colliders still in the original or fitted shape.
        /// </summary>
        internal void Restore()
        {
            if (!collider || !plan.IsOriginalOrFitted(collider))
                return;
            if (collider is BoxCollider box)
            {
                box.center = plan.OriginalCenter;
                box.size = plan.OriginalSize;
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != plan.OriginalMesh)
                mesh.sharedMesh = plan.OriginalMesh;
            else if (collider is SphereCollider sphere)
                sphere.radius = plan.OriginalRadius;
            else if (collider is CapsuleCollider capsule)
            {
                capsule.radius = plan.OriginalRadius;
                capsule.height = plan.OriginalHeight;
            }
        }
    }

    /// <summary>
    /// Records a body mesh, matrix and submesh set already added to one envelope, so the same
    /// placement of the same mesh is not merged twice.
    /// </summary>
    private struct MeshInput
    {
        internal Mesh Mesh;
        internal Matrix4x4 Matrix;
        internal int[] SubMeshes;
    }
}
}
