/*
 * Decides whether the camera may pass through a collider and how far along the camera path a
 * blocking collider counts as hit. Classifiers match hierarchy names, tags and component type
 * names against token lists, walking up the transform hierarchy, and store each answer in a
 * dictionary keyed by collider, root or start transform. ShouldIgnoreCameraCollider runs these
 * classifiers in a fixed order, gated by plugin settings, and caches the verdict.
 * GetCameraCollisionDistance then turns an accepted hit into a distance: it may shrink the
 * collider's thinnest axis and search along the path for contact with that reduced shape, then
 * keeps the camera clear of floor and roof undersides. The static geometry helpers at the end map
 * points between the full and reduced local spaces for those searches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Returns the topmost transform, at most 12 levels up from start (start included), that
        /// has a component whose type name contains "tree" or whose object name matches the
        /// tree-root or young-tree tokens. Each later match overwrites the earlier one, so a match
        /// on a higher ancestor wins over one on start itself.
        /// </summary>
        private Transform FindVegetationRoot(Transform start)
        {
            if (!start)
            {
                return null;
            }

            if (vegetationRootCache.TryGetValue(start, out Transform cached))
            {
                return cached;
            }

            Transform originalStart = start;
            Transform result = null;
            // The loop condition also stops at the scene root, where start.parent becomes null.
            // For example, a match at depth 2 and another at depth 7 return the depth-7 transform.
            for (int depth = 0; depth < 12 && start; depth++, start = start.parent)
            {
                Component[] components = start.GetComponents<Component>();
                for (int index = 0; index < components.Length; index++)
                {
                    string typeName = components[index]
                        ? components[index].GetType().Name.ToLowerInvariant()
                        : string.Empty;
                    if (typeName.Contains("tree") || typeName.Contains("treebase"))
                    {
                        result = start;
                    }
                }

                string name = start.gameObject.name;
                if (ContainsAny(name, treeRootTokens) || ContainsAny(name, youngTreeTokens))
                {
                    result = start;
                }
            }

            // The key is originalStart because the loop has already moved start up the hierarchy.
            // A null result is stored too, so a start with no tree ancestor is not walked again.
            vegetationRootCache[originalStart] = result;
            return result;
        }

        private Renderer[] GetCachedTreeRenderers(Transform root)
        {
            if (!root)
            {
                return Array.Empty<Renderer>();
            }

            // A stored null array counts as a miss and is refilled. The lookup includes inactive
            // children. Renderers added under root after the array was captured are not in the
            // stored array.
            if (!treeRendererCache.TryGetValue(root, out Renderer[] renderers) || renderers == null)
            {
                renderers = root.GetComponentsInChildren<Renderer>(true);
                treeRendererCache[root] = renderers;
            }

            return renderers;
        }

        /// <summary>
        /// A renderer is a candidate if it is a leaf renderer, if it has leaf submeshes that can be
        /// addressed separately, or, failing both, if the swamp-tree check passes on its hierarchy
        /// name. A missing renderer is never a candidate.
        /// </summary>
        private bool IsLeafCullCandidate(Renderer renderer)
        {
            if (!renderer)
            {
                return false;
            }

            if (IsLeafRenderer(renderer) || HasSeparatelyAddressableLeafSubmeshes(renderer))
            {
                return true;
            }

            string hierarchyName = HierarchyName(renderer.transform);
            return IsNativeSwampTreeGuck(renderer.transform, hierarchyName);
        }

        private bool IsBoatObjectByNameOrTag(Transform source)
        {
            if (!source)
            {
                return false;
            }

            // The hierarchy-name test comes first. The tag test then walks every ancestor up to
            // the scene root, with no depth limit.
            if (ContainsAny(GetCachedHierarchyName(source), boatPrefabTokens))
            {
                return true;
            }

            for (Transform current = source; current; current = current.parent)
            {
                if (ContainsAny(current.gameObject.tag, boatTagTokens))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A name or tag match returns at once. Otherwise the answer comes from a search for known
        /// boat component types, which is cached per root transform.
        /// </summary>
        private bool IsBoatObject(Transform source)
        {
            if (IsBoatObjectByNameOrTag(source))
            {
                return true;
            }

            Transform root = source.root;
            if (!root)
            {
                return false;
            }

            // The cache key is the root, but the search below starts at source. So the first
            // object checked under a root decides the stored answer for every later object under
            // that root.
            if (boatRootComponentClassification.TryGetValue(root, out bool cachedClassification))
            {
                return cachedClassification;
            }

            // The flag is set before the loop, so type-name resolution runs once. Names that
            // AccessTools cannot resolve are dropped, and an empty array makes every uncached root
            // classify as not a boat.
            if (!boatComponentTypesResolved)
            {
                boatComponentTypesResolved = true;
                var resolved = new List<Type>(boatComponentTypeNames.Length);
                for (int i = 0; i < boatComponentTypeNames.Length; i++)
                {
                    Type type = AccessTools.TypeByName(boatComponentTypeNames[i]);
                    if (type != null)
                    {
                        resolved.Add(type);
                    }
                }

                boatComponentTypes = resolved.ToArray();
            }

            bool classification = false;
            // Walks from source up to the root and stops at the first ancestor carrying any
            // resolved boat component type.
            for (Transform current = source; current; current = current.parent)
            {
                for (int i = 0; i < boatComponentTypes.Length; i++)
                {
                    if (current.GetComponent(boatComponentTypes[i]))
                    {
                        classification = true;
                        break;
                    }
                }

                if (classification)
                {
                    break;
                }
            }

            boatRootComponentClassification[root] = classification;
            return classification;
        }

        private bool RendererTouchesAnyOcclusionVolume(Renderer renderer)
        {
            return RendererTouchesActiveVolume(renderer);
        }

        /// <summary>
        /// Caching wrapper around IsVegetationColliderUncached. The first answer for a collider is
        /// reused on later calls.
        /// </summary>
        private bool IsVegetationCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (vegetationColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            bool classified = IsVegetationColliderUncached(collider);
            vegetationColliderClassification[collider] = classified;
            return classified;
        }

        /// <summary>
        /// The checks run in this order: boats, water and entities are never vegetation; then the
        /// Ashlands rule and stone names keep a collider solid. After that, vegetation names or
        /// tags say yes, structure names say no, and a shape-plus-component test decides the rest.
        /// </summary>
        private bool IsVegetationColliderUncached(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (IsBoatObject(collider.transform))
            {
                return false;
            }

            if (IsWaterSurfaceCollider(collider) || IsEntityCollider(collider))
            {
                return false;
            }

            EnsureTokenCache();
            string hierarchyName = GetCachedHierarchyName(collider.transform);

            if (CameraCollisionFilterRules.ShouldKeepAshlandsColliderSolid(hierarchyName))
            {
                return false;
            }

            // Stone features placed under vegetation parents stay solid.
            if (ContainsAny(hierarchyName, stoneTokens))
            {
                return false;
            }

            // These names are tested before structure names. A hierarchy name that contains both a
            // vegetation token and a structure token therefore counts as vegetation.
            if (ContainsAny(hierarchyName, vegetationTokens) || ContainsAny(hierarchyName, largeTreeTokens))
            {
                return true;
            }

            if (ContainsAny(collider.gameObject.tag, vegetationTagTokens))
            {
                return true;
            }

            if (ContainsAny(hierarchyName, structureTokens))
            {
                return false;
            }

            // A tall, narrow collider may be a tree trunk; it counts as vegetation only
            // when a component on it or a parent has a vegetation-like type name.
            Vector3 size = collider.bounds.size;
            // Requires a height of at least 0.75 and at least 1.15 times the wider horizontal
            // side. For example, bounds of 0.5 by 3 by 0.6 pass (3 is at least 0.69), while a 2 by
            // 2 by 2 cube fails (2 is below 2.3).
            if (size.y < 0.75f || size.y < Mathf.Max(size.x, size.z) * 1.15f)
            {
                return false;
            }

            // This includes the collider's own object and inactive ancestors. Missing components
            // map to an empty type name, which matches nothing.
            Component[] components = collider.GetComponentsInParent<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                string typeName = components[i]
                    ? components[i].GetType().Name.ToLowerInvariant()
                    : string.Empty;
                if (typeName.Contains("tree")
                    || typeName.Contains("plant")
                    || typeName.Contains("vegetation")
                    || typeName.Contains("bush")
                    || typeName.Contains("sapling")
                    || typeName.Contains("mushroom")
                    || typeName.Contains("foliage")
                    || typeName.Contains("leaf")
                    || typeName.Contains("treelog")
                    || typeName.Contains("treebase")
                    || typeName.Contains("stump")
                    || typeName.Contains("stubbe"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The answer is cached per collider, and every return path stores it. Non-pillar tokens
        /// veto first. Next come stone arches that are structures, then explicitly named pillars
        /// with a pillar shape. Any other non-structure is rejected. Structures that remain pass
        /// through a renderer check or a build-piece-and-size test.
        /// </summary>
        private bool IsHousePillarCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (housePillarColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            string hierarchyName = GetCachedHierarchyName(collider.transform);
            if (ContainsAny(hierarchyName, nonPillarStructuralTokens))
            {
                housePillarColliderClassification[collider] = false;
                return false;
            }

            // A stone arch counts only when it is also a structure collider. An arch name on
            // something that is not a structure falls through to the later checks.
            if (ContainsAny(hierarchyName, stoneArchTokens) && IsStructureCollider(collider))
            {
                housePillarColliderClassification[collider] = true;
                return true;
            }

            // An explicit pillar name counts only when the collider also has a pillar shape.
            bool isExplicitPillar = ContainsAny(hierarchyName, explicitPillarTokens)
                && IsExplicitPillarShape(collider.bounds);
            if (isExplicitPillar)
            {
                housePillarColliderClassification[collider] = true;
                return true;
            }

            if (!IsStructureCollider(collider))
            {
                housePillarColliderClassification[collider] = false;
                return false;
            }

            if (HasPillarRendererIdentity(collider))
            {
                housePillarColliderClassification[collider] = true;
                return true;
            }

            // This is the last resort: the collider must have a build-piece component and bounds
            // of pillar size.
            bool classification = HasBuildPieceComponent(collider.transform)
                && IsPillarSized(collider.bounds);
            housePillarColliderClassification[collider] = classification;
            return classification;
        }

        /// <summary>
        /// Walks up to 10 levels from the collider. At each level it tests the object's own
        /// renderer and then up to 64 renderers beneath that level, inactive ones included, so
        /// every higher level searches a larger subtree.
        /// </summary>
        private bool HasPillarRendererIdentity(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            Transform current = collider.transform;
            for (int depth = 0; current && depth < 10; depth++, current = current.parent)
            {
                Renderer rendererOnObject = current.GetComponent<Renderer>();
                if (rendererOnObject && IsHousePillarRenderer(rendererOnObject))
                {
                    return true;
                }

                // GetComponentsInChildren includes the current object itself, so its own renderer
                // is tested again here. Only the first 64 renderers returned are examined.
                Renderer[] descendants = current.GetComponentsInChildren<Renderer>(true);
                for (int index = 0; index < descendants.Length && index < 64; index++)
                {
                    if (descendants[index] && IsHousePillarRenderer(descendants[index]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A pass-through prop must be a structure collider and must have a hierarchy name matching
        /// the pass-through prop tokens. The result is not cached here, but IsStructureCollider
        /// caches its part.
        /// </summary>
        private bool IsCameraPassThroughPropCollider(Collider collider)
        {
            return collider
                   && IsStructureCollider(collider)
                   && ContainsAny(GetCachedHierarchyName(collider.transform), cameraPassThroughPropTokens);
        }

        /// <summary>
        /// Entities are recognized by tag or by an ancestor component type, and the answer is
        /// cached per collider.
        /// </summary>
        private bool IsEntityCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (entityColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            // Tags are compared whole and ignoring case, so a tag such as "PlayerSpawn" does not
            // match "Player".
            string tag = collider.gameObject.tag;
            if (tag.Equals("Player", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("Enemy", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("Animal", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("Creature", StringComparison.OrdinalIgnoreCase))
            {
                entityColliderClassification[collider] = true;
                return true;
            }

            Component[] components = collider.GetComponentsInParent<Component>(true);
            for (int index = 0; index < components.Length; index++)
            {
                if (!components[index])
                {
                    continue;
                }

                var typeName = components[index].GetType().Name.ToLowerInvariant();
                // The first nine names must match the whole lowercased type name. The last four
                // match anywhere in it, so, for example, "AnimalAI" matches both "animalai" and
                // "animal".
                if (typeName == "character"
                    || typeName == "humanoid"
                    || typeName == "player"
                    || typeName == "playercontroller"
                    || typeName == "baseai"
                    || typeName == "monsterai"
                    || typeName == "animalai"
                    || typeName == "tameable"
                    || typeName == "fish"
                    || typeName.Contains("creature")
                    || typeName.Contains("enemy")
                    || typeName.Contains("animal")
                    || typeName.Contains("humanoid"))
                {
                    entityColliderClassification[collider] = true;
                    return true;
                }
            }

            entityColliderClassification[collider] = false;
            return false;
        }

        /// <summary>
        /// A collider is a structure if its hierarchy name matches the structure tokens, or if any
        /// ancestor component's type name passes the test below. The answer is cached per collider.
        /// </summary>
        private bool IsStructureCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (structureColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            if (ContainsAny(GetCachedHierarchyName(collider.transform), structureTokens))
            {
                structureColliderClassification[collider] = true;
                return true;
            }

            Component[] components = collider.GetComponentsInParent<Component>(true);
            for (int index = 0; index < components.Length; index++)
            {
                if (!components[index])
                {
                    continue;
                }

                var typeName = components[index].GetType().Name.ToLowerInvariant();
                // Only "piece" must match the whole name. The rest are substrings, so any type
                // whose name contains "ship", "door", "station" and so on counts as a structure.
                if (typeName.Contains("wearntear")
                    || typeName == "piece"
                    || typeName.Contains("door")
                    || typeName.Contains("ship")
                    || typeName.Contains("station")
                    || typeName.Contains("teleport")
                    || typeName.Contains("container"))
                {
                    structureColliderClassification[collider] = true;
                    return true;
                }
            }

            structureColliderClassification[collider] = false;
            return false;
        }

        /// <summary>
        /// A collider is a foundation, floor or roof only if it is a structure collider and its
        /// hierarchy name matches the foundation/floor/roof tokens. The combined result is cached
        /// separately from the structure cache.
        /// </summary>
        private bool IsFoundationFloorRoofCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (foundationFloorRoofColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            bool classification = IsStructureCollider(collider)
                                  && ContainsAny(GetCachedHierarchyName(collider.transform), foundationFloorRoofTokens);
            foundationFloorRoofColliderClassification[collider] = classification;
            return classification;
        }

        /// <summary>
        /// Entry point for the camera collision filter. A true result means the hit is skipped, so
        /// the camera can pass through the collider.
        /// </summary>
        internal bool ShouldIgnoreCameraCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            // First-person camera uses its own collider rules.
            if (firstPersonDistanceApplied && Plugin.CameraImprovementsEnabled)
            {
                // The first-person path neither reads nor writes collisionFilterPass, so its
                // answers are never mixed with the third-person cache.
                return ShouldIgnoreFirstPersonCollider(collider);
            }

            if (TryCachedCollisionFilter(collider, out bool cachedShouldIgnore))
            {
                return cachedShouldIgnore;
            }

            bool shouldIgnore = ShouldIgnoreCameraColliderCore(collider);
            // Third-person verdicts are stored per collider. The settings consulted in the core
            // method are read only when a collider is first evaluated here.
            collisionFilterPass[collider] = shouldIgnore;
            return shouldIgnore;
        }

        /// <summary>
        /// Order decides the outcome. Water and masts are ignored first. Without a local player
        /// everything else stays solid. Then come the player's own colliders, boats, placement
        /// previews, moving doors and pass-through props. Foundations, floors and roofs stay solid.
        /// Then entities and pillars may be ignored, other structures stay solid, and vegetation
        /// may be ignored.
        /// </summary>
        private bool ShouldIgnoreCameraColliderCore(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            // Water surfaces never block the camera. This check precedes the structure
            // protections on purpose.
            if (IsWaterSurfaceCollider(collider))
            {
                return true;
            }

            // Ship masts are matched by their explicit object names only.
            if (CameraCollisionFilterRules.IsMastName(
                GetCachedHierarchyName(collider.transform)))
            {
                return true;
            }

            // When no local player is found, every check after the water and mast checks is
            // skipped and the collider blocks the camera.
            if (!TryGetLocalPlayer(out Transform localPlayer))
            {
                return false;
            }

            if (IsOwnCollider(collider, localPlayer))
            {
                return true;
            }

            // A setting that is null counts as off, here and in the checks below.
            bool ignoreBoatCollision = Plugin.IgnoreBoatCollision != null
                                       && Plugin.IgnoreBoatCollision.Value;
            // A boat collider is ignored if the setting is on or the local player is using a boat
            // interaction. Otherwise it falls through to the later checks rather than returning
            // false.
            if (IsBoatObject(collider.transform))
            {
                if (ignoreBoatCollision || IsLocalPlayerUsingBoatInteraction())
                {
                    return true;
                }
            }

            if (IsPlacementPreviewCollider(collider, localPlayer))
            {
                return true;
            }

            // Only doors that doorAnimationCollision reports as moving are ignored. A door at rest
            // is handled by the structure checks below.
            if (Plugin.IgnoreMovingDoorCollision != null
                && Plugin.IgnoreMovingDoorCollision.Value
                && doorAnimationCollision.IsMoving(collider))
            {
                return true;
            }

            if (Plugin.IgnoreHouseLightCollision != null
                && Plugin.IgnoreHouseLightCollision.Value
                && IsCameraPassThroughPropCollider(collider))
            {
                return true;
            }

            // Foundation/floor/roof colliders always stay solid.
            if (IsFoundationFloorRoofCollider(collider))
            {
                return false;
            }

            if (Plugin.IgnoreEntityCollision != null
                && Plugin.IgnoreEntityCollision.Value
                && IsEntityCollider(collider))
            {
                return true;
            }

            if (Plugin.IgnoreHousePillarCollision != null
                && Plugin.IgnoreHousePillarCollision.Value
                && IsHousePillarCollider(collider))
            {
                return true;
            }

            // Any structure not freed by the door, prop, entity or pillar rules stays solid. This
            // runs before the vegetation check, so a build piece with a vegetation-like name still
            // blocks the camera.
            if (IsStructureCollider(collider))
            {
                return false;
            }

            if (Plugin.IgnoreVegetationCollision != null
                && Plugin.IgnoreVegetationCollision.Value
                && IsVegetationCollider(collider))
            {
                return true;
            }

            // Only colliders that match no rule reach this point. They are logged and treated as
            // solid.
            LogUnknownCameraCollider(collider);
            return false;
        }

        // Treat both solid ocean/swamp ground colliders and the translucent fresh/salt
        // water tiles as water surfaces that the camera may pass over.
        private bool IsWaterSurfaceCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (waterColliderClassification.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            // There are four stages, each run only if the earlier ones failed: token match on the
            // hierarchy name, exact ancestor names, object tag, then ancestor component types.
            bool classification = ContainsAny(GetCachedHierarchyName(collider.transform), waterSurfaceNameTokens);
            if (!classification)
            {
                // The object or one of its nearest ancestors may be named plainly after water.
                Transform current = collider.transform;
                // Checks the object and up to 7 ancestors for a name that is exactly "water",
                // "ocean" or "liquid", ignoring case. Names that merely contain these words do not
                // match here.
                for (int depth = 0; current && depth < 8; depth++, current = current.parent)
                {
                    string name = current.name;
                    if (name.Equals("water", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("ocean", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("liquid", StringComparison.OrdinalIgnoreCase))
                    {
                        classification = true;
                        break;
                    }
                }
            }

            if (!classification)
            {
                // Only the collider's own tag is compared, not the tags of its ancestors.
                string tag = collider.gameObject.tag;
                classification = tag.Equals("Water", StringComparison.OrdinalIgnoreCase)
                                 || tag.Equals("Ocean", StringComparison.OrdinalIgnoreCase)
                                 || tag.Equals("Liquid", StringComparison.OrdinalIgnoreCase);
            }

            if (!classification)
            {
                // WaterVolume / WaterSurface / LiquidVolume components on the object or
                // an ancestor identify the translucent water tiles independent of name.
                Component[] ancestorComponents = collider.GetComponentsInParent<Component>(true);
                for (int i = 0; i < ancestorComponents.Length; i++)
                {
                    if (!ancestorComponents[i])
                    {
                        continue;
                    }

                    string typeName = ancestorComponents[i].GetType().Name.ToLowerInvariant();
                    if (typeName == "water"
                        || typeName.Contains("watersurface")
                        || typeName.Contains("watervolume")
                        || typeName.Contains("liquidvolume"))
                    {
                        classification = true;
                        break;
                    }
                }
            }

            // Both positive and negative answers are cached per collider.
            waterColliderClassification[collider] = classification;
            return classification;
        }

        /// <summary>
        /// Returns the distance along the camera path at which this hit stops the camera, plus
        /// CameraLensSkin. PositiveInfinity means the collider does not block the path at all.
        /// </summary>
        internal float GetCameraCollisionDistance(RaycastHit hit,
            Vector3 cameraPathOrigin,
            Vector3 cameraPathDirection,
            float maxDistance,
            float probeRadius)
        {
            Collider collider = hit.collider;
            if (!collider)
            {
                return hit.distance;
            }

            float contactDistance = hit.distance;
            // A fraction of zero or less turns off thin-collider reduction, leaving the raw hit
            // distance apart from the floor and roof adjustment below.
            float thinColliderReductionFraction = GetCameraColliderScaleReductionFraction();
            // Terrain and surfaces whose normal is close to vertical keep their true contact
            // distance and are never thinned.
            if (thinColliderReductionFraction > 0f && !IsCameraGroundSurface(collider, hit.normal))
            {
                if (CanUseExactReducedColliderQuery(collider))
                {
                    if (!TryFindReducedColliderSweepContact(collider, cameraPathOrigin,
                        cameraPathDirection, maxDistance, probeRadius,
                        thinColliderReductionFraction, hit.normal, out contactDistance))
                    {
                        // No contact with the reduced shape was found inside the path's span, so
                        // the collider is treated as not in the way.
                        return float.PositiveInfinity;
                    }
                }
                else if (collider is MeshCollider meshCollider && !meshCollider.convex)
                {
                    if (!TryFindReducedMeshSweepContact(collider, cameraPathOrigin,
                        cameraPathDirection, maxDistance, probeRadius,
                        thinColliderReductionFraction, hit.normal, out contactDistance))
                    {
                        return float.PositiveInfinity;
                    }
                }
                else
                {
                    // Any other collider type, for example one that is neither a primitive nor a
                    // mesh collider, gets no sweep. It only adds the penetration allowance to the
                    // raw hit distance.
                    contactDistance += GetCameraCollisionPenetrationAllowance(
                        collider, cameraPathDirection, hit.normal);
                }
            }

            // This applies only to the underside of a foundation, floor or roof: the normal points
            // almost straight down (y at most -0.92) and the hit point is no higher than the
            // collider's bounds centre.
            if (Plugin.KeepFoundationFloorRoofCollision != null
                && Plugin.KeepFoundationFloorRoofCollision.Value
                && IsFoundationFloorRoofCollider(collider)
                && hit.normal.y <= -0.92f
                && hit.point.y <= collider.bounds.center.y)
            {
                float materialThickness = GetMaterialThickness(collider);
                // The clearance is a multiple of the material thickness. For example, with a
                // thickness of 0.1, wood pulls the contact 0.5 closer and other materials pull it
                // 0.2 closer, so 3.0 becomes 2.5 or 2.8. The result is never below 0.
                float requestedClearance = IsWoodFoundationMaterial(collider)
                    ? 5f
                    : 2f;
                contactDistance = Mathf.Max(0f,
                    contactDistance - materialThickness * requestedClearance);
            }

            return contactDistance + CameraLensSkin;
        }

        /// <summary>
        /// Compares the runtime type name exactly and case-sensitively, rather than using a type
        /// test.
        /// </summary>
        private static bool IsTerrainCollider(Collider collider)
        {
            return collider
                   && string.Equals(collider.GetType().Name, "TerrainCollider",
                       StringComparison.Ordinal);
        }

        private bool IsCameraGroundOrRoofCollider(Collider collider)
        {
            return IsTerrainCollider(collider) || IsFoundationFloorRoofCollider(collider);
        }

        /// <summary>
        /// Any collider whose contact normal has a y component of magnitude 0.7 or more counts as
        /// ground, whether it faces up or down. That is a surface within about 45 degrees of
        /// horizontal. Terrain counts regardless of the normal.
        /// </summary>
        internal bool IsCameraGroundSurface(Collider collider, Vector3 contactNormal)
        {
            return collider
                   && (IsTerrainCollider(collider)
                       || Mathf.Abs(contactNormal.y) >= 0.7f);
        }

        /// <summary>
        /// Primitives, character controllers and convex mesh colliders use the
        /// ternary-and-bisection sweep. Non-convex mesh colliders return false and use the stepped
        /// sampling sweep in GetCameraCollisionDistance.
        /// </summary>
        private static bool CanUseExactReducedColliderQuery(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (collider is MeshCollider meshCollider)
            {
                return meshCollider.convex;
            }

            return collider is BoxCollider
                   || collider is SphereCollider
                   || collider is CapsuleCollider
                   || collider is CharacterController;
        }

        /// <summary>
        /// Sampling sweep for non-convex meshes. It steps along the part of the path that crosses
        /// the collider's expanded bounds and looks for the first sample within probeRadius of the
        /// reduced shape. It then narrows that crossing by bisection. contactDistance stays
        /// maxDistance whenever false is returned.
        /// </summary>
        private static bool TryFindReducedMeshSweepContact(
            Collider collider,
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            float probeRadius,
            float reductionFraction,
            Vector3 contactNormal,
            out float contactDistance)
        {
            contactDistance = maxDistance;
            if (!collider || maxDistance <= 0f || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // direction is a value copy, so normalizing it does not change the caller's vector.
            direction.Normalize();
            GetCameraColliderReductionParameters(collider, contactNormal,
                reductionFraction, out Vector3 localCenter, out Vector3 retainedScale,
                out int thicknessAxis, out Vector3 localSize);

            Bounds sweptBounds = collider.bounds;
            float radius = Mathf.Max(0f, probeRadius);
            // Bounds.Expand grows the total size by the given amount. Each face therefore moves
            // out by radius plus 0.005, enough for a probe touching the bounds to still be inside
            // the interval.
            sweptBounds.Expand(radius * 2f + 0.01f);
            if (!TryGetRayBoundsInterval(origin, direction, sweptBounds, maxDistance,
                out float refinedStart, out float refinedEnd))
            {
                return false;
            }

            float radiusSquared = radius * radius;
            float interval = refinedEnd - refinedStart;
            // Aims for one sample every 0.2 units, with at least 8 samples and at most
            // MaxYoungTreeProbes. For example, a span of 3 units asks for 15 steps; a span of 0.5
            // asks for 3 and is raised to 8.
            int steps = Mathf.Clamp(
                Mathf.CeilToInt(interval / 0.2f),
                8,
                MaxYoungTreeProbes);
            float previousDistance = refinedStart;
            // If the path already starts within the probe radius at the bounds entry, that entry
            // distance is the contact.
            if (GetReducedColliderDistanceSquared(collider,
                    origin + direction * previousDistance, localCenter, retainedScale) <= radiusSquared)
            {
                contactDistance = previousDistance;
                return true;
            }

            for (int step = 1; step <= steps; step++)
            {
                float distance = refinedStart + interval * step / steps;
                if (GetReducedColliderDistanceSquared(collider,
                        origin + direction * distance, localCenter, retainedScale) > radiusSquared)
                {
                    previousDistance = distance;
                    continue;
                }

                // The bracket starts with insideDistance at the last sample still beyond the
                // radius and outsideDistance at the first sample within it. Each pass keeps that
                // arrangement, halving the bracket 16 times to one 65536th of a step.
                float insideDistance = previousDistance;
                float outsideDistance = distance;
                for (int refinement = 0;
                     refinement < 16;
                     refinement++)
                {
                    float candidate = (insideDistance + outsideDistance) * 0.5f;
                    if (GetReducedColliderDistanceSquared(collider,
                            origin + direction * candidate, localCenter, retainedScale)
                        <= radiusSquared)
                    {
                        outsideDistance = candidate;
                    }
                    else
                    {
                        insideDistance = candidate;
                    }
                }

                // Returns the end of the bracket that lies within the radius, so the contact is
                // never reported past an actually touching point.
                contactDistance = outsideDistance;
                return true;
            }

            // No sample came within the radius. A thin part lying entirely between two samples is
            // not detected.
            return false;
        }

        /// <summary>
        /// Exact sweep for convex shapes. Thinning a convex shape about its centre leaves it
        /// convex, so the distance from a point moving along a line to the shape rises and falls at
        /// most once. A ternary search can therefore find the closest point, and a bisection before
        /// it finds the first touch.
        /// </summary>
        private static bool TryFindReducedColliderSweepContact(
            Collider collider,
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            float probeRadius,
            float reductionFraction,
            Vector3 contactNormal,
            out float contactDistance)
        {
            contactDistance = maxDistance;
            if (!collider || maxDistance <= 0f || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            direction.Normalize();
            GetCameraColliderReductionParameters(collider, contactNormal,
                reductionFraction, out Vector3 localCenter, out Vector3 retainedScale,
                out int thicknessAxis, out Vector3 localSize);

            Bounds sweptBounds = collider.bounds;
            float radius = Mathf.Max(0f, probeRadius);
            sweptBounds.Expand(radius * 2f + 0.01f);
            if (!TryGetRayBoundsInterval(origin, direction, sweptBounds, maxDistance,
                out float boundsStart, out float boundsEnd))
            {
                return false;
            }

            // Measure the probe radius against the thickness-reduced shape. Very thin
            // geometry may therefore be ignored even when the camera's centre ray would hit it.
            float localRadius = Mathf.Max(0f, probeRadius);
            float localRadiusSquared = localRadius * localRadius;
            float low = boundsStart;
            float high = boundsEnd;
            // The span is split into thirds, and both inner probe distances are evaluated before
            // the loop. After that, each iteration evaluates only one new probe.
            float span = high - low;
            float leftProbe = low + span / 3f;
            float rightProbe = high - span / 3f;
            float leftProbeDistanceSquared = GetReducedColliderDistanceSquared(
                collider, origin + direction * leftProbe, localCenter, retainedScale);
            float rightProbeDistanceSquared = GetReducedColliderDistanceSquared(
                collider, origin + direction * rightProbe, localCenter, retainedScale);

            // Ternary search for the point of the ray span closest to the reduced collider.
            for (int iteration = 0;
                 iteration < 18;
                 iteration++)
            {
                // When the left probe is as close or closer, the minimum cannot lie beyond the
                // right probe, so that end is cut. The old left probe becomes the new right probe,
                // although it no longer sits exactly at the one-third mark. Each pass shrinks the
                // span by about a third, and 18 passes leave about 0.07 percent of it.
                if (leftProbeDistanceSquared <= rightProbeDistanceSquared)
                {
                    high = rightProbe;
                    rightProbe = leftProbe;
                    rightProbeDistanceSquared = leftProbeDistanceSquared;
                    span = high - low;
                    leftProbe = low + span / 3f;
                    leftProbeDistanceSquared = GetReducedColliderDistanceSquared(
                        collider, origin + direction * leftProbe, localCenter, retainedScale);
                }
                else
                {
                    low = leftProbe;
                    leftProbe = rightProbe;
                    leftProbeDistanceSquared = rightProbeDistanceSquared;
                    span = high - low;
                    rightProbe = high - span / 3f;
                    rightProbeDistanceSquared = GetReducedColliderDistanceSquared(
                        collider, origin + direction * rightProbe, localCenter, retainedScale);
                }
            }

            // Takes the midpoint of the final span as the closest approach along the path.
            float localClosestDistance = (low + high) * 0.5f;
            float closestDistanceSquared = GetReducedColliderDistanceSquared(
                collider, origin + direction * localClosestDistance, localCenter, retainedScale);
            // The small added tolerance lets a probe that grazes the shape exactly at the radius
            // still count as touching.
            float acceptedDistanceSquared = localRadiusSquared + 0.0001f;
            if (closestDistanceSquared > acceptedDistanceSquared)
            {
                return false;
            }

            // The second phase searches from the bounds entry up to the closest approach, where
            // the distance only falls. That makes bisection valid for finding the first distance
            // at which the probe touches.
            low = boundsStart;
            high = localClosestDistance;
            if (GetReducedColliderDistanceSquared(collider,
                    origin + direction * low, localCenter, retainedScale) <= localRadiusSquared)
            {
                contactDistance = low;
                return true;
            }

            for (int iteration = 0;
                 iteration < 16;
                 iteration++)
            {
                float candidate = (low + high) * 0.5f;
                if (GetReducedColliderDistanceSquared(collider,
                        origin + direction * candidate, localCenter, retainedScale)
                    <= localRadiusSquared)
                {
                    high = candidate;
                }
                else
                {
                    low = candidate;
                }
            }

            // high always lies within the radius, so the reported contact is the first touch to
            // within one 65536th of that range.
            contactDistance = high;
            return true;
        }

        /// <summary>
        /// Produces a local-space centre and size for the collider. Primitives and character
        /// controllers use their own parameters, and mesh colliders use their shared mesh's bounds.
        /// Anything else falls back to the world bounds transformed into local space.
        /// </summary>
        private static bool TryGetCameraColliderLocalGeometry(
            Collider collider,
            out Vector3 localCenter,
            out Vector3 localSize)
        {
            localCenter = Vector3.zero;
            localSize = Vector3.zero;
            if (!collider)
            {
                return false;
            }

            if (collider is BoxCollider box)
            {
                localCenter = box.center;
                localSize = box.size;
                return true;
            }

            if (collider is SphereCollider sphere)
            {
                localCenter = sphere.center;
                localSize = Vector3.one * (sphere.radius * 2f);
                return true;
            }

            if (collider is CapsuleCollider capsule)
            {
                localCenter = capsule.center;
                float diameter = capsule.radius * 2f;
                localSize = Vector3.one * diameter;
                // Capsule direction 0, 1 and 2 are the local X, Y and Z axes. The long side is at
                // least the diameter, so a capsule shorter than its diameter is sized as a sphere.
                if (capsule.direction == 0)
                {
                    localSize.x = Mathf.Max(diameter, capsule.height);
                }
                else if (capsule.direction == 1)
                {
                    localSize.y = Mathf.Max(diameter, capsule.height);
                }
                else
                {
                    localSize.z = Mathf.Max(diameter, capsule.height);
                }
                return true;
            }

            if (collider is CharacterController controller)
            {
                localCenter = controller.center;
                float diameter = controller.radius * 2f;
                localSize = new Vector3(diameter, Mathf.Max(diameter, controller.height), diameter);
                return true;
            }

            // A mesh collider without a shared mesh skips this branch and uses the world-bounds
            // fallback.
            if (collider is MeshCollider meshCollider && meshCollider.sharedMesh)
            {
                localCenter = meshCollider.sharedMesh.bounds.center;
                localSize = meshCollider.sharedMesh.bounds.size;
                return true;
            }

            // The fallback transforms all eight corners of the world-aligned bounds into local
            // space and takes their extremes. The resulting box encloses the collider, but for a
            // rotated object it is larger than the collider.
            Bounds bounds = collider.bounds;
            Vector3 minLocal = new Vector3(
                float.PositiveInfinity,
                float.PositiveInfinity,
                float.PositiveInfinity);
            Vector3 maxLocal = new Vector3(
                float.NegativeInfinity,
                float.NegativeInfinity,
                float.NegativeInfinity);

            for (int xIndex = 0; xIndex < 2; xIndex++)
            {
                for (int yIndex = 0; yIndex < 2; yIndex++)
                {
                    for (int zIndex = 0; zIndex < 2; zIndex++)
                    {
                        Vector3 worldCorner = new Vector3(
                            xIndex == 0 ? bounds.min.x : bounds.max.x,
                            yIndex == 0 ? bounds.min.y : bounds.max.y,
                            zIndex == 0 ? bounds.min.z : bounds.max.z);
                        Vector3 localCorner = collider.transform.InverseTransformPoint(worldCorner);
                        minLocal = Vector3.Min(minLocal, localCorner);
                        maxLocal = Vector3.Max(maxLocal, localCorner);
                    }
                }
            }

            localCenter = (minLocal + maxLocal) * 0.5f;
            localSize = maxLocal - minLocal;
            // A size that is effectively zero is reported as failure, while the centre and size
            // stay set to the computed values.
            return localSize.sqrMagnitude > 0.000001f;
        }

        /// <summary>
        /// Axis 0 is x and 1 is y. Every other value, including -1, reads z.
        /// </summary>
        private static float GetVectorComponent(Vector3 value, int axis)
        {
            switch (axis)
            {
                case 0:
                    return value.x;
                case 1:
                    return value.y;
                default:
                    return value.z;
            }
        }

        private static Vector3 SetVectorComponent(Vector3 value, int axis, float component)
        {
            if (axis == 0)
            {
                value.x = component;
            }
            else if (axis == 1)
            {
                value.y = component;
            }
            else
            {
                value.z = component;
            }
            return value;
        }

        /// <summary>
        /// Picks one axis to thin: among the local axes whose world length is within a small
        /// tolerance of the shortest, the one most aligned with the contact normal. That axis gets
        /// a scale of 1 minus the clamped fraction. If nothing qualifies, all scales stay 1, which
        /// means no reduction.
        /// </summary>
        private static void GetCameraColliderReductionParameters(
            Collider collider,
            Vector3 contactNormal,
            float reductionFraction,
            out Vector3 localCenter,
            out Vector3 retainedScale,
            out int thicknessAxis,
            out Vector3 localSize)
        {
            retainedScale = Vector3.one;
            thicknessAxis = -1;
            // When local geometry is unavailable or the fraction is not positive, the scale stays
            // one and thicknessAxis stays -1.
            if (!TryGetCameraColliderLocalGeometry(collider, out localCenter, out localSize)
                || reductionFraction <= 0f)
            {
                return;
            }

            Transform transform = collider.transform;
            // World lengths of the local box edges include the transform's scale and rotation, so
            // thickness is compared in world units.
            Vector3 worldSize = new Vector3(
                transform.TransformVector(Vector3.right * localSize.x).magnitude,
                transform.TransformVector(Vector3.up * localSize.y).magnitude,
                transform.TransformVector(Vector3.forward * localSize.z).magnitude);
            float minimumSize = Mathf.Min(worldSize.x, Mathf.Min(worldSize.y, worldSize.z));
            // The tolerance is 5 percent of the shortest side, but never below 0.001. For a box
            // with world size 4 by 0.2 by 3, the tolerance is 0.01, so only the 0.2 axis
            // qualifies.
            float thicknessTolerance = Mathf.Max(
                0.001f,
                minimumSize * 0.05f);
            // Moving the contact normal into local space keeps its length, because scale does not
            // affect direction transforms. This lets its components be compared directly across
            // axes.
            Vector3 localNormal = transform.InverseTransformDirection(contactNormal);
            float bestNormalAlignment = -1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float axisWorldSize = GetVectorComponent(worldSize, axis);
                if (axisWorldSize > minimumSize + thicknessTolerance)
                {
                    // Only the thinnest axes may be reduced.
                    continue;
                }
                float normalAlignment = Mathf.Abs(GetVectorComponent(localNormal, axis));
                // The comparison is strict, so when two thin axes align equally with the normal,
                // the lower-numbered axis is kept.
                if (normalAlignment <= bestNormalAlignment)
                {
                    continue;
                }

                bestNormalAlignment = normalAlignment;
                thicknessAxis = axis;
            }

            if (thicknessAxis >= 0)
            {
                // For example, a reduction fraction of 0.6 on a 0.2-thick plank leaves a scale of
                // 0.4, so it is treated as 0.08 thick about its local centre. A fraction of 1 or
                // more flattens that axis completely.
                retainedScale = SetVectorComponent(retainedScale, thicknessAxis,
                    1f - Mathf.Clamp01(reductionFraction));
            }
        }

        /// <summary>
        /// Maps a point on the full collider to the matching point on the reduced shape, by scaling
        /// its local offset from the centre by the kept fraction on each axis.
        /// </summary>
        private static Vector3 TransformPointWithColliderReduction(
            Collider collider,
            Vector3 worldPoint,
            Vector3 localCenter,
            Vector3 retainedScale)
        {
            Transform transform = collider.transform;
            Vector3 localReducedPoint = transform.InverseTransformPoint(worldPoint);
            localReducedPoint = localCenter
                                + Vector3.Scale(localReducedPoint - localCenter, retainedScale);
            return transform.TransformPoint(localReducedPoint);
        }

        /// <summary>
        /// Inverse of the reduction: divides each local offset from the centre by that axis's
        /// scale, giving the matching point in the full collider's space.
        /// </summary>
        private static Vector3 InverseTransformPointWithColliderReduction(
            Collider collider,
            Vector3 worldPoint,
            Vector3 localCenter,
            Vector3 retainedScale)
        {
            Transform transform = collider.transform;
            Vector3 localPoint = transform.InverseTransformPoint(worldPoint);
            for (int axis = 0; axis < 3; axis++)
            {
                float axisScale = GetVectorComponent(retainedScale, axis);
                // Scales of 0.001 or less are raised to 0.001 to avoid dividing by zero when an
                // axis is fully flattened. For example, a point 0.05 off-centre on an axis scaled
                // to 0.4 maps to 0.125.
                if (axisScale <= 0.001f)
                {
                    axisScale = 0.001f;
                }

                float rawOffset = GetVectorComponent(localPoint - localCenter, axis) / axisScale;
                localPoint = SetVectorComponent(localPoint, axis,
                    GetVectorComponent(localCenter, axis) + rawOffset);
            }
            return transform.TransformPoint(localPoint);
        }

        /// <summary>
        /// Returns the squared distance from worldPoint to the reduced shape, and 0 when the point
        /// is inside it. If the collider is missing, the out point equals worldPoint, so the result
        /// is also 0.
        /// </summary>
        private static float GetReducedColliderDistanceSquared(
            Collider collider,
            Vector3 worldPoint,
            Vector3 localCenter,
            Vector3 retainedScale)
        {
            if (TryGetReducedColliderClosestPoint(collider, worldPoint,
                    localCenter, retainedScale, out Vector3 closestPoint, out bool isInside)
                && isInside)
            {
                return 0f;
            }
            return (worldPoint - closestPoint).sqrMagnitude;
        }

        /// <summary>
        /// Expands the query point into the full collider's space and asks for the nearest point on
        /// the real collider there. It then maps that nearest point back through the reduction,
        /// which gives the image of the full shape's nearest point as the answer.
        /// </summary>
        private static bool TryGetReducedColliderClosestPoint(
            Collider collider,
            Vector3 worldPoint,
            Vector3 localCenter,
            Vector3 retainedScale,
            out Vector3 closestOnReduced,
            out bool isInside)
        {
            closestOnReduced = worldPoint;
            isInside = false;
            if (!collider)
            {
                return false;
            }

            Vector3 unreducedPoint = InverseTransformPointWithColliderReduction(
                collider, worldPoint, localCenter, retainedScale);
            // The call is made on the unreduced point, so the real, unmodified collider geometry
            // answers the query.
            Vector3 closestSurfacePoint = ClosestPointWithoutWarning(
                collider, unreducedPoint);

            // A point that the closest-point query leaves unchanged lies inside the shape.
            if ((closestSurfacePoint - unreducedPoint).sqrMagnitude <= 0.000001f)
            {
                isInside = true;
                closestOnReduced = worldPoint;
                return true;
            }

            closestOnReduced = TransformPointWithColliderReduction(
                collider,
                closestSurfacePoint,
                localCenter,
                retainedScale);
            return true;
        }
    }
}
