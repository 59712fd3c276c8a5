/*
 * Handles collisions between the game camera and scene geometry, alongside the game's own camera
 * collision. StoreNativeCameraCollision records the origin, requested endpoint and a blocked flag,
 * stamped with the frame, each time it is reached through ObserveNativeCameraCollision or
 * ResolveNativeCameraCollision. ConstrainCameraWithVanillaCollision reads that record only in the
 * same frame and for the same camera, and uses it to slow how fast the camera moves back out after
 * being blocked. Advanced mode gets floor and ceiling probes with a short-lived cache, a
 * horizontal orbit clamp and a test for whether the camera is leaving a collider. There is also a
 * per-frame buffer of debug probes and a per-frame cached check of the local player's resting
 * state.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Returns true when a camera sphere at origin moving along direction is leaving the
        /// collider rather than pressing into it. A surface on the ray path, or for non-convex
        /// shapes a sweep hit on this same collider, counts as contact. Otherwise a push-out vector
        /// is found and compared with the motion. Example: a push-out of (0,0,1) with direction
        /// (0,0,-1) gives a dot of -1, so false; direction (0,0,1) gives true.
        /// </summary>
        private bool IsInitialCameraContactDeparting(Collider collider, Vector3 origin,
            Vector3 direction, float length, float radius)
        {
            // Unity's bool conversion also treats a destroyed collider as missing, so it is never
            // reported as departing.
            if (!collider)
            {
                return false;
            }

            // The surface lies along the probe path, so this is a contact, not a departure.
            if (RaycastCameraSurface(collider, new Ray(origin, direction), length, out _))
            {
                return false;
            }

            MeshCollider mesh = collider as MeshCollider;
            // && binds tighter than ||, so this means a non-convex mesh, or any terrain. Unity's
            // ClosestPoint supports only convex mesh colliders, so these shapes skip the
            // closest-point fallback below.
            bool nonconvexSurface = mesh != null && !mesh.convex || IsTerrainCollider(collider);
            if (nonconvexSurface)
            {
                // Compare only against surfaces of this exact collider.
                int count = QueryCameraSurfaces(origin, direction, length, radius,
                    cameraSurfaceContactHits, Plugin.CameraCollisionMask, out RaycastHit[] contacts);
                for (int index = 0; index < count; index++)
                {
                    // Only hits on this exact collider at more than 1 mm count, so a hit at zero
                    // distance is not taken as a surface ahead.
                    if (contacts[index].collider == collider &&
                        contacts[index].distance > 0.001f)
                    {
                        return false;
                    }
                }
            }

            Vector3 correction = Vector3.zero;
            // Penetration depth is tried first. The closest-point push-out is used only for shapes
            // where ClosestPoint is valid.
            if (!TryGetCameraSpherePenetration(collider, origin, radius,
                    out correction, out _) && !nonconvexSurface)
            {
                correction = origin - ClosestPointWithoutWarning(collider, origin);
            }

            // A push-out under 1 mm (squared length below 1e-6) has no usable direction. The
            // normal of a surface toward the character side is tried next, then the collider's
            // interior depth, and if both fail the camera is treated as not departing.
            if (correction.sqrMagnitude < 0.000001f)
            {
                Vector3 sideAnchor = GetCameraCharacterSideAnchor(origin);
                if (TryGetCharacterSideSurface(collider, origin, sideAnchor,
                        out RaycastHit sideHit))
                {
                    correction = sideHit.normal;
                }
                else if (!TryGetColliderInteriorDepth(collider, origin,
                             out _, out correction))
                {
                    return false;
                }
            }

            // The -0.001 tolerance lets motion exactly along the surface count as departing.
            return correction.sqrMagnitude > 0.000001f &&
                   Vector3.Dot(direction, correction.normalized) >= -0.001f;
        }

        /// <summary>
        /// Takes the higher of the two floors and the lower of the two ceilings, so the height must
        /// fit the columns above both the requested point and the eye. Example: floors 1.0 and 1.5
        /// with ceilings 4 and 3 give a gap from 1.5 to 3, passed to the clamp with 0.2.
        /// </summary>
        private float ConstrainAdvancedHeightByFreeSpace(Vector3 requested, Vector3 eye, float requestedHeight)
        {
            float floorHeight = Mathf.Max(FindAdvancedHeightBoundary(requested, eye.y, true),
                FindAdvancedHeightBoundary(eye, eye.y, true));
            float ceilingHeight = Mathf.Min(FindAdvancedHeightBoundary(requested, eye.y, false),
                FindAdvancedHeightBoundary(eye, eye.y, false));
            return AdvancedCameraHeightSpace.Clamp(requestedHeight, eye.y, floorHeight, ceilingHeight, 0.2f);
        }

        /// <summary>
        /// Returns the highest accepted floor at or below referenceHeight plus 1 cm, or the lowest
        /// accepted ceiling at or above it minus 1 cm, near position's x and z. It returns negative
        /// or positive infinity when no surface qualifies, and that result is cached as well.
        /// </summary>
        private float FindAdvancedHeightBoundary(Vector3 position, float referenceHeight, bool floor)
        {
            float now = Time.unscaledTime;
            int collisionMask = Plugin.CameraCollisionMask;
            const float horizontalTolerance = AdvancedHeightBoundaryCachePositionTolerance;
            float horizontalToleranceSquared = horizontalTolerance * horizontalTolerance;

            for (int i = 0; i < advancedHeightBoundaryCache.Length; i++)
            {
                AdvancedHeightBoundaryCacheEntry entry = advancedHeightBoundaryCache[i];
                // A cached entry is reused only if it has not expired, is the same kind of
                // boundary, used the same mask, and has a reference height within tolerance. Its
                // x/z must also lie within the horizontal tolerance; y is not compared.
                if (!entry.Valid || entry.ExpiresAt < now || entry.Floor != floor ||
                    entry.CollisionMask != collisionMask ||
                    Mathf.Abs(entry.ReferenceHeight - referenceHeight) > AdvancedHeightBoundaryCacheHeightTolerance)
                {
                    continue;
                }
                float deltaX = entry.X - position.x;
                float deltaZ = entry.Z - position.z;
                if (deltaX * deltaX + deltaZ * deltaZ <= horizontalToleranceSquared)
                {
                    return entry.Height;
                }
            }

            Vector3 direction = floor ? Vector3.down : Vector3.up;
            // Each ray starts distance behind position and runs 2 × distance, covering position.y
            // ± distance. Example: referenceHeight 10 and position.y 4 give distance 14, so floor
            // rays run from y 18 down to y -10.
            float distance = Mathf.Max(8f, Mathf.Abs(referenceHeight - position.y) + 8f);
            float bestHeight = floor ? float.NegativeInfinity : float.PositiveInfinity;

            // A small probe lattice covers the camera's horizontal footprint;
            // results are cached briefly.
            for (int offsetIndex = 0; offsetIndex < advancedBoundaryProbeOffsets.Length; offsetIndex++)
            {
                // The lattice offsets are scaled to 0.2 units around position.
                Vector2 offset = advancedBoundaryProbeOffsets[offsetIndex] * 0.2f;
                int count = Physics.RaycastNonAlloc(position + new Vector3(offset.x, 0f, offset.y) -
                    direction * distance, direction, advancedCameraHits, distance * 2f,
                    collisionMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = advancedCameraHits[i];
                    if (!hit.collider || ShouldIgnoreAdvancedHeightCollider(hit.collider) ||
                        IsWaterSurfaceCollider(hit.collider))
                    {
                        continue;
                    }

                    bool isStructure = IsStructureCollider(hit.collider);
                    bool roofSurface = isStructure && ContainsAny(
                        GetCachedHierarchyName(hit.collider.transform), advancedRoofSurfaceTokens);
                    bool planarSurface = IsAdvancedPlanarStructuralSurface(hit.collider, floor);
                    // A floor must be a surface facing upward with normal.y at least 0.7, must not
                    // be a roof-named structure and must not be a non-planar structure. A ceiling
                    // must be a roof-named structure, a planar structural surface, or face down
                    // with normal.y at or below -0.3.
                    if (floor &&
                        (roofSurface || (isStructure && !planarSurface) || hit.normal.y < 0.7f) ||
                        !floor && !roofSurface && !planarSurface && hit.normal.y > -0.3f)
                    {
                        continue;
                    }

                    float hitHeight = hit.point.y;
                    if (floor && hitHeight <= referenceHeight + 0.01f)
                    {
                        bestHeight = Mathf.Max(bestHeight, hitHeight);
                    }
                    if (!floor && hitHeight >= referenceHeight - 0.01f)
                    {
                        bestHeight = Mathf.Min(bestHeight, hitHeight);
                    }
                }
            }

            // Slots are overwritten in round-robin order, so the oldest write is replaced once the
            // cache is full.
            int slot = advancedHeightBoundaryCacheCursor++ % advancedHeightBoundaryCache.Length;
            advancedHeightBoundaryCache[slot] = new AdvancedHeightBoundaryCacheEntry
            {
                X = position.x,
                Z = position.z,
                ReferenceHeight = referenceHeight,
                Height = bestHeight,
                ExpiresAt = now + AdvancedHeightBoundaryCacheLifetime,
                CollisionMask = collisionMask,
                Floor = floor,
                Valid = true
            };
            return bestHeight;
        }

        /// <summary>
        /// Limits only the horizontal distance from the orbit anchor. Example: anchor (0,0,0),
        /// limit 2 and position (3,5,4) give distance 5, so x and z are scaled by 0.4 to
        /// (1.2,5,1.6).
        /// </summary>
        private Vector3 ClampAdvancedCameraContactPosition(Vector3 position)
        {
            Vector3 relative = position - advancedCameraContactOrbitAnchor;
            Vector3 horizontal = new Vector3(relative.x, 0f, relative.z);
            float distance = horizontal.magnitude;
            // The 0.0001 floor prevents dividing by a near-zero distance.
            if (distance <= advancedCameraContactOrbitLimit || distance <= 0.0001f)
            {
                return position;
            }

            // Only the horizontal distance from the anchor is limited; height is kept.
            horizontal *= advancedCameraContactOrbitLimit / distance;
            return new Vector3(advancedCameraContactOrbitAnchor.x + horizontal.x,
                position.y, advancedCameraContactOrbitAnchor.z + horizontal.z);
        }

        /// <summary>
        /// Setting the collision and origin frame stamps to -1 keeps last frame's records from
        /// matching the current frame.
        /// </summary>
        private void BeginNativeCameraCollisionFrame()
        {
            nativeCameraProbeCount = 0;
            nativeCameraProbeFrame = Time.frameCount;
            nativeCollisionFrame = -1;
            nativeResponseOriginFrame = -1;
        }

        /// <summary>
        /// The frame stamp ties these eye positions to the current frame for this camera.
        /// </summary>
        internal void CaptureNativeCameraResponseOrigins(object camera,
            Vector3 eye, Vector3 offsetEye)
        {
            nativeResponseOriginCamera = camera;
            nativeResponseOriginFrame = Time.frameCount;
            nativeResponseEye = eye;
            nativeResponseOffsetEye = offsetEye;
        }

        /// <summary>
        /// The game's collision is handed to advanced mode only when the camera improvements and
        /// advanced camera are enabled, the advanced ceiling is active, and the camera is not at
        /// first-person distance.
        /// </summary>
        internal bool ShouldDeferNativeCollisionToAdvanced(object camera)
        {
            return Plugin.CameraImprovementsEnabled &&
                Plugin.EnableAdvancedCamera != null &&
                Plugin.EnableAdvancedCamera.Value &&
                advancedCeilingActive &&
                !IsAtFirstPersonCameraDistance(camera);
        }

        internal void ObserveNativeCameraCollision(object camera,
            GameCameraPatch.CameraCollisionProbe probe, Vector3 result)
        {
            // Advanced mode handles this collision itself.
            if (ShouldDeferNativeCollisionToAdvanced(camera))
            {
                return;
            }

            StoreNativeCameraCollision(camera, probe.OffsetEyePosition,
                probe.OriginalEndpoint, result);
        }

        /// <summary>
        /// Switching between radial and normal height clearance clears recovery, so a distance from
        /// one mode is not carried into the other.
        /// </summary>
        private void StoreNativeCameraCollision(object camera,
            Vector3 origin, Vector3 requested, Vector3 result)
        {
            bool advancedRadialClearance = UsesAdvancedHeightCollision(advancedCeilingActive);
            if (advancedRadialClearance != nativeWasAdvancedHeightRadial)
            {
                nativeRecoveryReady = false;
                nativeRecoveryDistance = 0f;
                nativeRecoveryClearSince = -1f;
                nativeWasAdvancedHeightRadial = advancedRadialClearance;
            }

            nativeCollisionCamera = camera;
            nativeCollisionFrame = Time.frameCount;
            nativeCollisionOrigin = origin;
            nativeCollisionRequested = requested;
            // The camera counts as blocked when the result is more than 2 mm closer to the origin
            // than the requested endpoint.
            nativeCollisionBlocked = Vector3.Distance(origin, result) <
                Vector3.Distance(origin, requested) - 0.002f;
        }

        /// <summary>
        /// Asks the game to place the camera from these inputs. If that fails or throws, it returns
        /// requested unchanged, or, when contactDistance is given, the point that far along
        /// eye→requested. Example: eye at the origin, requested (0,0,-4) and contact 1.5 give
        /// (0,0,-1.5).
        /// </summary>
        private Vector3 InvokeVanillaCameraPosition(object camera, Vector3 eye, Vector3 offsetEye,
            Vector3 requested, float? contactDistance = null)
        {
            try
            {
                // Re-run the native placement for this exact origin and path.
                Vector3 position = requested;
                if (GameCameraPatch.InvokeNativePlacement(camera, eye, offsetEye,
                        ref position, contactDistance))
                {
                    return position;
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }

            if (!contactDistance.HasValue)
            {
                return requested;
            }
            return eye + (requested - eye).normalized * contactDistance.Value;
        }

        /// <summary>
        /// The record uses offsetEye as the origin, so the blocked flag is measured from the offset
        /// eye.
        /// </summary>
        private Vector3 ResolveNativeCameraCollision(object camera,
            Vector3 eye, Vector3 offsetEye, Vector3 requested)
        {
            Vector3 result = InvokeVanillaCameraPosition(camera, eye, offsetEye, requested);
            StoreNativeCameraCollision(camera, offsetEye, requested, result);
            return result;
        }

        /// <summary>
        /// Needs a collision record stored earlier in this same frame for this camera. If any check
        /// fails, recovery is cleared and position is left unchanged.
        /// </summary>
        internal void ConstrainCameraWithVanillaCollision(object camera, ref Vector3 position)
        {
            if (!Plugin.ModEnabled || Plugin.CameraCylinderCollisionEnabled || camera == null ||
                IsAtFirstPersonCameraDistance(camera) ||
                nativeCollisionFrame != Time.frameCount || camera != nativeCollisionCamera)
            {
                nativeRecoveryReady = false;
                nativeRecoveryClearSince = -1f;
                return;
            }

            Vector3 offset = position - nativeCollisionOrigin;
            float currentDistance = offset.magnitude;
            float requestedDistance = Vector3.Distance(nativeCollisionOrigin, nativeCollisionRequested);

            // Any blocked frame arms recovery and restarts the clear timer.
            if (nativeCollisionBlocked)
            {
                nativeRecoveryReady = true;
                nativeRecoveryClearSince = -1f;
            }
            else if (nativeRecoveryReady && currentDistance > nativeRecoveryDistance)
            {
                if (nativeRecoveryClearSince < 0f)
                {
                    nativeRecoveryClearSince = Time.unscaledTime;
                }

                // For the first 0.2 s after the path clears, the distance is held at last frame's
                // value. After that it grows by one recovery step per call. Example: previous 1.0
                // and current 3.0 give 1.0 during the hold, then min(3.0, 1.0 + step).
                currentDistance = Time.unscaledTime - nativeRecoveryClearSince < 0.2f
                    ? Mathf.Min(currentDistance, nativeRecoveryDistance)
                    : Mathf.Min(currentDistance, nativeRecoveryDistance + GetCameraCollisionRecoveryStep());
                if (offset.sqrMagnitude > 0.000001f)
                {
                    position = nativeCollisionOrigin + offset.normalized * currentDistance;
                }
                // Recovery ends once the distance is within 1 cm of the requested distance.
                if (currentDistance >= requestedDistance - 0.01f)
                {
                    nativeRecoveryReady = false;
                }
            }

            // This is saved on every call, so the next frame limits growth from the distance
            // actually used.
            nativeRecoveryDistance = currentDistance;

            Camera cameraForPlane = GetCameraFromGameCamera(camera) ?? GetGameplayCamera();
            Collider reductionCollider = null;
            bool reductionOriginBlocked = nativeCollisionBlocked;
            // Vector3.back stands in for the direction when the offset has near-zero length.
            UpdateCollisionDistanceReduction(camera, nativeCollisionOrigin,
                nativeCollisionOrigin, offset.sqrMagnitude > 0.000001f
                    ? offset.normalized : Vector3.back,
                requestedDistance, currentDistance, 0f, cameraForPlane,
                ref reductionOriginBlocked, ref reductionCollider);
        }

        /// <summary>
        /// Collider marking follows its own setting. Volume recording needs the volume setting, a
        /// positive distance and a non-zero direction.
        /// </summary>
        internal void MarkNativeCameraCollisionProbe(Vector3 origin, Vector3 direction, float radius,
            float distance, bool found, RaycastHit hit)
        {
            if (found && Plugin.ShowCameraCollisionColliders != null && Plugin.ShowCameraCollisionColliders.Value)
            {
                MarkCameraColliderForDebug(hit.collider, hit.point);
            }

            if (Plugin.ShowCameraCollisionVolume == null || !Plugin.ShowCameraCollisionVolume.Value ||
                distance <= 0f || direction.sqrMagnitude < 0.000001f)
            {
                return;
            }
            if (nativeCameraProbeFrame != Time.frameCount)
            {
                BeginNativeCameraCollisionFrame();
            }
            // The probe buffer has a fixed size; probes beyond it are dropped for that frame.
            if (nativeCameraProbeCount >= nativeCameraProbes.Length)
            {
                return;
            }

            // A probe that missed stores its contact at the start point and is drawn without a
            // cross.
            nativeCameraProbes[nativeCameraProbeCount++] = new NativeCameraProbe
            {
                Start = origin,
                End = origin + direction.normalized * distance,
                Contact = found ? hit.point : origin,
                Radius = radius,
                Hit = found
            };
        }

        /// <summary>
        /// Draws only probes recorded in the current frame, as magenta capsules or lines, with a
        /// white cross at each contact.
        /// </summary>
        private void DrawNativeCameraCollisionProbes()
        {
            if (nativeCameraProbeFrame != Time.frameCount)
            {
                return;
            }

            for (int i = 0; i < nativeCameraProbeCount; i++)
            {
                NativeCameraProbe probe = nativeCameraProbes[i];
                GL.Color(new Color(1f, 0.02f, 0.68f, 1f));
                if (probe.Radius > 0f)
                {
                    DrawDebugCylinder(probe.Start, probe.End, probe.Radius);
                    DrawDebugWireSphere(probe.Start, probe.Radius, probe.End - probe.Start);
                    DrawDebugWireSphere(probe.End, probe.Radius, probe.End - probe.Start);
                }
                else
                {
                    DrawDebugLine(probe.Start, probe.End);
                }
                if (probe.Hit)
                {
                    GL.Color(Color.white);
                    DrawDebugCross(probe.Contact, 0.12f);
                }
            }
        }

        /// <summary>
        /// Clears all native collision, recovery, origin and probe state, so nothing matches until
        /// new records are stored.
        /// </summary>
        private void ResetNativeCameraCollision()
        {
            nativeCollisionCamera = null;
            nativeCollisionFrame = nativeCameraProbeFrame = -1;
            nativeCameraProbeCount = 0;
            nativeRecoveryReady = false;
            nativeRecoveryDistance = 0f;
            nativeRecoveryClearSince = -1f;
            nativeWasAdvancedHeightRadial = false;
            nativeResponseOriginCamera = null;
            nativeResponseOriginFrame = -1;
        }

        private bool IsLocalPlayerResting()
        {
            // The result is computed once per frame and reused for later calls in the same frame.
            if (restStateFrame == Time.frameCount)
            {
                return cachedRestState;
            }

            restStateFrame = Time.frameCount;
            // The default is false before any work, so a missing player or a thrown exception
            // leaves the player not resting.
            cachedRestState = false;

            EnsureReflection();
            Component player = GetRuntimeLocalPlayer();
            if (!player)
            {
                return false;
            }

            Type type = player.GetType();
            // Reflected members are looked up again only when the player's runtime type changes.
            if (restPlayerType != type)
            {
                restPlayerType = type;
                restSleepingMember = FindInstanceMember(type, new[] { "m_sleeping" });
                restInBedMethod = FindZeroArgumentMethod(type, new[] { "InBed" });
                restAttachedMember = FindInstanceMember(type, new[] { "m_attached" });
                restAttachAnimationMember = FindInstanceMember(type, new[] { "m_attachAnimation" });
            }

            try
            {
                // Read the game's own resting state by reflection.
                bool sleeping = CameraRuntimeAccess.TryValue<bool>(restSleepingMember, player,
                    out bool value) && value;
                bool sitting = CameraRuntimeAccess.TryValue<bool>(playerIsSittingMethod, player, out value) && value;
                if (!sitting)
                {
                    // The sitting field is read only when the sitting method is missing or returns
                    // false.
                    sitting = CameraRuntimeAccess.TryValue<bool>(playerSittingMember, player, out value) && value;
                }
                bool attached = CameraRuntimeAccess.TryValue<bool>(restAttachedMember, player, out value) && value;
                // The bed check and the attach animation are read only while the player is
                // attached.
                bool inBed = attached && CameraRuntimeAccess.TryValue<bool>(restInBedMethod, player, out value) && value;
                string animation = attached ? CameraRuntimeAccess.Read(restAttachAnimationMember, player) as string : null;
                cachedRestState = AdvancedCameraRestPolicy.IsResting(
                    sitting,
                    sleeping,
                    inBed,
                    attached,
                    animation);
            }
            catch
            {
                // Any failure while reading by reflection is treated as not resting.
                cachedRestState = false;
            }
            return cachedRestState;
        }
    }

}
