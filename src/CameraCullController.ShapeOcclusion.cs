/*
 * Classifies world renderers such as trees, small plants, house pillars and leaves by tokens in
 * their hierarchy, mesh, material and component type names, then hides or restores the ones chosen
 * for shape occlusion. SetShapeState drives each renderer: membership in shapeOccluders decides
 * whether ApplyShapeOcclusion or RestoreRenderer runs, so each change happens once. Hiding either
 * swaps in a copy of the mesh with its leaf submeshes emptied, optionally paired with a
 * shadow-only proxy, or turns the whole renderer off after recording its forceRenderingOff and
 * shadowCastingMode. Per-renderer dictionaries hold the original mesh, the saved visual state, the
 * proxy and the reusable copy, and RestoreRenderer and ResetWorldState use them to put renderers
 * back and destroy what was created. ResetWorldState also resets the camera, zoom, free-look and
 * collision state and empties the classification caches.
 */
namespace CameraCull;

using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed partial class CameraCullController : MonoBehaviour
{
    /// <summary>
    /// Walks from source up through its parents to the first transform that has a component whose
    /// type name is TreeBase, compared case-insensitively, and lets SwampTreeCullPolicy judge that
    /// transform alone. It returns false with treeBase null when source is null or hierarchy has no
    /// swamp token. Once a TreeBase is found, treeBase stays set even if the policy returns false.
    /// </summary>
    private static bool FindVerticalSwampTreeBase(
        Transform source,
        string hierarchy,
        out Transform treeBase
    )
    {
        treeBase = null;
        bool looksLikeSwampTree =
            ContainsAny(hierarchy, swampTreeTokens);
        if (source == null || !looksLikeSwampTree)
        {
            return false;
        }
        for (Transform current = source;
            current != null;
            current = current.parent)
        {
            Component[] components = current.GetComponents<Component>();
            for (var i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                // Skips null entries, which GetComponents yields for components whose script is
                // missing.
                if (!component ||
                    !string.Equals(
                        component.GetType().Name,
                        "TreeBase",
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    continue;
                }
                treeBase = current;
                return SwampTreeCullPolicy.IsBreakableVerticalSwampTree(
                    looksLikeSwampTree,
                    true,
                    Vector3.Dot(current.up, Vector3.up)
                );
            }
        }
        return false;
    }

    /// <summary>
    /// Stone tokens always protect. Guck tokens protect unless the guck is attached. The other
    /// natural tokens protect only when the renderer is neither a breakable swamp tree nor attached
    /// guck, so a name that matches only nonCullableNaturalTokens with breakableSwampTree true
    /// returns false.
    /// </summary>
    private static bool IsProtectedNaturalCullNameForRenderer(
        string value,
        bool breakableSwampTree,
        bool attachedGuck = false
    )
    {
        if (ContainsAny(value, stoneTokens) ||
            (ContainsAny(value, guckTokens) && !attachedGuck))
        {
            return true;
        }
        return ContainsAny(value, nonCullableNaturalTokens) &&
            !breakableSwampTree &&
            !attachedGuck;
    }

    /// <summary>
    /// Classifies each renderer once and keeps the answer in smallVegetationClassification until
    /// ResetWorldState clears it. The order sets priority: a young tree or a large-tree hierarchy
    /// token forces false, small tokens in the hierarchy force true, then the mesh name is tested
    /// large-first, then material names for small tokens only. The bounds size decides only when no
    /// name does.
    /// </summary>
    private bool IsSmallVegetation(Renderer renderer)
    {
        if (!renderer)
        {
            return false;
        }

        if (smallVegetationClassification.TryGetValue(renderer,
            out bool cached))
        {
            return cached;
        }

        string hierarchyName = HierarchyName(renderer.transform);
        if (IsYoungTreeRenderer(renderer))
        {
            smallVegetationClassification[renderer] = false;
            return false;
        }
        if (ContainsAny(hierarchyName, largeTreeTokens))
        {
            smallVegetationClassification[renderer] = false;
            return false;
        }
        if (ContainsAny(hierarchyName, smallVegetationTokens))
        {
            smallVegetationClassification[renderer] = true;
            return true;
        }

        // For the mesh name the large-tree check runs before the small check, so a mesh name that
        // matches both lists counts as not small.
        Mesh mesh = GetRendererMesh(renderer);
        if (mesh)
        {
            if (ContainsAny(mesh.name, largeTreeTokens))
            {
                smallVegetationClassification[renderer] = false;
                return false;
            }
            if (ContainsAny(mesh.name, smallVegetationTokens))
            {
                smallVegetationClassification[renderer] = true;
                return true;
            }
        }

        Material[] materials = renderer.sharedMaterials;
        if (materials != null)
        {
            for (var i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material &&
                    ContainsAny(material.name, smallVegetationTokens))
                {
                    smallVegetationClassification[renderer] = true;
                    return true;
                }
            }
        }

        // renderer.bounds is in world space, so scale counts, and the result is cached from the
        // first call. A 1 by 2 by 2.4 bush is compact. A 2 by 3 by 1 shrub is not, because its
        // height of 3 exceeds 2.5.
        Bounds bounds = renderer.bounds;
        Vector3 size = bounds.size;
        bool compact = Mathf.Max(size.x, size.z) <= 2.5f && size.y <= 2.5f;
        smallVegetationClassification[renderer] = compact;
        return compact;
    }

    /// <summary>
    /// Uncached. It tests youngTreeTokens against the hierarchy name, then the mesh name, then each
    /// material name, and one hit is enough.
    /// </summary>
    private static bool IsYoungTreeRenderer(Renderer renderer)
    {
        if (!renderer)
        {
            return false;
        }
        if (ContainsAny(
            HierarchyName(renderer.transform),
            youngTreeTokens
        ))
        {
            return true;
        }
        Mesh mesh = GetRendererMesh(renderer);
        if (mesh && ContainsAny(mesh.name, youngTreeTokens))
        {
            return true;
        }
        Material[] materials = renderer.sharedMaterials;
        if (materials == null)
        {
            return false;
        }
        for (var i = 0; i < materials.Length; i++)
        {
            if (materials[i] &&
                ContainsAny(materials[i].name, youngTreeTokens))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Water surfaces, boats found by name or tag, and hierarchies naming a foundation, floor or
    /// roof are excluded first. A stone arch qualifies with a build-piece component, and a named
    /// pillar qualifies with an explicit pillar shape. Every accepting path also rejects boat
    /// objects.
    /// </summary>
    private bool IsHousePillarRenderer(Renderer renderer)
    {
        if (!renderer)
        {
            return false;
        }
        if (IsWaterSurfaceRenderer(renderer) ||
            IsBoatObjectByNameOrTag(renderer.transform))
        {
            return false;
        }

        string hierarchy = HierarchyName(renderer.transform);
        if (ContainsAny(hierarchy, foundationFloorRoofTokens))
        {
            return false;
        }
        if (ContainsAny(hierarchy, stoneArchTokens) &&
            HasBuildPieceComponent(renderer.transform))
        {
            return !IsBoatObject(renderer.transform);
        }
        bool explicitPillarName = ContainsAny(hierarchy, housePillarTokens);
        if (explicitPillarName &&
            IsExplicitPillarShape(renderer.bounds))
        {
            return !IsBoatObject(renderer.transform);
        }
        // A named pillar whose bounds fail the explicit-shape test skips this size test and still
        // qualifies below if it has a build-piece component. An unnamed renderer must be
        // pillar-sized and have one.
        if (!explicitPillarName && !IsPillarSized(renderer.bounds))
        {
            return false;
        }

        return HasBuildPieceComponent(renderer.transform) &&
            !IsBoatObject(renderer.transform);
    }

    private bool ShouldCullVegetation(Renderer renderer)
    {
        // The renderer && guard makes this false for a null renderer, and the null test below then
        // returns false.
        bool isYggdrasilSprout =
            renderer &&
            ContainsAny(
                GetCachedHierarchyName(renderer.transform),
                yggdrasilSproutTokens
            );
        // Renderers matching yggdrasilSproutTokens skip the small-vegetation exemption. Other
        // small vegetation is kept visible unless it also reads as a young tree.
        if (renderer == null ||
            IsWaterSurfaceRenderer(renderer) ||
            IsBoatObject(renderer.transform) ||
            !IsVegetationRenderer(renderer) ||
            (!isYggdrasilSprout &&
                IsSmallVegetation(renderer) &&
                !IsYoungTreeRenderer(renderer)))
        {
            return false;
        }
        // In leaves-only mode a renderer that passes the vegetation checks must still be a leaf
        // cull candidate.
        if (UsesLeavesOnly() && !IsLeafCullCandidate(renderer))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Vegetation is tested first. House pillars count only when ShouldCullHousePillars allows it
    /// and the renderer is not water or a boat.
    /// </summary>
    private bool ShouldCullConeRenderer(Renderer renderer)
    {
        if (renderer == null ||
            IsWaterSurfaceRenderer(renderer) ||
            IsBoatObject(renderer.transform))
        {
            return false;
        }
        if (ShouldCullVegetation(renderer))
        {
            return true;
        }
        return ShouldCullHousePillars() &&
            IsHousePillarRenderer(renderer);
    }

    /// <summary>
    /// A trunk token in the GameObject name, mesh name or any material name vetoes, even when leaf
    /// tokens also match. Leaf evidence comes from those same names and, only when none matches,
    /// from component type names.
    /// </summary>
    private static bool IsLeafRenderer(Renderer renderer)
    {
        if (!renderer)
        {
            return false;
        }

        if (ContainsAny(renderer.gameObject.name, trunkTokens))
        {
            return false;
        }
        bool hasLeafSignature =
            ContainsAny(
                renderer.gameObject.name,
                explicitLeafRendererTokens
            );
        Mesh mesh = GetRendererMesh(renderer);
        if (mesh && ContainsAny(mesh.name, trunkTokens))
        {
            return false;
        }
        hasLeafSignature |=
            mesh &&
            ContainsAny(mesh.name, explicitLeafRendererTokens);

        Material[] materials = renderer.sharedMaterials;
        bool hasMaterialLeafSignature = false;
        if (materials != null)
        {
            for (var i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                // The trunk veto fires inside the loop, so a trunk-named material after a
                // leaf-named one still returns false.
                if (material &&
                    ContainsAny(material.name, trunkTokens))
                {
                    return false;
                }
                if (material &&
                    ContainsAny(material.name, explicitLeafRendererTokens))
                {
                    hasMaterialLeafSignature = true;
                }
            }
        }

        if (hasLeafSignature || hasMaterialLeafSignature)
        {
            return true;
        }

        Component[] components = renderer.GetComponents<Component>();
        for (var i = 0; i < components.Length; i++)
        {
            Component component = components[i];
            if (component &&
                ContainsAny(
                    component.GetType().Name,
                    explicitLeafRendererTokens
                ))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A mesh with separately addressable leaf submeshes counts before any trunk veto is checked.
    /// Null materials count as neither leaf nor non-leaf here.
    /// </summary>
    private static bool IsYggdrasilSproutLeafRenderer(
        Renderer renderer
    )
    {
        if (!renderer)
        {
            return false;
        }
        if (HasSeparatelyAddressableLeafSubmeshes(renderer))
        {
            return true;
        }
        if (ContainsAny(renderer.gameObject.name, trunkTokens))
        {
            return false;
        }
        Mesh mesh = GetRendererMesh(renderer);
        if (mesh && ContainsAny(mesh.name, trunkTokens))
        {
            return false;
        }
        Material[] materials = renderer.sharedMaterials;
        bool hasLeafMaterial = false;
        bool hasNonLeafMaterial = false;
        if (materials != null)
        {
            for (var i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (!material)
                {
                    continue;
                }
                if (ContainsAny(
                    material.name,
                    explicitLeafRendererTokens
                ))
                {
                    hasLeafMaterial = true;
                }
                else
                {
                    hasNonLeafMaterial = true;
                }
            }
        }
        // A renderer that mixes leaf and non-leaf materials is rejected, so the whole-renderer
        // hide in ApplyShapeOcclusion does not also take its non-leaf material.
        if (hasLeafMaterial && hasNonLeafMaterial)
        {
            return false;
        }
        return IsLeafRenderer(renderer);
    }

    /// <summary>
    /// Pairs submesh i with material i. A submesh with no material, either past the end of the
    /// array or null, counts as non-leaf. It returns true only for a readable mesh with two or more
    /// submeshes where at least one submesh is leaf and one is not. For example, three submeshes
    /// with materials [trunk-named, leaf-named] gives leaf for submesh 1 and other for submeshes 0
    /// and 2, so the result is true.
    /// </summary>
    private static bool HasSeparatelyAddressableLeafSubmeshes(
        Renderer renderer
    )
    {
        Mesh mesh = GetRendererMesh(renderer);
        Material[] materials = renderer
            ? renderer.sharedMaterials
            : null;
        if (!mesh ||
            !mesh.isReadable ||
            mesh.subMeshCount < 2 ||
            materials == null)
        {
            return false;
        }

        bool hasLeaf = false;
        bool hasOther = false;
        for (var subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
        {
            Material material = subMesh < materials.Length
                ? materials[subMesh]
                : null;
            if (material &&
                ContainsAny(material.name, explicitLeafRendererTokens))
            {
                hasLeaf = true;
            }
            else
            {
                hasOther = true;
            }
        }
        return hasLeaf && hasOther;
    }

    /// <summary>
    /// The collider counts as the player's own when it is on or under player, anywhere under the
    /// same root, or on a rigidbody that is the player or its child. If player is parented under
    /// another object, every collider under that root counts.
    /// </summary>
    private static bool IsOwnCollider(
        Collider collider,
        Transform player
    )
    {
        if (!collider || !player)
        {
            return false;
        }
        Transform candidate = collider.transform;
        if (candidate == player || candidate.IsChildOf(player))
        {
            return true;
        }
        if (candidate.root == player.root)
        {
            return true;
        }
        Rigidbody body = collider.attachedRigidbody;
        Transform bodyTransform = body
            ? body.transform
            : null;
        return bodyTransform &&
            (bodyTransform == player ||
                bodyTransform.IsChildOf(player));
    }

    /// <summary>
    /// Unlike IsProtectedNaturalCullNameForRenderer, guck tokens do not count here and nothing is
    /// exempt.
    /// </summary>
    private static bool IsProtectedNaturalCullName(string value)
    {
        return ContainsAny(value, stoneTokens) ||
            ContainsAny(value, nonCullableNaturalTokens);
    }

    /// <summary>
    /// Destroyed or null renderers count as transient, and so do objects whose name carries the
    /// shadow-proxy marker. Particle, trail and line renderers count too, matched by exact type
    /// name, so subclasses do not match.
    /// </summary>
    private static bool IsTransientRenderer(Renderer renderer)
    {
        if (!renderer)
        {
            return true;
        }
        if (renderer.gameObject.name.IndexOf(
            "ImmersiveCameraEnhanced",
            StringComparison.OrdinalIgnoreCase
        ) >= 0)
        {
            return true;
        }
        string typeName = renderer.GetType().Name;
        return string.Equals(typeName, "ParticleSystemRenderer",
                StringComparison.Ordinal) ||
            string.Equals(typeName, "TrailRenderer",
                StringComparison.Ordinal) ||
            string.Equals(typeName, "LineRenderer",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The HashSet Add and Remove results make repeated calls harmless: hiding an already-hidden
    /// renderer does nothing, and restore runs only for a renderer currently in shapeOccluders. The
    /// verbose counters therefore count only real changes.
    /// </summary>
    private void SetShapeState(Renderer renderer, bool hide)
    {
        if (!renderer)
        {
            return;
        }
        if (hide)
        {
            if (shapeOccluders.Add(renderer))
            {
                verboseHideTransitions++;
                ApplyShapeOcclusion(renderer);
            }
        }
        else if (shapeOccluders.Remove(renderer))
        {
            verboseRestoreTransitions++;
            RestoreRenderer(renderer);
        }
    }

    /// <summary>
    /// Looks up the local player's placement ghost at most once per frame and caches it in
    /// activePlacementGhost, so later calls in the same frame only compare transforms.
    /// </summary>
    private bool IsPlacementPreviewCollider(
        Collider collider,
        Transform player
    )
    {
        if (!collider || !player)
        {
            return false;
        }
        int frame = Time.frameCount;
        if (placementGhostRefreshFrame != frame)
        {
            placementGhostRefreshFrame = frame;
            activePlacementGhost = null;
            EnsureReflection();
            try
            {
                Component localPlayer =
                    GetRuntimeLocalPlayer();
                // Only the ghost of the player passed in is used. A different local player, an
                // inactive ghost or a reflection failure leaves activePlacementGhost null, so no
                // collider counts as a preview for the rest of that frame.
                if (localPlayer &&
                    localPlayer.transform == player &&
                    ReadMember(
                        placementGhostMember,
                        localPlayer
                    ) is GameObject ghost &&
                    ghost.activeInHierarchy)
                {
                    activePlacementGhost = ghost.transform;
                }
            }
            catch
            {
                activePlacementGhost = null;
            }
        }
        return activePlacementGhost &&
            (collider.transform == activePlacementGhost ||
                collider.transform.IsChildOf(activePlacementGhost));
    }

    private void ApplyShapeOcclusion(Renderer renderer)
    {
        if (!renderer)
        {
            return;
        }
        // Sprout renderers either get the submesh trim or, if all their materials are leaves, a
        // whole hide. Any other sprout renderer stays visible but remains in shapeOccluders.
        if (ContainsAny(
            GetCachedHierarchyName(renderer.transform),
            yggdrasilSproutTokens
        ))
        {
            if (HasSeparatelyAddressableLeafSubmeshes(renderer))
            {
                ApplyV1LeafSubmeshCull(renderer);
                return;
            }
            if (IsYggdrasilSproutLeafRenderer(renderer))
            {
                RestoreLeafOnlyMesh(renderer);
                HideRenderer(renderer);
            }
            return;
        }
        // Other vegetation in leaves-only mode tries the submesh trim first and falls back to a
        // whole hide when ApplyV1LeafSubmeshCull returns false.
        if (IsVegetationRenderer(renderer) &&
            UsesLeavesOnly() &&
            ApplyV1LeafSubmeshCull(renderer))
        {
            return;
        }
        // The original mesh goes back and any shadow proxy is switched off before the whole hide,
        // so an earlier trim does not stay active.
        RestoreLeafOnlyMesh(renderer);
        HideRenderer(renderer);
    }

    /// <summary>
    /// Returns true when the renderer now shows a copy of its mesh with the leaf submeshes emptied.
    /// A copy made from the same source mesh is reused, and a copy made from a different source is
    /// destroyed and rebuilt.
    /// </summary>
    private bool ApplyV1LeafSubmeshCull(Renderer renderer)
    {
        if (!renderer)
        {
            return false;
        }
        Mesh source = GetRendererMesh(renderer);
        if (!source || !source.isReadable || source.subMeshCount < 2)
        {
            return false;
        }
        Material[] materials = renderer.sharedMaterials;
        if (materials == null)
        {
            return false;
        }

        if (leafOnlyReusableMeshes.TryGetValue(
            renderer,
            out Mesh cachedMesh
        ) &&
            cachedMesh &&
            leafOnlyReusableSources.TryGetValue(
                renderer,
                out Mesh cachedSource
            ) &&
            cachedSource == source)
        {
            // Registers the original mesh again so RestoreLeafOnlyMesh can swap it back. The proxy
            // that the last restore switched off is turned on again, but this path never creates a
            // proxy.
            leafOnlyOriginalMeshes[renderer] = source;
            leafOnlyMeshes[renderer] = cachedMesh;
            AssignRendererMesh(renderer, cachedMesh);
            if (leafOnlyShadowObjects.TryGetValue(
                renderer,
                out GameObject shadowProxy
            ) && shadowProxy)
            {
                Renderer proxyRenderer = shadowProxy
                    .GetComponent<Renderer>();
                if (proxyRenderer)
                {
                    proxyRenderer.forceRenderingOff = false;
                }
            }
            return true;
        }
        if (leafOnlyReusableMeshes.TryGetValue(
            renderer,
            out Mesh obsoleteMesh
        ) && obsoleteMesh)
        {
            UnityEngine.Object.Destroy(obsoleteMesh);
        }
        leafOnlyReusableMeshes.Remove(renderer);
        leafOnlyReusableSources.Remove(renderer);

        var leafSubMesh = new bool[source.subMeshCount];
        bool hasLeafMaterial = false;
        bool hasNonLeafMaterial = false;
        for (var subMesh = 0; subMesh < source.subMeshCount; subMesh++)
        {
            Material material = subMesh < materials.Length
                ? materials[subMesh]
                : null;
            bool isLeaf = material &&
                ContainsAny(
                    material.name,
                    explicitLeafRendererTokens
                );
            leafSubMesh[subMesh] = isLeaf;
            hasLeafMaterial |= isLeaf;
            hasNonLeafMaterial |= !isLeaf;
        }
        // Trimming needs both kinds of submesh. All-leaf or no-leaf meshes return false, and the
        // caller then hides the whole renderer.
        if (!hasLeafMaterial || !hasNonLeafMaterial)
        {
            return false;
        }

        try
        {
            // Instantiate makes a copy, so the shared mesh asset used by other renderers is left
            // unchanged.
            Mesh leafMesh = UnityEngine.Object.Instantiate(source);
            if (!leafMesh)
            {
                return false;
            }
            leafMesh.name =
                source.name + " (Immersive Camera Enhanced V1 Leaves)";
            // HideAndDontSave keeps the copy out of the hierarchy and out of automatic unloading,
            // which is why ResetWorldState destroys these copies itself.
            leafMesh.hideFlags = HideFlags.HideAndDontSave;
            for (var subMesh = 0; subMesh < source.subMeshCount; subMesh++)
            {
                if (!leafSubMesh[subMesh])
                {
                    continue;
                }
                // Emptying a leaf submesh's indices keeps the vertex data and the submesh count,
                // so material slot i still lines up with submesh i.
                leafMesh.SetIndices(
                    Array.Empty<int>(),
                    source.GetTopology(subMesh),
                    subMesh,
                    false
                );
            }
            // With calculateBounds false, the source bounds are copied so the trimmed tree keeps
            // its full culling box.
            leafMesh.bounds = source.bounds;
            leafOnlyReusableSources[renderer] = source;
            leafOnlyReusableMeshes[renderer] = leafMesh;
            leafOnlyOriginalMeshes[renderer] = source;
            leafOnlyMeshes[renderer] = leafMesh;
            AssignRendererMesh(renderer, leafMesh);
            if (Plugin.PreserveVegetationShadows != null &&
                Plugin.PreserveVegetationShadows.Value)
            {
                CreateLeafShadowProxy(renderer, source);
            }
            // The proxy may already exist from an earlier trim, because CreateLeafShadowProxy
            // returns early for a renderer that already has one, so it is switched back on here.
            if (leafOnlyShadowObjects.TryGetValue(
                renderer,
                out GameObject shadowProxy
            ) && shadowProxy)
            {
                Renderer proxyRenderer = shadowProxy
                    .GetComponent<Renderer>();
                if (proxyRenderer)
                {
                    proxyRenderer.forceRenderingOff = false;
                }
            }
            return true;
        }
        catch (Exception exception)
        {
            // The exception is reported and false is returned, so the caller falls back to a whole
            // hide.
            Plugin.Report(exception);
            return false;
        }
    }

    /// <summary>
    /// Captures only the first time: a renderer already recorded keeps its earliest state, so a
    /// second HideRenderer does not save the hidden state as the original. The forceRenderingOff
    /// key stands for both dictionaries.
    /// </summary>
    private void CaptureRendererVisualState(Renderer renderer)
    {
        if (!renderer || originalForceRenderingOff.ContainsKey(renderer))
        {
            return;
        }
        originalForceRenderingOff[renderer] =
            renderer.forceRenderingOff;
        originalShadowCastingMode[renderer] =
            renderer.shadowCastingMode;
    }

    /// <summary>
    /// Writes back whatever was captured and then forgets it, so the next hide captures fresh
    /// values.
    /// </summary>
    private void RestoreRendererVisualState(Renderer renderer)
    {
        if (!renderer)
        {
            return;
        }
        if (originalForceRenderingOff.TryGetValue(
            renderer,
            out bool forceRenderingOff
        ))
        {
            renderer.forceRenderingOff = forceRenderingOff;
        }
        if (originalShadowCastingMode.TryGetValue(
            renderer,
            out ShadowCastingMode shadowCastingMode
        ))
        {
            renderer.shadowCastingMode = shadowCastingMode;
        }
        originalForceRenderingOff.Remove(renderer);
        originalShadowCastingMode.Remove(renderer);
    }

    /// <summary>
    /// Puts the original mesh back and switches the proxy off, but keeps the proxy and the reusable
    /// copy for the next trim. Only the active-swap entries are dropped.
    /// </summary>
    private void RestoreLeafOnlyMesh(Renderer renderer)
    {
        if (!renderer)
        {
            return;
        }
        if (leafOnlyOriginalMeshes.TryGetValue(
            renderer,
            out Mesh sourceMesh
        ) && sourceMesh)
        {
            AssignRendererMesh(renderer, sourceMesh);
        }
        if (leafOnlyShadowObjects.TryGetValue(
            renderer,
            out GameObject shadowProxy
        ) && shadowProxy)
        {
            Renderer proxyRenderer = shadowProxy
                .GetComponent<Renderer>();
            if (proxyRenderer)
            {
                proxyRenderer.forceRenderingOff = true;
            }
        }
        leafOnlyOriginalMeshes.Remove(renderer);
        leafOnlyMeshes.Remove(renderer);
    }

    private void CreateLeafShadowProxy(
        Renderer sourceRenderer,
        Mesh sourceMesh
    )
    {
        if (!sourceRenderer ||
            !sourceMesh ||
            leafOnlyShadowObjects.ContainsKey(sourceRenderer))
        {
            return;
        }
        // Only a MeshRenderer with a MeshFilter gets a proxy. Skinned or filterless renderers keep
        // only their trimmed mesh.
        if (!(sourceRenderer is MeshRenderer) ||
            !sourceRenderer.GetComponent<MeshFilter>())
        {
            return;
        }
        // The name carries the prefix IsTransientRenderer looks for, so the proxy is never taken
        // for a leaf renderer of the tree and trimmed itself.
        var proxy = new GameObject(
            sourceRenderer.gameObject.name +
                " (ImmersiveCameraEnhanced Leaf Shadows)"
        );
        proxy.hideFlags = HideFlags.HideAndDontSave;
        // Copying the layer keeps the same camera and light culling masks for the proxy.
        proxy.layer = sourceRenderer.gameObject.layer;
        // The proxy becomes a sibling with copied local position, rotation and scale, so it lies
        // over the source renderer as placed when it was created.
        proxy.transform.SetParent(
            sourceRenderer.transform.parent,
            false
        );
        proxy.transform.localPosition = sourceRenderer.transform.localPosition;
        proxy.transform.localRotation = sourceRenderer.transform.localRotation;
        proxy.transform.localScale = sourceRenderer.transform.localScale;
        var filter = proxy.AddComponent<MeshFilter>();
        // The proxy draws the full untrimmed mesh with all materials as shadows only, so the
        // emptied leaves still cast shadows while they are not drawn.
        filter.sharedMesh = sourceMesh;
        var renderer = proxy.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
        renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        renderer.receiveShadows = false;
        renderer.forceRenderingOff = false;
        leafOnlyShadowObjects[sourceRenderer] = proxy;
    }

    /// <summary>
    /// Sets the mesh through MeshFilter when present, otherwise on a SkinnedMeshRenderer. Any other
    /// renderer type is left unchanged.
    /// </summary>
    private static void AssignRendererMesh(
        Renderer renderer,
        Mesh mesh
    )
    {
        if (!renderer || !mesh)
        {
            return;
        }
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        if (filter)
        {
            filter.sharedMesh = mesh;
            return;
        }
        if (renderer is SkinnedMeshRenderer skinned)
        {
            skinned.sharedMesh = mesh;
        }
    }

    private void ClearShapeOccluders()
    {
        if (shapeOccluders.Count == 0)
        {
            return;
        }
        // Copies the set into scratch before clearing it, so RestoreRenderer works over a stable
        // list and the set is already empty while renderers are restored.
        shapeOccluderScratch.Clear();
        foreach (Renderer renderer in shapeOccluders)
        {
            shapeOccluderScratch.Add(renderer);
        }
        shapeOccluders.Clear();
        shapeOccluderExitMisses.Clear();
        shapeOccluderOutsideSince.Clear();
        for (var i = 0; i < shapeOccluderScratch.Count; i++)
        {
            Renderer renderer = shapeOccluderScratch[i];
            RestoreRenderer(renderer);
        }
    }

    /// <summary>
    /// Captures the state before any change so RestoreRenderer can undo it. Vegetation with
    /// PreserveVegetationShadows switched on keeps rendering in shadows-only mode, so it leaves the
    /// view but still casts shadows. Everything else is switched off fully.
    /// </summary>
    private void HideRenderer(Renderer renderer)
    {
        if (!renderer)
        {
            return;
        }

        CaptureRendererVisualState(renderer);
        if (Plugin.PreserveVegetationShadows.Value &&
            IsVegetationRenderer(renderer))
        {
            renderer.forceRenderingOff = false;
            renderer.shadowCastingMode =
                ShadowCastingMode.ShadowsOnly;
            return;
        }
        renderer.forceRenderingOff = true;
    }

    private void RestoreRenderer(Renderer renderer)
    {
        // Swaps the mesh back first, then restores forceRenderingOff and the shadow mode.
        RestoreLeafOnlyMesh(renderer);
        RestoreRendererVisualState(renderer);
    }

    /// <summary>
    /// Destroys each probe's whole GameObject, not only the collider, then empties the tracking
    /// collections.
    /// </summary>
    private void ClearYoungTreeProbes()
    {
        foreach (CapsuleCollider probe in youngTreeProbeColliders.Values)
        {
            if (probe)
            {
                UnityEngine.Object.Destroy(probe.gameObject);
            }
        }
        youngTreeProbeColliders.Clear();
        youngTreeProbeOwners.Clear();
        youngTreeProbeBounds.Clear();
        youngTreeProbeDesired.Clear();
        youngTreeProbeScratch.Clear();
    }

    private void ResetWorldState()
    {
        ResetFirstPersonWorld();
        ResetCameraEnvironment();
        HideRetainedOverlay();
        ResetCameraRenderAnchor();
        ResetNativeCameraCollision();
        // Undoes the collision distance reduction through the first-person path if that path
        // applied it, and through the third-person instance otherwise.
        if (firstPersonDistanceApplied)
        {
            FinishCollisionDistanceReductionForFirstPerson(
                firstPersonCameraInstance
            );
        }
        else
        {
            RestoreCollisionDistanceReduction(
                collisionDistanceReductionInstance,
                true
            );
        }
        ResetCollisionDistancePending();
        collisionDistanceClearStartedAt = -1f;
        RestoreConfiguredCameraMaximumDistances();
        distanceHud.Reset();
        RestoreAutomaticCrosshairPosition();
        ResetConfiguredCrosshairState();
        RestoreCameraZoomFov();
        RestoreFirstPersonCamera();
        RestoreThirdPersonCameraFov();
        cameraZoomMagnification = 1f;
        cameraZoomTargetMagnification = 1f;
        cameraZoomActive = false;
        cameraZoomWasHeld = false;
        cameraZoomScrollFrame = -1;
        cameraZoomStateFrame = -1;
        cameraDistanceStateInstance = null;
        cameraDistanceSmoothed = 0f;
        cameraDistanceTarget = 0f;
        cameraDistanceStateReady = false;
        cameraBasePositionReferenceDistance = 0f;
        cameraBasePositionReferenceFrame = -1;
        zoomInputFrame = -1;
        zoomInputHeldCached = false;
        freeLookActive = false;
        freeLookReturning = false;
        freeLookYaw = 0f;
        freeLookPitch = 0f;
        freeLookInputFrame = -1;
        freeLookInitialRotation = Quaternion.identity;
        freeLookInitialTransformReady = false;
        advancedShelterState.Reset();
        advancedCameraTemporaryDisableState.Reset();
        advancedCameraDisableKeyWasPressed = false;
        nextAdvancedTemporaryShelterCheckAt = 0f;
        caveMapFeature.Reset();
        restStateFrame = -1;
        cachedRestState = false;
        advancedShelterPlayer = null;
        advancedShelterGetter = null;
        swimmingDelegatePlayer = null;
        localPlayerSwimmingDelegate = null;
        swimmingDelegateBindFailed = false;
        cameraCollisionDetectedThisUpdate = false;
        cameraCylinderContactHistoryReady = false;
        cameraCylinderRequestedOrbitReady = false;
        cameraCylinderWasAdvanced = false;
        cameraCylinderWasAdvancedHeightRadial = false;
        advancedCameraRequestedOrbitInstance = null;
        advancedCameraRequestedOrbitFrame = -1;
        advancedCameraRequestedOrbitPosition = Vector3.zero;
        requestedThirdPersonOrbitCameraInstance = null;
        requestedThirdPersonOrbitDistance = 0f;
        requestedThirdPersonOrbitDistanceReady = false;
        cameraCylinderCollisionLogActive = false;
        cameraCylinderClearStartedAt = -1f;
        cameraCylinderStableSafeDistance = 0f;
        cameraCylinderLatchedBlocker = null;
        collisionDistanceReductionActive = false;
        collisionDistanceReductionInstance = null;
        collisionDistanceRestoreTarget = 0f;
        collisionDistanceLastWritten = 0f;
        DestroyDamageDirectionArrow();
        ResetCameraPositionSmoothing();
        cachedBoatState = false;
        nextBoatStateCheck = 0f;
        cachedBoatCollisionBypass = false;
        nextBoatCollisionBypassCheck = 0f;
        // The scan coroutine is stopped before the caches below are emptied, so it cannot resume
        // with them.
        if (scanRoutine != null)
        {
            StopCoroutine(scanRoutine);
            scanRoutine = null;
        }
        // Restores the renderers that are currently occluded. The loop after it catches any
        // renderer whose visual state was captured outside that set.
        ClearShapeOccluders();
        ClearYoungTreeProbes();
        // Copies the keys first, because RestoreRenderer removes entries from
        // originalForceRenderingOff during the loop.
        var forceRenderingEntries = new List<Renderer>(
            originalForceRenderingOff.Keys
        );
        for (var i = 0; i < forceRenderingEntries.Count; i++)
        {
            RestoreRenderer(forceRenderingEntries[i]);
        }
        var leafMeshRenderers = new List<Renderer>(
            leafOnlyMeshes.Keys
        );
        for (var i = 0; i < leafMeshRenderers.Count; i++)
        {
            RestoreLeafOnlyMesh(leafMeshRenderers[i]);
        }
        // The reusable copies are HideAndDontSave meshes and are destroyed explicitly here.
        foreach (Mesh mesh in leafOnlyReusableMeshes.Values)
        {
            if (mesh)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        leafOnlyReusableMeshes.Clear();
        leafOnlyReusableSources.Clear();
        // Proxies are destroyed only now. Restores merely switch them off.
        foreach (GameObject proxy in leafOnlyShadowObjects.Values)
        {
            if (proxy)
            {
                UnityEngine.Object.Destroy(proxy);
            }
        }
        leafOnlyShadowObjects.Clear();
        originalShadowCastingMode.Clear();
        // Empty arrays and renderersDiscovered set to false make the next scan rediscover
        // renderers from scratch.
        vegetationRenderers = new Renderer[0];
        housePillarRenderers = new Renderer[0];
        renderersDiscovered = false;
        vegetationClassification.Clear();
        nativeSwampTree2Cullability.Clear();
        waterRendererClassification.Clear();
        smallVegetationClassification.Clear();
        vegetationColliderClassification.Clear();
        entityColliderClassification.Clear();
        structureColliderClassification.Clear();
        foundationFloorRoofColliderClassification.Clear();
        housePillarColliderClassification.Clear();
        boatRootComponentClassification.Clear();
        foundationWoodClassification.Clear();
        waterColliderClassification.Clear();
        doorAnimationCollision.Clear();
        mobRendererClassification.Clear();
        hierarchyNameCache.Clear();
        vegetationSpatialGrid.Clear();
        spatialQueryCandidates.Clear();
        shapeOccluderScratch.Clear();
        shapeOccluderExitMisses.Clear();
        shapeOccluderOutsideSince.Clear();
        colliderRendererCache.Clear();
        treeRendererCache.Clear();
        vegetationRootCache.Clear();
        vegetationRootCameraSideState.Clear();
        meshVertexCache.Clear();
        meshTriangleCache.Clear();
        spatialQueryCursor = 0;
        unknownCameraColliders.Clear();
        unknownCameraColliderLogCount = 0;
        verboseHideTransitions = 0;
        verboseRestoreTransitions = 0;
        lastShapeQueryTicks = 0L;
        peakShapeQueryTicks = 0L;
        lastVolumeUpdateTicks = 0L;
        peakVolumeUpdateTicks = 0L;
        lastCpuPercent = 0f;
        lastProcessThreadCount = 0;
        cpuSampleTimestamp = 0L;
        cpuSampleProcessTime = TimeSpan.Zero;
        lastGc0Collections = 0;
        lastGc1Collections = 0;
        lastGc2Collections = 0;
        peakFrameMs = 0f;
        framesOver16Ms = 0;
        framesOver33Ms = 0;
        framesOver100Ms = 0;
        nextVerboseStatusAt = 0f;
        nextShapeQueryAt = 0f;
        previousPlayerPositionReady = false;
        towardCameraMovementFrames = 0;
        towardCameraMovementStartedAt = -1f;
        activePlacementGhost = null;
        placementGhostRefreshFrame = -1;
        temporaryLeavesOnlyActive = false;
        visualModeInitialized = false;
        debugCylinderReady = false;
        mainVolumeReady = false;
        // The occlusion cylinder is disabled rather than destroyed, so it can be used again once
        // the volume is rebuilt.
        if (occlusionCylinderCollider)
        {
            occlusionCylinderCollider.enabled = false;
        }
    }
}
