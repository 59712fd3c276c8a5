/*
 * Decides how the camera treats the colliders and renderers it meets: whether geometry blocks,
 * fades or is ignored, and how deep the camera sits inside a shape. Collision helpers cover a
 * ray-versus-box interval test, interior depth probes and a check for near-vertical outdoor looks
 * that lets a ceiling through unless the lens centerline really hits it. Renderer rules sort
 * objects into water, mobs and UI, vegetation, swamp trees, pillars and build pieces. Most of
 * these searches walk the transform hierarchy and compare component type, object, material and
 * shader names, so they store each result in a per-object dictionary. Local-player swimming is
 * read through a reflected `IsSwimming` method bound once per player into a delegate.
 */
using System;
using UnityEngine;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Works out the reduced center and retained scale for this contact normal, then defers to the
        /// overload that takes them.
        /// </summary>
        private static bool TryGetReducedColliderClosestPoint(
            UnityEngine.Collider collider,
            Vector3 point,
            Vector3 contactNormal,
            float reductionFraction,
            out Vector3 closestOnReduced,
            out bool isInside)
        {
            // Only center and retainedScale go on to the overload; reducedAxis and localSize are
            // filled by the shared helper but not needed here.
            Vector3 center;
            Vector3 retainedScale;
            int reducedAxis;
            Vector3 localSize;
            GetCameraColliderReductionParameters(
                collider,
                contactNormal,
                reductionFraction,
                out center,
                out retainedScale,
                out reducedAxis,
                out localSize);
            // The result and both out values come straight from the overload that takes an
            // explicit center and retained scale.
            return TryGetReducedColliderClosestPoint(
                collider,
                point,
                center,
                retainedScale,
                out closestOnReduced,
                out isInside);
        }

        /// <summary>
        /// Returns the point that debug drawing treats as the camera's contact with this collider.
        /// A point on the reduced shape is used only when reduction is on, the collider is not
        /// ground or roof, and the lens lies outside that reduced shape. A null or destroyed
        /// collider yields the lens center. Every other case uses the collider's plain closest
        /// point to the lens.
        /// </summary>
        internal Vector3 GetCameraColliderDebugContactPoint(UnityEngine.Collider collider, Vector3 cameraLensCenter)
        {
            // GetCameraColliderScaleReductionFraction returns 0 as written, so this branch is
            // skipped and the closest-point fallback below is what runs.
            float fraction = GetCameraColliderScaleReductionFraction();
            if (fraction > 0f && collider && !IsCameraGroundOrRoofCollider(collider))
            {
                Vector3 reducedSurfacePoint;
                bool isInside;
                // The vector from the collider's bounds center to the lens stands in for the
                // contact normal, which selects the axis the reduction works on.
                if (TryGetReducedColliderClosestPoint(
                    collider,
                    cameraLensCenter,
                    cameraLensCenter - collider.bounds.center,
                    fraction,
                    out reducedSurfacePoint,
                    out isInside) && !isInside)
                {
                    return reducedSurfacePoint;
                }
            }

            // This is checked after the reduced branch because that branch already needs a live
            // collider; a destroyed one reaches here and gets the lens center.
            if (!collider)
            {
                return cameraLensCenter;
            }

            return ClosestPointWithoutWarning(collider, cameraLensCenter);
        }

        /// <summary>
        /// Slab test that clips the parameter range [0, maxDistance] against each axis of the box
        /// and returns true when some part of the ray segment lies inside it. The t values are
        /// measured in multiples of direction, so they are distances only for a unit direction.
        /// Example: origin (0,0,0), direction (1,0,0) and bounds from (2,-1,-1) to (4,1,1) give
        /// [2,4] on x, while y and z are parallel with the origin inside, so the result is true
        /// with the interval 2 to 4.
        /// </summary>
        private static bool TryGetRayBoundsInterval(
            Vector3 origin,
            Vector3 direction,
            Bounds bounds,
            float maxDistance,
            out float intervalStart,
            out float intervalEnd)
        {
            // Starting at 0 clips away any part of the box behind the origin, and starting at
            // maxDistance clips any part beyond the segment's end.
            intervalStart = 0f;
            intervalEnd = maxDistance;

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int axisIndex = 0; axisIndex < 3; axisIndex++)
            {
                float originComponent = axisIndex == 0 ? origin.x : axisIndex == 1 ? origin.y : origin.z;
                float directionComponent = axisIndex == 0 ? direction.x : axisIndex == 1 ? direction.y : direction.z;
                float minComponent = axisIndex == 0 ? min.x : axisIndex == 1 ? min.y : min.z;
                float maxComponent = axisIndex == 0 ? max.x : axisIndex == 1 ? max.y : max.z;
                // An axis this close to parallel is never divided by; the ray can only be inside
                // that slab if the origin already lies between its two planes.
                if (Mathf.Abs(directionComponent) < 0.000001f)
                {
                    if (originComponent < minComponent || originComponent > maxComponent)
                    {
                        return false;
                    }
                    continue;
                }

                float t1 = (minComponent - originComponent) / directionComponent;
                float t2 = (maxComponent - originComponent) / directionComponent;
                // A negative direction component makes the max plane the entry and the min plane
                // the exit, so the two values are ordered before they are merged.
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }

                intervalStart = Mathf.Max(intervalStart, t1);
                intervalEnd = Mathf.Min(intervalEnd, t2);
                // Once the entry passes the exit on any axis, the three slabs have no common range
                // and the ray misses.
                if (intervalStart > intervalEnd)
                {
                    return false;
                }
            }

            // If every axis was parallel the interval is still [0, maxDistance], so this check is
            // what turns a negative maxDistance into a miss.
            return intervalEnd >= 0f && intervalStart <= maxDistance;
        }

        /// <summary>
        /// Converts the surface inset into a distance along the camera path: allowance = inset /
        /// |cos| of the angle between path and normal, with the cosine floored at 0.05 so a
        /// glancing path gets at most 20 times the inset. Example: an inset of 0.1 with the path at
        /// 60° to the normal (cos 0.5) gives 0.2. A degenerate normal falls back to the path
        /// itself, which gives alignment 1.
        /// </summary>
        private float GetCameraCollisionPenetrationAllowance(
            UnityEngine.Collider collider,
            Vector3 cameraPathDirection,
            Vector3 contactNormal)
        {
            if (!collider || cameraPathDirection.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            Vector3 pathUnit = cameraPathDirection.normalized;
            Vector3 normalUnit = contactNormal.sqrMagnitude > 0.0001f
                ? contactNormal.normalized
                : pathUnit;

            // With a fraction of 0, which is what GetCameraColliderScaleReductionFraction
            // currently returns, no allowance is given.
            if (GetCameraColliderScaleReductionFraction() <= 0f)
            {
                return 0f;
            }

            float pathAlignment = Mathf.Max(0.05f, Mathf.Abs(Vector3.Dot(pathUnit, normalUnit)));
            float offsetDistance = GetCameraColliderSurfaceInset(collider, normalUnit);
            // The negated comparison also sends NaN to 0, not only zero and negative insets.
            if (!(offsetDistance > 0f))
            {
                return 0f;
            }

            return offsetDistance / pathAlignment;
        }

        /// <summary>
        /// Returns how far the reduced surface sits inside the real one, measured along
        /// surfaceNormal. The method takes the collider's local size on the reduced axis, turns it
        /// into a world vector with the transform's rotation and scale, and projects it onto the
        /// normal. It then keeps half the fraction of that length, because the reduction is split
        /// between the two faces. Example: local size 2, unit scale, normal on that axis and
        /// fraction 0.2 give 2 × 0.2 × 0.5 = 0.2.
        /// </summary>
        private float GetCameraColliderSurfaceInset(UnityEngine.Collider collider, Vector3 surfaceNormal)
        {
            if (!collider || IsCameraGroundOrRoofCollider(collider) || surfaceNormal.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            float fraction = GetCameraColliderScaleReductionFraction();
            if (fraction <= 0f)
            {
                return 0f;
            }

            int reducedAxis;
            Vector3 center;
            Vector3 retainedScale;
            Vector3 localSize;
            GetCameraColliderReductionParameters(collider, surfaceNormal, fraction, out center, out retainedScale,
                out reducedAxis, out localSize);
            // A negative axis means the helper chose no axis to reduce, so there is no inset.
            if (reducedAxis < 0)
            {
                return 0f;
            }

            Vector3 localAxis = reducedAxis == 0
                ? Vector3.right
                : reducedAxis == 1
                    ? Vector3.up
                    : Vector3.forward;
            // TransformVector applies rotation and lossy scale but not position, which is why it
            // gives a world-space extent and not a point.
            Vector3 reducedWorldAxis = collider.transform.TransformVector(localAxis * GetVectorComponent(localSize, reducedAxis));
            return Mathf.Abs(Vector3.Dot(surfaceNormal.normalized, reducedWorldAxis)) * fraction * 0.5f;
        }

        /// <summary>
        /// Fraction of the collider's size removed along the reduced axis. It is constant 0 here,
        /// so every caller in this file that checks for a positive value returns early or falls
        /// back to the unreduced collider.
        /// </summary>
        internal static float GetCameraColliderScaleReductionFraction()
        {
            return 0f;
        }

        /// <summary>
        /// Estimates how far a point lies inside a collider and the direction that reaches the
        /// surface soonest. For each probe axis in the collider's rotation, both ways, a ray starts
        /// maxDistance out from the point and is cast back through it against this collider only.
        /// The hit distance then tells where the surface lies relative to the point. It returns
        /// false with zero depth and direction when no probe reaches the surface at or beyond the
        /// point.
        /// </summary>
        private static bool TryGetColliderInteriorDepth(
            UnityEngine.Collider collider,
            Vector3 point,
            out float depth,
            out Vector3 outwardDirection)
        {
            depth = 0f;
            outwardDirection = Vector3.zero;
            if (!collider)
            {
                return false;
            }

            Transform colliderTransform = collider.transform;
            // The start offset is the bounds' half diagonal plus the lens radius plus 0.05; the
            // ray length is twice that, so each ray runs an equal distance past the point.
            float maxDistance = collider.bounds.extents.magnitude + GetEffectiveCameraLensRadius() + 0.05f;
            float bestDepth = float.PositiveInfinity;
            for (int axisIndex = 0; axisIndex < ColliderInteriorProbeAxes.Length; axisIndex++)
            {
                Vector3 localAxis = ColliderInteriorProbeAxes[axisIndex];
                Vector3 worldAxis = colliderTransform.rotation * localAxis;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 direction = worldAxis * sign;
                    Ray outsideRay = new Ray(point + direction * maxDistance, -direction);
                    RaycastHit hit;
                    if (!collider.Raycast(outsideRay, out hit, maxDistance * 2f))
                    {
                        continue;
                    }

                    // exitDistance is how far the surface lies from the point along this
                    // direction. Example: maxDistance 3 and hit.distance 2.6 give 0.4. A negative
                    // value means the ray met the surface only after passing the point.
                    float exitDistance = maxDistance - hit.distance;
                    // Only a strictly smaller non-negative depth replaces the best one, so on a
                    // tie the first axis and sign found are kept.
                    if (!(exitDistance < 0f) && !(exitDistance >= bestDepth))
                    {
                        bestDepth = exitDistance;
                        outwardDirection = direction;
                    }
                }
            }

            // An infinite best depth means no probe produced a usable exit.
            if (float.IsInfinity(bestDepth))
            {
                return false;
            }

            depth = bestDepth;
            return true;
        }

        /// <summary>
        /// Horizontal structural surfaces are exactly what IsFoundationFloorRoofCollider accepts.
        /// </summary>
        internal bool IsHorizontalStructuralSurface(UnityEngine.Collider collider)
        {
            return IsFoundationFloorRoofCollider(collider);
        }

        /// <summary>
        /// Returns true when a ceiling-like hit may be ignored while the camera path is steep
        /// outdoors. The mode flag must be on, the camera-improvements setting enabled, and
        /// advanced ceiling handling and first-person distance both inactive. The y component of
        /// the path direction must be at least 0.8 in size, which for a unit vector is within about
        /// 37° of vertical. Terrain, upward-facing normals and backfaces still block, as the checks
        /// below show.
        /// </summary>
        internal bool ShouldIgnoreOutdoorVerticalLookCollision(
            UnityEngine.Collider collider,
            Vector3 hitNormal,
            Vector3 cameraPathDirection,
            Vector3 cameraPathOrigin,
            float cameraPathDistance)
        {
            // Any one of these conditions keeps normal collision, so the special case can only
            // narrow what is ignored.
            if (!collider ||
                !outdoorVerticalLookCollisionMode ||
                advancedCeilingActive ||
                firstPersonDistanceApplied ||
                !Plugin.CameraImprovementsEnabled ||
                Mathf.Abs(cameraPathDirection.y) < 0.8f)
            {
                return false;
            }

            // Terrain always blocks the camera.
            if (IsTerrainCollider(collider))
            {
                return false;
            }

            // Upward-facing surfaces (floors, ground) keep blocking the camera.
            if (hitNormal.y >= 0.7f)
            {
                return false;
            }

            // The normal must face along the camera path; a backface must not suppress collision.
            if (!(Vector3.Dot(hitNormal, cameraPathDirection) > -0.1f))
            {
                return false;
            }

            // Ignore the ceiling only while the lens centerline does not reach solid geometry.
            return !HasSolidCameraCenterlineHit(collider, cameraPathOrigin, cameraPathDirection, cameraPathDistance);
        }

        /// <summary>
        /// Reports whether the segment from origin along direction for maxDistance crosses
        /// targetCollider itself, with triggers excluded, and returns false for a null collider, a
        /// near-zero length or a degenerate direction. A forward cast runs first, and a reverse
        /// cast from the segment's far end runs only when the forward one finds nothing.
        /// </summary>
        private bool HasSolidCameraCenterlineHit(
            UnityEngine.Collider targetCollider,
            Vector3 origin,
            Vector3 direction,
            float maxDistance)
        {
            if (!targetCollider || maxDistance <= 0.001f || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // All layers; triggers are skipped through QueryTriggerInteraction.
            int mask = Plugin.CameraCollisionMask;
            // Normalizing makes maxDistance a true world distance for both casts and for locating
            // the segment's far end.
            Vector3 normalizedDirection = direction.normalized;
            if (HasSolidCameraCenterlineHitOneWay(
                    targetCollider,
                    origin,
                    normalizedDirection,
                    maxDistance,
                    mask))
            {
                return true;
            }

            // A ray starting inside the collider does not hit it, so probe once more
            // from the far end of the segment back toward the origin.
            Vector3 exactEnd = origin + normalizedDirection * maxDistance;
            return HasSolidCameraCenterlineHitOneWay(
                targetCollider,
                exactEnd,
                -normalizedDirection,
                maxDistance,
                mask);
        }

        /// <summary>
        /// Casts one ray into the shared outdoorVerticalCenterlineHits buffer, which each call
        /// overwrites. It looks only for targetCollider among the hits and skips it if
        /// ShouldIgnoreCameraCollider rejects it. RaycastNonAlloc stores no more hits than the
        /// buffer holds, and the loop reads only the count it returns.
        /// </summary>
        private bool HasSolidCameraCenterlineHitOneWay(
            UnityEngine.Collider targetCollider,
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            int mask)
        {
            int count = Physics.RaycastNonAlloc(
                origin,
                direction,
                outdoorVerticalCenterlineHits,
                maxDistance,
                mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Collider hitCollider = outdoorVerticalCenterlineHits[i].collider;
                // Hits on other colliders along the line are ignored, so this answers only whether
                // the target itself is solid on the centerline.
                if (hitCollider == targetCollider && !ShouldIgnoreCameraCollider(hitCollider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the thinnest world-space dimension of the collider, clamped to [0.05, 2.5], and
        /// 0.05 for a null collider. A box collider scales its local size by lossyScale, so a
        /// rotated thin wall keeps its true thickness. Other shapes use the axis-aligned world
        /// bounds, which grow when the shape is rotated. Example: a box of size (4, 3, 0.2) at unit
        /// scale gives 0.2.
        /// </summary>
        private static float GetMaterialThickness(UnityEngine.Collider collider)
        {
            if (!collider)
            {
                return 0.05f;
            }

            BoxCollider boxCollider = collider as BoxCollider;
            if (boxCollider)
            {
                Vector3 scale = boxCollider.transform.lossyScale;
                float rawX = Mathf.Abs(boxCollider.size.x * scale.x);
                float rawY = Mathf.Abs(boxCollider.size.y * scale.y);
                float rawZ = Mathf.Abs(boxCollider.size.z * scale.z);
                // Abs guards against mirrored transforms, whose negative scale would otherwise
                // give a negative size.
                return Mathf.Clamp(Mathf.Min(rawX, Mathf.Min(rawY, rawZ)), 0.05f, 2.5f);
            }

            Vector3 size = collider.bounds.size;
            return Mathf.Clamp(Mathf.Min(size.x, Mathf.Min(size.y, size.z)), 0.05f, 2.5f);
        }

        /// <summary>
        /// Classifies a collider as wood when its hierarchy name contains a wood token. Failing
        /// that, it checks the material names of any renderer under it, inactive ones included.
        /// Both outcomes go into foundationWoodClassification, so the search runs once per collider
        /// and later calls read the stored value.
        /// </summary>
        private bool IsWoodFoundationMaterial(UnityEngine.Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            bool cached;
            if (foundationWoodClassification.TryGetValue(collider, out cached))
            {
                return cached;
            }

            bool wood = ContainsAny(HierarchyName(collider.transform), woodStructureTokens);
            if (!wood)
            {
                Renderer[] renderers = collider.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length && !wood; i++)
                {
                    // A destroyed renderer yields a null material array and is skipped.
                    Material[] materials = renderers[i] ? renderers[i].sharedMaterials : null;
                    if (materials == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < materials.Length; j++)
                    {
                        Material material = materials[j];
                        if (material && ContainsAny(material.name, woodStructureTokens))
                        {
                            wood = true;
                            break;
                        }
                    }
                }
            }

            foundationWoodClassification[collider] = wood;
            return wood;
        }

        /// <summary>
        /// Strict pillar test: at least 1.5 tall, at least 1.75 times as tall as its wider
        /// horizontal side, and no wider than 1.75. Example: bounds of 0.5 × 3 × 0.5 pass, but 2 ×
        /// 3 × 2 fail on width.
        /// </summary>
        private static bool IsPillarSized(Bounds bounds)
        {
            float footprint = Mathf.Max(bounds.size.x, bounds.size.z);
            float height = bounds.size.y;
            return height >= 1.5f && height >= footprint * 1.75f && footprint <= 1.75f;
        }

        private static bool IsExplicitPillarShape(Bounds bounds)
        {
            // Looser than IsPillarSized: any upright shape taller than its footprint.
            float footprint = Mathf.Max(bounds.size.x, bounds.size.z);
            // Example: bounds of 4 × 5 × 4 pass here (5 ≥ 4 × 1.15 = 4.6 and 4 ≤ 6) but fail
            // IsPillarSized.
            float height = bounds.size.y;
            return height >= 1.0f && height >= footprint * 1.15f && footprint <= 6.0f;
        }

        /// <summary>
        /// Returns true when this transform or any ancestor, active or not, has a component whose
        /// type name, in lower case, contains "wearntear" or "buildingpiece" or is exactly "piece".
        /// </summary>
        private static bool HasBuildPieceComponent(Transform transform)
        {
            if (!transform)
            {
                return false;
            }

            // Matching by type name means no compile-time reference to the game's build-piece
            // types is needed.
            Component[] components = transform.GetComponentsInParent<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (!components[i])
                {
                    continue;
                }

                string name = components[i].GetType().Name.ToLowerInvariant();
                if (name.Contains("wearntear") || name == "piece" || name.Contains("buildingpiece"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same name rules as HasBuildPieceComponent, but it walks upward one transform at a time
        /// and returns the nearest one that carries a match, or null when no ancestor does.
        /// </summary>
        private static Transform FindBuildPieceRoot(Transform start)
        {
            for (Transform current = start; current; current = current.parent)
            {
                Component[] components = current.GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (!component)
                    {
                        continue;
                    }

                    // Valheim's build pieces carry WearNTear or Piece components.
                    string componentName = component.GetType().Name.ToLowerInvariant();
                    if (componentName.Contains("wearntear") || componentName == "piece" ||
                        componentName.Contains("buildingpiece"))
                    {
                        return current;
                    }
                }
            }

            return null;
        }

        internal bool HasLocalPlayer()
        {
            Transform player;
            // The player transform is discarded; only whether TryGetLocalPlayer succeeds matters.
            return TryGetLocalPlayer(out player);
        }

        /// <summary>
        /// Reads whether the local player is swimming by calling a zero-argument `IsSwimming`
        /// method found by reflection. Any failure counts as not swimming. EnsureReflection runs
        /// first so GetRuntimeLocalPlayer can resolve the player.
        /// </summary>
        internal bool IsLocalPlayerSwimming()
        {
            EnsureReflection();
            Component localPlayer = GetRuntimeLocalPlayer();
            // With no active player all binding state is cleared, so whatever player appears next
            // is bound from scratch.
            if (!localPlayer || !localPlayer.gameObject.activeInHierarchy)
            {
                swimmingDelegatePlayer = null;
                localPlayerSwimmingDelegate = null;
                swimmingDelegateBindFailed = false;
                return false;
            }

            // Bind Character.IsSwimming once per player instance so the per-frame check
            // is a delegate call instead of a reflection invoke.
            if (!ReferenceEquals(swimmingDelegatePlayer, localPlayer))
            {
                swimmingDelegatePlayer = localPlayer;
                localPlayerSwimmingDelegate = null;
                swimmingDelegateBindFailed = false;
                try
                {
                    if (playerIsSwimmingMethod == null)
                    {
                        // The MethodInfo is looked up from the first bound player's type and kept
                        // for later players.
                        playerIsSwimmingMethod = FindZeroArgumentMethod(localPlayer.GetType(), new[] { "IsSwimming" });
                    }

                    if (playerIsSwimmingMethod != null &&
                        playerIsSwimmingMethod.ReturnType == typeof(bool))
                    {
                        // Passing false for throwOnBindFailure makes CreateDelegate return null on
                        // a signature mismatch, which the next line records as a bind failure.
                        localPlayerSwimmingDelegate = Delegate.CreateDelegate(
                            typeof(Func<bool>),
                            localPlayer,
                            playerIsSwimmingMethod,
                            false) as Func<bool>;
                    }

                    swimmingDelegateBindFailed = localPlayerSwimmingDelegate == null;
                }
                catch
                {
                    swimmingDelegateBindFailed = true;
                }
            }

            if (localPlayerSwimmingDelegate != null)
            {
                try
                {
                    // If the call throws, the delegate is dropped and not rebuilt while the same
                    // player instance stays current, so later calls return false without retrying.
                    return localPlayerSwimmingDelegate();
                }
                catch
                {
                    localPlayerSwimmingDelegate = null;
                }
            }

            // The failure is logged at most once, because swimmingDelegateFailureLogged is never
            // reset here.
            if (swimmingDelegateBindFailed && !swimmingDelegateFailureLogged)
            {
                swimmingDelegateFailureLogged = true;
                Plugin.Debug("Character.IsSwimming could not be bound; keeping Valheim's water camera clamp enabled.");
            }

            return false;
        }

        /// <summary>
        /// Decides whether a renderer belongs to water, trying cheaper tests before costlier ones
        /// and stopping at the first match. It checks hierarchy name tokens, then exact names or
        /// tags "Water", "Ocean" or "Liquid" on the renderer and up to seven ancestors. Next come
        /// component type names, then a collider on the renderer or a parent, then material and
        /// shader names. The outcome is cached per renderer in waterRendererClassification.
        /// </summary>
        private bool IsWaterSurfaceRenderer(Renderer renderer)
        {
            if (!renderer)
            {
                return false;
            }

            bool cached;
            if (waterRendererClassification.TryGetValue(renderer, out cached))
            {
                return cached;
            }

            bool water = ContainsAny(GetCachedHierarchyName(renderer.transform), waterSurfaceNameTokens);
            if (!water)
            {
                Transform parentTransform = renderer.transform;
                // The counter limits the walk to eight transforms: the renderer itself and seven
                // ancestors.
                for (int ancestorCount = 0; parentTransform && ancestorCount < 8; ancestorCount++, parentTransform = parentTransform.parent)
                {
                    string name = parentTransform.name;
                    if (string.Equals(name, "Water", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Ocean", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Liquid", StringComparison.OrdinalIgnoreCase))
                    {
                        water = true;
                        break;
                    }

                    string tag = parentTransform.gameObject.tag;
                    if (string.Equals(tag, "Water", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tag, "Ocean", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tag, "Liquid", StringComparison.OrdinalIgnoreCase))
                    {
                        water = true;
                        break;
                    }
                }
            }

            if (!water)
            {
                // Classify water components by type name rather than a hard type reference.
                Component[] parents = renderer.GetComponentsInParent<Component>(true);
                for (int componentIndex = 0; componentIndex < parents.Length; componentIndex++)
                {
                    if (parents[componentIndex])
                    {
                        string componentName = parents[componentIndex].GetType().Name.ToLowerInvariant();
                        if (componentName == "water" || componentName.Contains("watersurface") ||
                            componentName.Contains("waterplane") || componentName.Contains("watervolume") ||
                            componentName.Contains("liquidvolume"))
                        {
                            water = true;
                            break;
                        }
                    }
                }
            }

            if (!water)
            {
                // The renderer's own collider is preferred; a parent's is used only when the
                // renderer has none.
                Collider ownCollider = renderer.GetComponent<Collider>();
                if (!ownCollider)
                {
                    ownCollider = renderer.GetComponentInParent<Collider>();
                }

                if (ownCollider && IsWaterSurfaceCollider(ownCollider))
                {
                    water = true;
                }
            }

            if (!water)
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                if (sharedMaterials != null)
                {
                    for (int materialIndex = 0; materialIndex < sharedMaterials.Length; materialIndex++)
                    {
                        Material material = sharedMaterials[materialIndex];
                        if (!material)
                        {
                            continue;
                        }

                        string materialName = material.name;
                        // Unity appends " (Instance)" to materials cloned at runtime; removing it
                        // lets the name be compared like the shared asset's name. Example:
                        // "Water_mat (Instance)" becomes "Water_mat", which contains "water".
                        if (materialName.EndsWith(" (Instance)", StringComparison.OrdinalIgnoreCase))
                        {
                            materialName = materialName.Substring(0, materialName.Length - " (Instance)".Length);
                        }
                        string normalizedMaterialName = materialName.Trim();
                        // A missing shader gives an empty name, so the shader checks below simply
                        // fail.
                        string shaderName = material.shader ? material.shader.name : string.Empty;
                        water =
                            string.Equals(normalizedMaterialName, "water", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(normalizedMaterialName, "ocean", StringComparison.OrdinalIgnoreCase) ||
                            normalizedMaterialName.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            normalizedMaterialName.IndexOf("ocean", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            normalizedMaterialName.IndexOf("liquid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            ContainsAny(normalizedMaterialName, waterSurfaceNameTokens) ||
                            shaderName.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            shaderName.IndexOf("ocean", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            shaderName.IndexOf("liquid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            ContainsAny(shaderName, waterSurfaceNameTokens) ||
                            string.Equals(shaderName, "water", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(shaderName, "ocean", StringComparison.OrdinalIgnoreCase);

                        if (water)
                        {
                            break;
                        }
                    }
                }
            }

            waterRendererClassification[renderer] = water;
            return water;
        }

        /// <summary>
        /// Returns true when a renderer may be treated as an occluder the camera can cull. The
        /// order matters. Inactive objects, water, boats, transient renderers, mobs, anything under
        /// the player, text renderers and world UI are all excluded first. House pillars are
        /// accepted next, before the protected-token check, so a pillar with a protected token in
        /// its hierarchy can still be culled when pillar culling is on. Anything left is allowed.
        /// </summary>
        private bool IsSafeCameraOccluder(Renderer renderer, Transform player)
        {
            if (!renderer || !renderer.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (IsWaterSurfaceRenderer(renderer))
            {
                return false;
            }

            if (IsBoatObject(renderer.transform))
            {
                return false;
            }

            if (IsTransientRenderer(renderer))
            {
                return false;
            }

            if (IsMobRenderer(renderer))
            {
                return false;
            }

            // IsChildOf also returns true when the renderer sits on the player transform itself.
            if (player && renderer.transform.IsChildOf(player))
            {
                return false;
            }

            // The token arrays read below are used only after EnsureTokenCache has run.
            EnsureTokenCache();
            string hierarchy = GetCachedHierarchyName(renderer.transform);
            string typeName = renderer.GetType().Name;
            if (typeName.IndexOf("textmesh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("textmeshpro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ContainsAny(hierarchy, worldUiTokens))
            {
                return false;
            }

            if (ShouldCullHousePillars() && IsHousePillarRenderer(renderer))
            {
                return true;
            }

            if (ContainsAny(hierarchy, protectedTokens))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks a renderer as part of a living thing or its overlay when it or any ancestor,
        /// inactive ones included, has a component whose type name matches the list below.
        /// Nameplates, health bars, floating text and canvases count as mob parts too, so they are
        /// never culled. Results are cached per renderer in mobRendererClassification.
        /// </summary>
        private bool IsMobRenderer(Renderer renderer)
        {
            if (!renderer)
            {
                return false;
            }

            bool cached;
            if (mobRendererClassification.TryGetValue(renderer, out cached))
            {
                return cached;
            }

            Component[] parents = renderer.GetComponentsInParent<Component>(true);
            bool mob = false;
            for (int i = 0; i < parents.Length; i++)
            {
                Component current = parents[i];
                if (!current)
                {
                    continue;
                }

                string name = current.GetType().Name.ToLowerInvariant();
                if (name == "character" ||
                    name == "humanoid" ||
                    name == "player" ||
                    name == "playercontroller" ||
                    name == "baseai" ||
                    name == "monsterai" ||
                    name == "animalai" ||
                    name == "tameable" ||
                    name == "fish" ||
                    name.Contains("creature") ||
                    name.Contains("randomflyingbird") ||
                    name.Contains("nameplate") ||
                    name.Contains("healthbar") ||
                    name.Contains("floatingtext") ||
                    name.Contains("worldtext") ||
                    name.Contains("textmeshpro") ||
                    name == "canvas")
                {
                    mob = true;
                    break;
                }
            }

            mobRendererClassification[renderer] = mob;
            return mob;
        }

        /// <summary>
        /// Caching wrapper: each renderer is classified once by IsVegetationRendererUncached and
        /// the stored result is returned after that.
        /// </summary>
        private bool IsVegetationRenderer(Renderer renderer)
        {
            if (!renderer)
            {
                return false;
            }

            bool cached;
            if (vegetationClassification.TryGetValue(renderer, out cached))
            {
                return cached;
            }

            bool vegetation = IsVegetationRendererUncached(renderer);
            vegetationClassification[renderer] = vegetation;
            return vegetation;
        }

        /// <summary>
        /// Rules run in a fixed order and the first one that applies decides. Water and boats come
        /// first, then Yggdrasil sprouts, infested trees, guck and protected names. Hierarchy tree
        /// tokens follow, then mesh, material and ancestor component names, and last, components
        /// and object names in the renderer's own subtree. A protected name at any stage returns
        /// false before a later positive rule can match.
        /// </summary>
        private bool IsVegetationRendererUncached(Renderer renderer)
        {
            if (!renderer)
            {
                return false;
            }

            if (IsWaterSurfaceRenderer(renderer))
            {
                // Water is never treated as vegetation.
                return false;
            }

            if (IsBoatObjectByNameOrTag(renderer.transform))
            {
                return false;
            }

            EnsureTokenCache();
            string hierarchy = HierarchyName(renderer.transform);

            // Once a sprout token is present, IsYggdrasilSproutLeafRenderer alone decides and no
            // other rule is consulted.
            if (ContainsAny(hierarchy, yggdrasilSproutTokens))
            {
                return IsYggdrasilSproutLeafRenderer(renderer);
            }

            // Infested trees are left untouched as a whole.
            if (hierarchy.IndexOf("infestedtree01", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Computed once here and reused by every protected-name check below, so guck sack
            // visuals follow the same native rule everywhere.
            bool nativeGuck = IsNativeSwampTreeGuck(renderer.transform, hierarchy);
            if (ContainsAny(hierarchy, guckTokens) && !nativeGuck)
            {
                // Only the native guck sack visuals may be treated as vegetation.
                return false;
            }

            // Whether this is a cullable swamp tree changes what
            // IsProtectedNaturalCullNameForRenderer treats as protected.
            bool swampTree = IsCullableSwampTreeRenderer(renderer, hierarchy);
            if (IsProtectedNaturalCullNameForRenderer(hierarchy, swampTree, nativeGuck))
            {
                return false;
            }

            bool largeTree = ContainsAny(hierarchy, vegetationTokens) || ContainsAny(hierarchy, largeTreeTokens);
            bool containsAshlands = hierarchy.IndexOf("ashland", StringComparison.OrdinalIgnoreCase) >= 0;
            // A tree token normally accepts at once. An Ashlands hierarchy must first pass the
            // mesh and material protected-name checks below, and is accepted at the later
            // largeTree check only if none of them reject it.
            if (largeTree && !containsAshlands)
            {
                return true;
            }

            // GetRendererMesh gives the mesh whose name is checked, first against protected names
            // and later against vegetation tokens.
            Mesh primaryMesh = GetRendererMesh(renderer);
            if (primaryMesh && IsProtectedNaturalCullNameForRenderer(primaryMesh.name, swampTree, nativeGuck))
            {
                return false;
            }

            Material[] rendererMaterials = renderer.sharedMaterials;
            if (rendererMaterials != null)
            {
                for (int materialIndex = 0; materialIndex < rendererMaterials.Length; materialIndex++)
                {
                    if (rendererMaterials[materialIndex] &&
                        IsProtectedNaturalCullNameForRenderer(rendererMaterials[materialIndex].name, swampTree, nativeGuck))
                    {
                        return false;
                    }
                }
            }

            if (largeTree)
            {
                return true;
            }

            if (primaryMesh)
            {
                if (ContainsAny(primaryMesh.name, vegetationTokens) ||
                    ContainsAny(primaryMesh.name, largeTreeTokens))
                {
                    return true;
                }
            }

            if (rendererMaterials != null)
            {
                for (int i = 0; i < rendererMaterials.Length; i++)
                {
                    Material material = rendererMaterials[i];
                    if (!material)
                    {
                        continue;
                    }

                    if (ContainsAny(material.name, vegetationTokens) ||
                        ContainsAny(material.name, largeTreeTokens))
                    {
                        return true;
                    }
                }
            }

            // Each ancestor component is checked against protected names before the positive list,
            // so a protected component rejects the renderer even if a later one looks like a
            // plant.
            Component[] parents = renderer.GetComponentsInParent<Component>(true);
            for (int i = 0; i < parents.Length; i++)
            {
                Component current = parents[i];
                if (!current)
                {
                    continue;
                }

                string name = current.GetType().Name.ToLowerInvariant();
                if (IsProtectedNaturalCullNameForRenderer(name, swampTree, nativeGuck))
                {
                    return false;
                }

                if (name.Contains("tree") ||
                    name.Contains("plant") ||
                    name.Contains("vegetation") ||
                    name.Contains("bush") ||
                    name.Contains("sapling") ||
                    name.Contains("mushroom") ||
                    name.Contains("foliage") ||
                    name.Contains("leaf") ||
                    name.Contains("treelog") ||
                    name.Contains("treebase") ||
                    name.Contains("stump") ||
                    name.Contains("stubbe"))
                {
                    return true;
                }
            }

            // GetComponentsInChildren includes the renderer's own object, so its components and
            // name are checked here too.
            Component[] children = renderer.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < children.Length; i++)
            {
                Component current = children[i];
                if (!current)
                {
                    continue;
                }

                string name = current.GetType().Name.ToLowerInvariant();
                string objectName = current.gameObject.name.ToLowerInvariant();
                bool guckGameObject = false;
                // A child whose name contains a guck token is treated as native guck only if
                // IsNativeSwampTreeGuck confirms it; otherwise the protected-name check below
                // treats it as plain guck.
                if (ContainsAny(objectName, guckTokens))
                {
                    guckGameObject = IsNativeSwampTreeGuck(current.transform, HierarchyName(current.transform));
                }

                if (IsProtectedNaturalCullNameForRenderer(name, swampTree, guckGameObject) ||
                    IsProtectedNaturalCullNameForRenderer(objectName, swampTree, guckGameObject))
                {
                    return false;
                }

                if (name.Contains("tree") ||
                    name.Contains("foliage") ||
                    name.Contains("treelog") ||
                    name.Contains("treebase") ||
                    objectName.Contains("trunk") ||
                    objectName.Contains("branch") ||
                    objectName.Contains("treelog") ||
                    objectName.Contains("treebase") ||
                    objectName.Contains("stump") ||
                    objectName.Contains("stubbe"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A swamp piece counts as a breakable tree only when its hierarchy has a swamp-tree token,
        /// has no guck token, and a vertical trunk base can be found from the renderer.
        /// </summary>
        private static bool IsBreakableSwampTreeRenderer(Renderer renderer, string hierarchy)
        {
            if (!renderer || !ContainsAny(hierarchy, swampTreeTokens) || ContainsAny(hierarchy, guckTokens))
            {
                return false;
            }

            // Require a vertical trunk base before treating the swamp piece as a tree.
            return FindVerticalSwampTreeBase(renderer.transform, hierarchy);
        }

        /// <summary>
        /// Native unbreakable swamp trees, found by a token and by a SwampTree2 root above the
        /// renderer, are judged by the upright shape of that root. The verdict is cached per root
        /// in nativeSwampTree2Cullability, so every renderer of one tree shares it. Any other
        /// renderer falls back to the breakable swamp-tree rule.
        /// </summary>
        private bool IsCullableSwampTreeRenderer(Renderer renderer, string hierarchy)
        {
            if (!renderer)
            {
                return false;
            }

            Transform nativeTreeRoot;
            if (ContainsAny(hierarchy, nativeUnbreakableSwampTreeTokens) &&
                FindNativeUnbreakableSwampTreeRoot(renderer.transform, out nativeTreeRoot))
            {
                // Decide from the upright shape of the tree root once and cache the result.
                bool cached;
                if (nativeSwampTree2Cullability.TryGetValue(nativeTreeRoot, out cached))
                {
                    return cached;
                }

                cached = IsVisuallyUprightNativeSwampTree(nativeTreeRoot);
                nativeSwampTree2Cullability[nativeTreeRoot] = cached;
                return cached;
            }

            return IsBreakableSwampTreeRenderer(renderer, hierarchy);
        }

        /// <summary>
        /// Merges the world bounds of every renderer under the tree root, inactive ones included,
        /// leaving out native guck sack visuals so hanging sacks do not change the measured shape.
        /// It then passes the root's uprightness (dot of its up axis with world up), the height and
        /// the larger horizontal side to the policy. A root with no remaining renderers is not
        /// upright.
        /// </summary>
        private static bool IsVisuallyUprightNativeSwampTree(Transform treeRoot)
        {
            if (!treeRoot)
            {
                return false;
            }

            Renderer[] renderers = treeRoot.GetComponentsInChildren<Renderer>(true);
            bool anyBounds = false;
            Bounds combined = default(Bounds);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer || IsNativeSwampTreeGuck(renderer.transform, HierarchyName(renderer.transform)))
                {
                    continue;
                }

                // The first renderer's bounds seed the combined box; encapsulating into
                // default(Bounds) would also pull in the world origin.
                if (!anyBounds)
                {
                    combined = renderer.bounds;
                    anyBounds = true;
                }
                else
                {
                    combined.Encapsulate(renderer.bounds);
                }
            }

            if (!anyBounds)
            {
                return false;
            }

            Vector3 size = combined.size;
            float footprint = Mathf.Max(size.x, size.z);
            return UnbreakableSwampTreeCullPolicy.IsUprightNativeTree(true, Vector3.Dot(treeRoot.up, Vector3.up), size.y, footprint);
        }

        /// <summary>
        /// True only when the hierarchy has a guck token, the source or an ancestor is named like a
        /// GuckSack prefab, and the policy accepts native guck sack visuals.
        /// </summary>
        private static bool IsNativeSwampTreeGuck(Transform source, string hierarchy)
        {
            Transform guckRoot;
            return source && ContainsAny(hierarchy, guckTokens) &&
                FindNativeGuckSackRoot(source, out guckRoot) &&
                UnbreakableSwampTreeCullPolicy.IsNativeGuckSackVisual(true);
        }

        /// <summary>
        /// Walks from source up to the scene root and returns the nearest transform named like the
        /// SwampTree2 prefab; treeRoot stays null when none is found.
        /// </summary>
        private static bool FindNativeUnbreakableSwampTreeRoot(Transform source, out Transform treeRoot)
        {
            treeRoot = null;
            if (!source)
            {
                return false;
            }

            Transform cursor = source;
            while (cursor)
            {
                GameObject obj = cursor.gameObject;
                if (IsNativeSwampTree2PrefabRootName(obj.name))
                {
                    treeRoot = cursor;
                    return true;
                }

                cursor = cursor.parent;
            }

            return false;
        }

        private static bool IsNativeSwampTree2PrefabRootName(string name)
        {
            // The "(Clone)" form matches the name Unity gives an instantiated prefab copy.
            return string.Equals(name, "SwampTree2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "SwampTree2(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like FindNativeUnbreakableSwampTreeRoot, but it looks for the nearest transform named
        /// like one of the GuckSack prefabs.
        /// </summary>
        private static bool FindNativeGuckSackRoot(Transform source, out Transform guckRoot)
        {
            guckRoot = null;
            if (!source)
            {
                return false;
            }

            Transform cursor = source;
            while (cursor)
            {
                GameObject obj = cursor.gameObject;
                // Walk up to the object that carries the prefab's name.
                if (IsNativeGuckSackPrefabRootName(obj.name))
                {
                    guckRoot = cursor;
                    return true;
                }

                cursor = cursor.parent;
            }

            return false;
        }

        private static bool IsNativeGuckSackPrefabRootName(string name)
        {
            // Both the normal and small sack prefabs are accepted, each under its plain or
            // "(Clone)" name.
            return string.Equals(name, "GuckSack", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "GuckSack(Clone)", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "GuckSack_small", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "GuckSack_small(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convenience overload for callers that only need to know whether a vertical base exists;
        /// the found root is discarded.
        /// </summary>
        private static bool FindVerticalSwampTreeBase(Transform source, string hierarchy)
        {
            Transform treeRoot;
            return FindVerticalSwampTreeBase(source, hierarchy, out treeRoot);
        }
    }
}
