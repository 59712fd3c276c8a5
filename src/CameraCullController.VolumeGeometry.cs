/*
 * Decides which renderers sit inside a curved volume that runs from mainVolumeStart to
 * mainVolumeEnd, so that SetShapeState can hide them and later restore them. The volume's radius
 * at each point along that segment comes from RadiusAtNormalizedDistance, and its cross-section is
 * flattened using plugin config. Point, bounds and collider tests all reduce to projecting onto
 * that segment, and each one reports nothing inside while mainVolumeReady is false. Young trees
 * get capsule trigger probes: RebuildYoungTreeProbes places them near the player, and
 * CollectYoungTreeProbes later tests them against the volume to hide each tree as a whole.
 * ReplaceShapeOccluders then reconciles the previous hidden set with the new one, keeping
 * renderers that have left the volume hidden until a restore delay has passed. The same partial
 * also gathers timing, memory and CPU figures and logs them at a throttled interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Runs three passes over shared dictionaries. The first merges every young-tree renderer's
        /// bounds under its vegetation root. The second picks up to MaxYoungTreeProbes roots whose
        /// merged centre lies within YoungTreeProbeRange of the player. The third creates or
        /// repositions one capsule per picked root, and a final sweep destroys probes for roots
        /// that were not picked or no longer exist. A null renderers array leaves no bounds, so
        /// every existing probe is destroyed.
        /// </summary>
        private void RebuildYoungTreeProbes(Renderer[] renderers, Transform player)
        {
            // Both collections are rebuilt on every call, so the merged bounds always follow the
            // trees' current positions.
            youngTreeProbeBounds.Clear();
            youngTreeProbeDesired.Clear();

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (!renderer || !IsYoungTreeRenderer(renderer))
                    {
                        continue;
                    }

                    // A renderer with no vegetation root forms its own group under its own
                    // transform.
                    Transform root = FindVegetationRoot(renderer.transform) ?? renderer.transform;
                    Bounds bounds;
                    if (youngTreeProbeBounds.TryGetValue(root, out bounds))
                    {
                        // Bounds is a struct, so the grown copy must be written back into the
                        // dictionary or the growth is lost.
                        bounds.Encapsulate(renderer.bounds);
                        youngTreeProbeBounds[root] = bounds;
                    }
                    else
                    {
                        youngTreeProbeBounds[root] = renderer.bounds;
                    }
                }
            }

            // With no player, distances are measured from the world origin.
            Vector3 playerPosition = player ? player.position : Vector3.zero;
            // Comparing squared distances avoids a square root; a range of 10 becomes a threshold
            // of 100.
            float probeDistanceSqr = YoungTreeProbeRange * YoungTreeProbeRange;
            int desiredCount = 0;
            foreach (KeyValuePair<Transform, Bounds> item in youngTreeProbeBounds)
            {
                // The cap is filled in dictionary enumeration order, not by nearness, so which
                // roots win past the cap depends on insertion order.
                if (desiredCount >= MaxYoungTreeProbes)
                {
                    break;
                }

                Transform root = item.Key;
                // Unity's overloaded bool treats a destroyed root as false, so such entries are
                // skipped here and removed in the sweep below.
                if (!root || (item.Value.center - playerPosition).sqrMagnitude > probeDistanceSqr)
                {
                    continue;
                }

                youngTreeProbeDesired.Add(root);
                desiredCount++;
            }

            foreach (KeyValuePair<Transform, Bounds> item in youngTreeProbeBounds)
            {
                Transform root = item.Key;
                if (!root || !youngTreeProbeDesired.Contains(root))
                {
                    continue;
                }

                CapsuleCollider probe;
                // A probe is recreated when none exists yet or when its stored collider has been
                // destroyed elsewhere.
                if (!youngTreeProbeColliders.TryGetValue(root, out probe) || !probe)
                {
                    GameObject gameObject = new GameObject("ImmersiveCameraEnhancedYoungTreeProbe");
                    // The probe is hidden and never saved with a scene. Unity's built-in layer 2
                    // is Ignore Raycast, which keeps raycasts from hitting it.
                    gameObject.hideFlags = HideFlags.HideAndDontSave;
                    gameObject.layer = 2;
                    probe = gameObject.AddComponent<CapsuleCollider>();
                    // Direction 1 is the Y axis in Unity's capsule convention, so the capsule
                    // stands upright. As a trigger it never pushes anything physically.
                    probe.direction = 1;
                    probe.isTrigger = true;
                    youngTreeProbeColliders[root] = probe;
                    // The reverse map from probe to root has to stay in step with
                    // youngTreeProbeColliders; the sweep below removes from both.
                    youngTreeProbeOwners[probe] = root;
                }

                Bounds bounds = item.Value;
                // The radius is half the wider horizontal extent, scaled and then clamped. A tree
                // 3 wide with a multiplier of 1 gives 1.5, provided YoungTreeProbeMaxRadius allows
                // it, and anything below 0.24 is raised to 0.24.
                float attachedRadius = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 0.5f * YoungTreeProbeRadiusMultiplier, 0.24f, YoungTreeProbeMaxRadius);
                // A capsule shorter than twice its radius degenerates into a sphere, so the height
                // is at least 2r + 0.01. A radius of 1.5 needs a height of at least 3.01.
                float height = Mathf.Max(YoungTreeProbeHeight, attachedRadius * 2f + 0.01f);
                Vector3 position = bounds.center;
                // Centring the capsule at half its height sets its bottom on the bottom of the
                // merged bounds.
                position.y = bounds.min.y + height * 0.5f;
                probe.transform.SetPositionAndRotation(position, Quaternion.identity);
                // The transform carries the position, so the collider's local centre stays at
                // zero.
                probe.center = Vector3.zero;
                probe.radius = attachedRadius;
                probe.height = height;
                probe.enabled = true;
            }

            // Stale keys are gathered into a list first, because removing from a Dictionary while
            // enumerating it throws.
            youngTreeProbeScratch.Clear();
            foreach (KeyValuePair<Transform, CapsuleCollider> item in youngTreeProbeColliders)
            {
                // This picks up both destroyed roots and roots that fell out of range or past the
                // cap in this rebuild.
                if (!item.Key || !youngTreeProbeDesired.Contains(item.Key))
                {
                    youngTreeProbeScratch.Add(item.Key);
                }
            }

            for (int i = 0; i < youngTreeProbeScratch.Count; i++)
            {
                Transform root = youngTreeProbeScratch[i];
                CapsuleCollider probe;
                if (youngTreeProbeColliders.TryGetValue(root, out probe))
                {
                    if (probe)
                    {
                        youngTreeProbeOwners.Remove(probe);
                        // Destroy takes effect at the end of the frame, but both dictionary
                        // entries are dropped at once so later code never sees the probe.
                        Destroy(probe.gameObject);
                    }
                    youngTreeProbeColliders.Remove(root);
                }
            }
        }

        /// <summary>
        /// Relies on the probe positions from the most recent RebuildYoungTreeProbes. Each probe
        /// whose root is alive and active and whose capsule touches the volume adds its whole
        /// tree's renderers to result.
        /// </summary>
        private void CollectYoungTreeProbes(Transform player, HashSet<Renderer> result)
        {
            if (!mainVolumeReady || result == null || youngTreeProbeColliders.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<Transform, CapsuleCollider> item in youngTreeProbeColliders)
            {
                Transform root = item.Key;
                CapsuleCollider probe = item.Value;
                if (!root || !probe || !root.gameObject.activeInHierarchy || !ColliderTouchesActiveVolume(probe))
                {
                    continue;
                }

                // A single probe touching the volume pulls in the entire visual group, not only
                // the part that overlaps.
                AddYoungTreeVisualGroup(root, player, result);
            }
        }

        /// <summary>
        /// Applies the hysteresis camera-side test to the tree root first. In leaves-only mode it
        /// hands off to AddLeavesForTouchedTree; otherwise it adds each cached tree renderer that
        /// passes both cull filters.
        /// </summary>
        private void AddYoungTreeVisualGroup(Transform root, Transform player, HashSet<Renderer> result)
        {
            if (!root || result == null)
            {
                return;
            }

            if (!IsVegetationRootOnCameraSide(root))
            {
                return;
            }

            if (UsesLeavesOnly())
            {
                AddLeavesForTouchedTree(root, player, result);
                return;
            }

            foreach (Renderer renderer in GetCachedTreeRenderers(root))
            {
                if (ShouldCullConeRenderer(renderer) && IsSafeCameraOccluder(renderer, player))
                {
                    result.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Registers the renderer in every grid cell its world bounds overlap on the XZ plane. With
        /// a cell size of 4 and bounds spanning x from -1 to 5, FloorToInt gives cells -1 to 1,
        /// which is three columns; flooring keeps negative coordinates in the correct cell. Calling
        /// this again for the same renderer adds it to each cell again.
        /// </summary>
        private void IndexVegetationRenderer(Renderer renderer)
        {
            if (!renderer)
            {
                return;
            }

            Bounds bounds = renderer.bounds;
            int minX = Mathf.FloorToInt(bounds.min.x / VegetationGridCellSize);
            int maxX = Mathf.FloorToInt(bounds.max.x / VegetationGridCellSize);
            int minZ = Mathf.FloorToInt(bounds.min.z / VegetationGridCellSize);
            int maxZ = Mathf.FloorToInt(bounds.max.z / VegetationGridCellSize);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    Vector2Int key = new Vector2Int(x, z);
                    List<Renderer> cell;
                    if (!vegetationSpatialGrid.TryGetValue(key, out cell))
                    {
                        cell = new List<Renderer>();
                        vegetationSpatialGrid[key] = cell;
                    }
                    cell.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Vegetation is tested by its root's pivot with hysteresis, while anything else is tested
        /// by its bounds. Only then does the bounds-versus-volume test run.
        /// </summary>
        private bool RendererTouchesActiveVolume(Renderer renderer)
        {
            if (!renderer || !mainVolumeReady)
            {
                return false;
            }

            bool vegetation = IsVegetationRenderer(renderer);
            if (!vegetation && !IsObjectOnCameraSide(renderer.bounds))
            {
                return false;
            }

            if (vegetation && !IsVegetationRootOnCameraSide(renderer.transform))
            {
                return false;
            }

            if (!BoundsTouchActiveVolume(renderer.bounds))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Measures how far the bounds' farthest point along the start-to-end direction lies past
        /// mainVolumeCharacterCenter, and returns true when that reaches
        /// VegetationSideEnterThreshold. A volume that is not ready counts as every object being on
        /// the camera side, while a zero-length volume counts as none.
        /// </summary>
        private bool IsObjectOnCameraSide(Bounds bounds)
        {
            if (!mainVolumeReady)
            {
                return true;
            }

            Vector3 characterDelta = mainVolumeEnd - mainVolumeStart;
            float characterDistance = characterDelta.magnitude;
            if (characterDistance <= 0.001f)
            {
                return false;
            }

            Vector3 direction = characterDelta / characterDistance;
            // Projecting the extents onto the absolute direction gives the box's half-width along
            // that axis. For direction (1,0,0) and extents (0.5,2,2) this is 0.5, so a box centred
            // 2 ahead reaches 2.5.
            Vector3 absDirection = new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z));
            float boundsRadius = Vector3.Dot(bounds.extents, absDirection);
            return Vector3.Dot(bounds.center - mainVolumeCharacterCenter, direction) + boundsRadius >= VegetationSideEnterThreshold;
        }

        /// <summary>
        /// Keeps a per-root on-side flag with hysteresis. A root seen for the first time must reach
        /// the enter threshold. A root already on the side stays until it drops below the exit
        /// threshold, and a root off the side needs the enter threshold again. Only the root's
        /// pivot is used, not its bounds. Unlike IsObjectOnCameraSide, a zero-length or unready
        /// volume returns true here.
        /// </summary>
        private bool IsVegetationRootOnCameraSide(Transform source)
        {
            if (!mainVolumeReady || !source)
            {
                return true;
            }

            Vector3 direction = mainVolumeEnd - mainVolumeStart;
            float characterDistance = direction.magnitude;
            if (characterDistance <= 0.001f)
            {
                return true;
            }

            direction /= characterDistance;
            Transform vegetationRoot = FindVegetationRoot(source) ?? source;
            float sideDistance = Vector3.Dot(vegetationRoot.position - mainVolumeCharacterCenter, direction);
            bool onCameraSide;
            if (!vegetationRootCameraSideState.TryGetValue(vegetationRoot, out onCameraSide))
            {
                onCameraSide = sideDistance >= VegetationSideEnterThreshold;
            }
            else if (onCameraSide)
            {
                onCameraSide = sideDistance >= VegetationSideExitThreshold;
            }
            else if (sideDistance >= VegetationSideEnterThreshold)
            {
                onCameraSide = true;
            }

            // The flag is stored on every call, including the first, so the next query uses the
            // exit rule once a root has entered.
            vegetationRootCameraSideState[vegetationRoot] = onCameraSide;
            return onCameraSide;
        }

        /// <summary>
        /// Checks only seven sample points: the three vertices, the centroid and the three edge
        /// midpoints. A triangle that crosses the volume with none of these inside reports false.
        /// </summary>
        private bool TriangleTouchesActiveVolume(Vector3 a, Vector3 b, Vector3 c)
        {
            return PointInsideActiveVolume(a) ||
                PointInsideActiveVolume(b) ||
                PointInsideActiveVolume(c) ||
                PointInsideActiveVolume((a + b + c) / 3f) ||
                PointInsideActiveVolume((a + b) * 0.5f) ||
                PointInsideActiveVolume((b + c) * 0.5f) ||
                PointInsideActiveVolume((c + a) * 0.5f);
        }

        /// <summary>
        /// Prefers a MeshFilter's shared mesh and falls back to a SkinnedMeshRenderer's. Reading
        /// sharedMesh avoids Unity's per-renderer mesh instancing, and any other renderer yields
        /// null.
        /// </summary>
        private static Mesh GetRendererMesh(Renderer renderer)
        {
            MeshFilter filter = renderer ? renderer.GetComponent<MeshFilter>() : null;
            if (filter && filter.sharedMesh)
            {
                return filter.sharedMesh;
            }

            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            return skinned ? skinned.sharedMesh : null;
        }

        /// <summary>
        /// Binds the point test to the current main-volume fields.
        /// </summary>
        private bool PointInsideActiveVolume(Vector3 point)
        {
            if (!mainVolumeReady)
            {
                return false;
            }

            return PointInsideCurvedVolume(
                point,
                mainVolumeStart,
                mainVolumeEnd,
                mainVolumeCameraT,
                mainVolumeCameraRadius,
                mainVolumeRearRadius,
                mainVolumeGrowthExponent);
        }

        /// <summary>
        /// Projects the point onto the segment to get t, then compares its distance from the spine
        /// against the radius at t, first as a round check and then against the flattened
        /// cross-section. With start (0,0,0), end (0,0,10) and point (1,0,4), t is 0.4 and the
        /// offset has length 1, so the point is inside only if the radius at 0.4 is at least 1 and
        /// the flattening allows it.
        /// </summary>
        private static bool PointInsideCurvedVolume(
            Vector3 point,
            Vector3 start,
            Vector3 end,
            float cameraT,
            float cameraRadius,
            float rearRadius,
            float growthExponent)
        {
            Vector3 delta = end - start;
            float distanceSqr = delta.sqrMagnitude;
            // A near-zero-length segment contains no points.
            if (distanceSqr <= 0.0001f)
            {
                return false;
            }

            float t = Vector3.Dot(point - start, delta) / distanceSqr;
            // Points beyond either end cap are outside; the volume has flat ends.
            if (t < 0f || t > 1f)
            {
                return false;
            }

            Vector3 spine = start + delta * t;
            float distance = Mathf.Sqrt(distanceSqr);
            float radius = RadiusAtNormalizedDistance(t, cameraT, cameraRadius, rearRadius, growthExponent, distance);
            Vector3 offset = point - spine;
            // The cheap round test rejects first; the flattening can only shrink the shape
            // further.
            if (offset.sqrMagnitude > radius * radius)
            {
                return false;
            }
            return IsInsideFlattenedCrossSection(offset, radius, delta);
        }

        /// <summary>
        /// The flattening is applied in world space, not relative to the volume's axis. The
        /// vertical limit is radius × (1 − vertical percent) above the spine, and optionally below
        /// it. The horizontal limit applies to the world-XZ length of the offset. With radius 2 and
        /// the default 30 % vertical flatten, the limit is 1.4, so an offset 1.5 up is outside.
        /// </summary>
        private static bool IsInsideFlattenedCrossSection(Vector3 offset, float radius, Vector3 axis)
        {
            // A near-zero radius is treated as inside, because the caller's round test has already
            // bounded the offset.
            if (radius <= 0.0001f)
            {
                return true;
            }

            float verticalFlatten = Plugin.CylinderVerticalFlattenPercent != null
                ? Mathf.Clamp01(Plugin.CylinderVerticalFlattenPercent.Value / 100f)
                : 0.3f;
            float horizontalFlatten = Plugin.CylinderHorizontalFlattenPercent != null
                ? Mathf.Clamp01(Plugin.CylinderHorizontalFlattenPercent.Value / 100f)
                : 0f;
            float verticalRadius = radius * (1f - verticalFlatten);
            float vertical = Vector3.Dot(offset, Vector3.up);
            if (vertical > verticalRadius)
            {
                return false;
            }
            // Without bottom flattening, the depth below the spine is limited only by the caller's
            // round test.
            if (Plugin.CylinderFlattenBottom != null && Plugin.CylinderFlattenBottom.Value && vertical < -verticalRadius)
            {
                return false;
            }

            Vector3 horizontalOffset = new Vector3(offset.x, 0f, offset.z);
            float horizontalRadius = radius * (1f - horizontalFlatten);
            return horizontalOffset.sqrMagnitude <= horizontalRadius * horizontalRadius;
        }

        /// <summary>
        /// Uses the same limits as IsInsideFlattenedCrossSection, but moves the offset onto the
        /// flattened shape instead of testing it. The vertical part is clamped to ±verticalRadius
        /// and the horizontal part is scaled down to horizontalRadius. A horizontal length of 3
        /// against a radius of 2 is scaled by 2/3.
        /// </summary>
        private static Vector3 FlattenDebugOffset(Vector3 offset, float radius, Vector3 axis)
        {
            if (radius <= 0.0001f)
            {
                return offset;
            }

            float verticalFlatten = Plugin.CylinderVerticalFlattenPercent != null
                ? Mathf.Clamp01(Plugin.CylinderVerticalFlattenPercent.Value / 100f)
                : 0.3f;
            float horizontalFlatten = Plugin.CylinderHorizontalFlattenPercent != null
                ? Mathf.Clamp01(Plugin.CylinderHorizontalFlattenPercent.Value / 100f)
                : 0f;
            float verticalRadius = radius * (1f - verticalFlatten);
            float vertical = Vector3.Dot(offset, Vector3.up);
            if (vertical > verticalRadius)
            {
                offset += Vector3.up * (verticalRadius - vertical);
            }
            if (Plugin.CylinderFlattenBottom != null && Plugin.CylinderFlattenBottom.Value && vertical < -verticalRadius)
            {
                offset += Vector3.up * (-verticalRadius - vertical);
            }

            Vector3 horizontal = new Vector3(offset.x, 0f, offset.z);
            float horizontalRadius = radius * (1f - horizontalFlatten);
            // A zero horizontal radius collapses the offset onto the vertical line through the
            // spine.
            if (horizontalRadius <= 0.0001f)
            {
                offset -= horizontal;
            }
            else if (horizontal.sqrMagnitude > horizontalRadius * horizontalRadius)
            {
                // Adding horizontal × (r/len − 1) leaves a horizontal length of exactly r and
                // keeps the vertical part unchanged.
                offset += horizontal * (horizontalRadius / Mathf.Sqrt(horizontal.sqrMagnitude) - 1f);
            }

            return offset;
        }

        /// <summary>
        /// True when the transform's pivot projects onto the segment between the end caps; the
        /// radius is ignored.
        /// </summary>
        private static bool IsTransformBetweenVolumeEndpoints(Transform owner, Vector3 start, Vector3 end)
        {
            if (!owner)
            {
                return false;
            }

            Vector3 delta = end - start;
            float distanceSqr = delta.sqrMagnitude;
            if (distanceSqr <= 0.0001f)
            {
                return false;
            }

            float t = Vector3.Dot(owner.position - start, delta) / distanceSqr;
            return t >= 0f && t <= 1f;
        }

        /// <summary>
        /// Binds the bounds test to the current main-volume fields.
        /// </summary>
        private bool BoundsTouchActiveVolume(Bounds bounds)
        {
            if (!mainVolumeReady)
            {
                return false;
            }

            return BoundsTouchCurvedVolume(
                bounds,
                mainVolumeStart,
                mainVolumeEnd,
                mainVolumeCameraT,
                mainVolumeCameraRadius,
                mainVolumeRearRadius,
                mainVolumeGrowthExponent);
        }

        /// <summary>
        /// Rejects in three stages, each cheaper than the next. First it rejects boxes whose extent
        /// along the axis misses the segment. Next it rejects boxes that miss an axis-aligned
        /// envelope of the segment. Finally it samples 11 spine points and checks whether the box's
        /// closest point to any of them lies within the radius there. The flattened cross-section
        /// is not applied here, and contact that falls only between samples is missed.
        /// </summary>
        private static bool BoundsTouchCurvedVolume(
            Bounds bounds,
            Vector3 start,
            Vector3 end,
            float cameraT,
            float cameraRadius,
            float rearRadius,
            float growthExponent)
        {
            Vector3 delta = end - start;
            float distanceSqr = delta.sqrMagnitude;
            if (distanceSqr <= 0.0001f)
            {
                return false;
            }

            float distance = Mathf.Sqrt(distanceSqr);
            Vector3 direction = delta / distance;
            float centerProjection = Vector3.Dot(bounds.center - start, direction);
            Vector3 absDirection = new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z));
            float boundsRadius = Vector3.Dot(bounds.extents, absDirection);
            // With a segment length of 10, a centre projection of −1 and an axis half-width of
            // 0.5, the box ends at −0.5, behind the start, and is rejected.
            if (centerProjection + boundsRadius < 0f || centerProjection - boundsRadius > distance)
            {
                return false;
            }

            float maxRadius = Mathf.Max(cameraRadius, rearRadius);
            Vector3 absDelta = new Vector3(Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z));
            // The envelope grows the segment's own box by the larger end radius on every axis.
            Bounds envelope = new Bounds((start + end) * 0.5f, (absDelta * 0.5f + Vector3.one * maxRadius) * 2f);
            if (!envelope.Intersects(bounds))
            {
                return false;
            }

            // Samples t = 0, 0.1 and so on up to 1, eleven in all, so both end caps are checked.
            for (int i = 0; i <= 10; i++)
            {
                float normalizedT = i / 10f;
                Vector3 sample = start + delta * normalizedT;
                Vector3 closest = bounds.ClosestPoint(sample);
                float allowedRadius = RadiusAtNormalizedDistance(
                    normalizedT,
                    cameraT,
                    cameraRadius,
                    rearRadius,
                    growthExponent,
                    distance);
                if ((closest - sample).sqrMagnitude <= allowedRadius * allowedRadius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Binds the collider test to the current main-volume fields.
        /// </summary>
        private bool ColliderTouchesActiveVolume(Collider collider)
        {
            if (!collider || !mainVolumeReady)
            {
                return false;
            }

            return ColliderTouchesCurvedVolume(
                collider,
                mainVolumeStart,
                mainVolumeEnd,
                mainVolumeCameraT,
                mainVolumeCameraRadius,
                mainVolumeRearRadius,
                mainVolumeGrowthExponent);
        }

        /// <summary>
        /// Projects the collider's bounds centre onto the segment to choose one spine point. It
        /// then tests the collider's closest point to that spine point with the full point test. A
        /// collider whose centre projects past either end is rejected even if part of it lies
        /// inside.
        /// </summary>
        private static bool ColliderTouchesCurvedVolume(
            Collider collider,
            Vector3 start,
            Vector3 end,
            float cameraT,
            float cameraRadius,
            float rearRadius,
            float growthExponent)
        {
            if (!collider)
            {
                return false;
            }

            Vector3 delta = end - start;
            float distanceSqr = delta.sqrMagnitude;
            if (distanceSqr <= 0.0001f)
            {
                return false;
            }

            float representativeT = Vector3.Dot(collider.bounds.center - start, delta) / distanceSqr;
            if (representativeT < 0f || representativeT > 1f)
            {
                return false;
            }

            Vector3 representative = start + delta * representativeT;
            return PointInsideCurvedVolume(
                ClosestPointWithoutWarning(collider, representative),
                start,
                end,
                cameraT,
                cameraRadius,
                rearRadius,
                growthExponent);
        }

        private static Vector3 ClosestPointWithoutWarning(Collider collider, Vector3 point)
        {
            // Box, sphere and capsule colliders support exact closest-point queries directly.
            // Every other type, including concave mesh colliders, ends at the bounds fallback
            // below.
            if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider)
            {
                return collider.ClosestPoint(point);
            }

            MeshCollider mesh = collider as MeshCollider;
            if (mesh && mesh.convex)
            {
                return mesh.ClosestPoint(point);
            }

            // Unity warns on exact point queries against concave mesh colliders,
            // so fall back to conservative AABB testing.
            return collider.bounds.ClosestPoint(point);
        }

        /// <summary>
        /// Reconciles the currently hidden shapeOccluders with the next set. Renderers still in
        /// next are kept as they are. Renderers that left are re-tested with padded bounds, then
        /// held hidden until CurrentCylinderRestoreDelay has passed since they first left, and
        /// finally restored through SetShapeState. Every renderer that ends up in next is then set
        /// hidden. A null next restores every previous occluder.
        /// </summary>
        private void ReplaceShapeOccluders(HashSet<Renderer> next)
        {
            // The previous set is copied to a list so the loop works on a fixed snapshot while
            // shape states change.
            shapeOccluderScratch.Clear();
            foreach (Renderer renderer in shapeOccluders)
            {
                shapeOccluderScratch.Add(renderer);
            }

            for (int i = 0; i < shapeOccluderScratch.Count; i++)
            {
                Renderer renderer = shapeOccluderScratch[i];
                if (next != null && next.Contains(renderer))
                {
                    shapeOccluderExitMisses.Remove(renderer);
                    shapeOccluderOutsideSince.Remove(renderer);
                    continue;
                }

                // For a destroyed renderer, the default bounds are never read, because the
                // condition below short-circuits on !renderer.
                Bounds bounds = renderer ? renderer.bounds : (default);
                if (renderer)
                {
                    // Bounds.Expand grows the size by the padding, half on each face. This makes
                    // it easier for a hidden renderer to stay counted as touching than it was to
                    // be hidden in the first place.
                    bounds.Expand(OccluderExitPadding);
                }
                bool vegetation = renderer && IsVegetationRenderer(renderer);
                // Double negative: the condition holds when the renderer still qualifies (alive,
                // on the camera side, not an excluded house pillar, touching the volume), and then,
                // with a next set and a ready volume, it stays hidden.
                if (!(!renderer || (!vegetation && !IsObjectOnCameraSide(bounds)) ||
                    (IsHousePillarRenderer(renderer) && !ShouldCullHousePillars()) ||
                    (vegetation && !IsVegetationRootOnCameraSide(renderer.transform)) ||
                    !BoundsTouchActiveVolume(bounds)))
                {
                    // Clearing the timer means a renderer that dips out and back in restarts the
                    // full delay on its next exit.
                    shapeOccluderExitMisses.Remove(renderer);
                    shapeOccluderOutsideSince.Remove(renderer);
                    // With a null next or an unready volume, the renderer falls through and,
                    // because the block below needs the same conditions, it is restored
                    // immediately.
                    if (next != null && mainVolumeReady)
                    {
                        next.Add(renderer);
                        continue;
                    }
                }

                if (renderer && next != null && mainVolumeReady)
                {
                    float outsideSince;
                    if (!shapeOccluderOutsideSince.TryGetValue(renderer, out outsideSince))
                    {
                        // Unscaled time keeps the delay running while the game's time scale is
                        // slowed or paused.
                        outsideSince = Time.unscaledTime;
                        shapeOccluderOutsideSince[renderer] = outsideSince;
                    }

                    byte misses;
                    shapeOccluderExitMisses.TryGetValue(renderer, out misses);
                    // The miss count saturates at 255 so it fits in a byte.
                    misses = (byte)Mathf.Min(255, misses + 1);
                    shapeOccluderExitMisses[renderer] = misses;
                    // With a 0.5 s delay and an exit at t = 10.0, the renderer is still hidden at
                    // 10.3 and restored from 10.5 on.
                    if (Time.unscaledTime - outsideSince < CurrentCylinderRestoreDelay)
                    {
                        next.Add(renderer);
                        continue;
                    }
                }

                // Tracking entries are dropped before restoring, so any later exit starts a fresh
                // timer.
                shapeOccluderExitMisses.Remove(renderer);
                shapeOccluderOutsideSince.Remove(renderer);
                SetShapeState(renderer, false);
            }

            if (next == null)
            {
                return;
            }

            // This includes renderers carried over above, so SetShapeState(true) is called for
            // every member on each pass.
            foreach (Renderer renderer in next)
            {
                SetShapeState(renderer, true);
            }
        }

        /// <summary>
        /// Matches the collider's cached hierarchy name against the young-tree name tokens.
        /// </summary>
        private bool IsYoungTreeCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            return ContainsAny(GetCachedHierarchyName(collider.transform), youngTreeTokens);
        }

        /// <summary>
        /// Builds a box shaped like a young-tree probe from the collider's bounds. Each horizontal
        /// size is scaled by the multiplier and clamped to 0.48–8. The height is at least
        /// YoungTreeProbeHeight, or the wider horizontal size plus 0.01. The box's bottom sits on
        /// the collider's bottom. With size.x 2 and a multiplier of 1.5 the width is 3, while a
        /// size.x of 0.2 is raised to 0.48.
        /// </summary>
        private bool YoungTreeProbeTouchesActiveVolume(Collider collider)
        {
            if (!collider || !mainVolumeReady)
            {
                return false;
            }

            Bounds source = collider.bounds;
            Bounds probe = source;
            Vector3 size = probe.size;
            size.y = Mathf.Max(YoungTreeProbeHeight, Mathf.Max(source.size.x, source.size.z) + 0.01f);
            size.x = Mathf.Min(8f, Mathf.Max(0.48f, source.size.x * YoungTreeProbeRadiusMultiplier));
            size.z = Mathf.Min(8f, Mathf.Max(0.48f, source.size.z * YoungTreeProbeRadiusMultiplier));
            Vector3 center = probe.center;
            center.y = source.min.y + size.y * 0.5f;
            probe.center = center;
            probe.size = size;
            return BoundsTouchActiveVolume(probe);
        }

        /// <summary>
        /// Returns the player's pivot raised to the vertical centre of its body; x and z stay at
        /// the pivot. Component lookups are cached and repeated only when a different player is
        /// passed or centerLookupReady is false. The body centre comes from a CharacterController,
        /// then a CapsuleCollider, then the union of non-trigger child colliders, and otherwise one
        /// unit above the pivot.
        /// </summary>
        private Vector3 GetPlayerCenter(Transform player)
        {
            if (!player)
            {
                return Vector3.zero;
            }

            if (centerPlayer != player || !centerLookupReady)
            {
                centerPlayer = player;
                centerLookupReady = true;
                centerController = player.GetComponent<CharacterController>();
                centerCapsule = player.GetComponent<CapsuleCollider>();
            }

            CharacterController controller = centerController;
            if (controller)
            {
                float scaleY = Mathf.Abs(player.lossyScale.y);
                // Only the centre's y is used, scaled by the absolute world scale. A pivot at y 10
                // with center.y 0.9 and a scale of 2 gives 11.8.
                return player.position + Vector3.up * (controller.center.y * scaleY);
            }

            CapsuleCollider capsule = centerCapsule;
            if (capsule)
            {
                float scaleY = Mathf.Abs(player.lossyScale.y);
                return player.position + Vector3.up * (capsule.center.y * scaleY);
            }

            centerColliderScratch.Clear();
            // The true argument includes colliders on inactive children, and the player's own
            // colliders are included too.
            player.GetComponentsInChildren(true, centerColliderScratch);
            List<Collider> colliders = centerColliderScratch;
            Bounds bounds = new Bounds(player.position + Vector3.up, Vector3.zero);
            bool found = false;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (!collider || collider.isTrigger)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            // Only the union's vertical centre is kept, as an offset from the pivot.
            return found ? player.position + Vector3.up * (bounds.center.y - player.position.y) : player.position + Vector3.up;
        }

        /// <summary>
        /// Runs at most once every VerboseStatusInterval while debug logging is on. It samples
        /// process memory, thread count and CPU, logs two debug lines, and resets the per-interval
        /// peaks and frame counters.
        /// </summary>
        private void EmitVerboseStatus(Camera camera)
        {
            if (!Plugin.DebugLogging.Value || !camera || Time.unscaledTime < nextVerboseStatusAt)
            {
                return;
            }

            // The next time is scheduled before sampling, so a failing sample does not cause a
            // retry on every frame.
            nextVerboseStatusAt = Time.unscaledTime + VerboseStatusInterval;
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    lastWorkingSetBytes = process.WorkingSet64;
                    lastProcessThreadCount = process.Threads.Count;
                    long nowTimestamp = Stopwatch.GetTimestamp();
                    TimeSpan processorTime = process.TotalProcessorTime;
                    // The first sample only records a baseline, and lastCpuPercent keeps its
                    // earlier value until a second sample arrives.
                    if (cpuSampleTimestamp != 0)
                    {
                        double elapsedSeconds = (nowTimestamp - cpuSampleTimestamp) / (double)Stopwatch.Frequency;
                        double processorSeconds = (processorTime - cpuSampleProcessTime).TotalSeconds;
                        if (elapsedSeconds > 0.001)
                        {
                            // CPU time is divided by wall time × core count. For example, 0.5 s of
                            // CPU over 1 s on 4 cores gives 12.5 %, and the result is clamped to
                            // 0–1000.
                            lastCpuPercent = (float)(processorSeconds / (elapsedSeconds * Math.Max(1, Environment.ProcessorCount)) * 100.0);
                            lastCpuPercent = Mathf.Clamp(lastCpuPercent, 0f, 1000f);
                        }
                    }

                    cpuSampleTimestamp = nowTimestamp;
                    cpuSampleProcessTime = processorTime;
                }
            }
            catch
            {
                // Process queries can throw, so the zeroed values below switch the memory figure
                // to Unity's own counter.
                lastWorkingSetBytes = 0L;
                lastProcessThreadCount = 0;
            }
            if (lastWorkingSetBytes <= 0L)
            {
                // When this fallback is used, workingSetMB reports Unity's reserved memory rather
                // than the process working set.
                lastWorkingSetBytes = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong();
            }
            // These are cumulative collection counts since the process started, not counts for the
            // interval.
            lastGc0Collections = GC.CollectionCount(0);
            lastGc1Collections = GC.CollectionCount(1);
            lastGc2Collections = GC.CollectionCount(2);

            // The mode string reports vanilla unless the advanced camera is enabled and its
            // ceiling is active, and then distinguishes adaptive height from fixed height.
            bool advancedCameraControllingObstructions = Plugin.CameraImprovementsEnabled &&
                Plugin.EnableAdvancedCamera != null &&
                Plugin.EnableAdvancedCamera.Value &&
                advancedCeilingActive;
            bool adaptiveHeight = advancedCameraControllingObstructions &&
                Plugin.EnableAdvancedCameraHeightClearance != null &&
                Plugin.EnableAdvancedCameraHeightClearance.Value;
            string cameraMode = !advancedCameraControllingObstructions ? "vanilla" :
                (adaptiveHeight ? "advanced+height" : "advanced-fixed-height");
            Plugin.Debug(
                "V1 query: hidden=" + shapeOccluders.Count +
                ", colliders=" + shapeColliders.Count +
                ", rendererCandidates=" + spatialQueryCandidates.Count +
                ", youngTreeProbes=" + youngTreeProbeColliders.Count +
                ", interval=" + CurrentShapeQueryInterval.ToString("0.00") +
                "s, restoreDelay=" + CurrentCylinderRestoreDelay.ToString("0.00") +
                "s, volumeMs=" + lastVolumeUpdateMs.ToString("0.0") +
                ", peakVolumeMs=" + peakVolumeUpdateMs.ToString("0.0") +
                ", volumeTicks=" + lastVolumeUpdateTicks +
                ", peakVolumeTicks=" + peakVolumeUpdateTicks +
                ", queryMs=" + lastShapeQueryMs.ToString("0.0") +
                ", peakQueryMs=" + peakShapeQueryMs.ToString("0.0") +
                ", queryTicks=" + lastShapeQueryTicks +
                ", peakQueryTicks=" + peakShapeQueryTicks +
                ", cpu=" + lastCpuPercent.ToString("0.0") +
                "%, threads=" + lastProcessThreadCount +
                ", frame=" + Time.frameCount +
                ", frameMs=" + (Time.unscaledDeltaTime * 1000f).ToString("0.0") +
                ", peakFrameMs=" + peakFrameMs.ToString("0.0") +
                ", frames16ms=" + framesOver16Ms +
                ", frames33ms=" + framesOver33Ms +
                ", frames100ms=" + framesOver100Ms +
                ", targetFps=" + Application.targetFrameRate +
                ", managedMB=" + ToMegabytes(lastManagedMemoryBytes).ToString("0.0") +
                ", peakManagedMB=" + ToMegabytes(peakManagedMemoryBytes).ToString("0.0") +
                ", unityAllocatedMB=" + ToMegabytes(lastUnityAllocatedBytes).ToString("0.0") +
                ", peakUnityAllocatedMB=" + ToMegabytes(peakUnityAllocatedBytes).ToString("0.0") +
                ", workingSetMB=" + ToMegabytes(lastWorkingSetBytes).ToString("0.0") +
                ", gc0=" + lastGc0Collections +
                ", gc1=" + lastGc1Collections +
                ", gc2=" + lastGc2Collections +
                ", cameraMode=" + cameraMode +
                ", hideTransitions=" + verboseHideTransitions +
                ", restoreTransitions=" + verboseRestoreTransitions);
            Plugin.Debug("Camera Cull geometry: builds=" + volumeGeometryBuilds +
                ", exactReuses=" + volumeGeometryReuses + ".");
            // Query and frame peaks reset to zero, while volume and memory peaks restart from the
            // latest sample, so each logged peak covers only the interval since the last log.
            volumeGeometryBuilds = volumeGeometryReuses = 0;
            peakShapeQueryMs = 0f;
            peakVolumeUpdateMs = lastVolumeUpdateMs;
            peakShapeQueryTicks = 0;
            peakVolumeUpdateTicks = lastVolumeUpdateTicks;
            peakFrameMs = 0f;
            framesOver16Ms = 0;
            framesOver33Ms = 0;
            framesOver100Ms = 0;
            peakManagedMemoryBytes = lastManagedMemoryBytes;
            peakUnityAllocatedBytes = lastUnityAllocatedBytes;
        }

        /// <summary>
        /// Clamps negative timings to zero, records the latest query time and raises the peaks.
        /// GC.GetTotalMemory(false) reads managed memory without forcing a collection.
        /// </summary>
        private void RecordShapeQueryMetrics(float elapsedMilliseconds, long elapsedTicks)
        {
            lastShapeQueryMs = Mathf.Max(0f, elapsedMilliseconds);
            lastShapeQueryTicks = Math.Max(0L, elapsedTicks);
            peakShapeQueryMs = Mathf.Max(peakShapeQueryMs, lastShapeQueryMs);
            peakShapeQueryTicks = Math.Max(peakShapeQueryTicks, lastShapeQueryTicks);
            lastManagedMemoryBytes = GC.GetTotalMemory(false);
            peakManagedMemoryBytes = Math.Max(peakManagedMemoryBytes, lastManagedMemoryBytes);
            lastUnityAllocatedBytes = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
            peakUnityAllocatedBytes = Math.Max(peakUnityAllocatedBytes, lastUnityAllocatedBytes);
        }

        /// <summary>
        /// The buckets overlap: a 120 ms frame increments all three counters. Nothing is counted
        /// while debug logging is off.
        /// </summary>
        private void RecordFramePerformance()
        {
            if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
            {
                return;
            }

            float frameMs = Mathf.Max(0f, Time.unscaledDeltaTime * 1000f);
            peakFrameMs = Mathf.Max(peakFrameMs, frameMs);
            if (frameMs >= 16.7f)
            {
                framesOver16Ms++;
            }
            if (frameMs >= 33.3f)
            {
                framesOver33Ms++;
            }
            if (frameMs >= 100f)
            {
                framesOver100Ms++;
            }
        }

        private static double ToMegabytes(long bytes)
        {
            // Uses binary megabytes; 3,145,728 bytes gives 3.0, and zero or negative input gives
            // 0.
            return bytes <= 0L ? 0d : bytes / 1024d / 1024d;
        }
    }
}
