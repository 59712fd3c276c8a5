/*
 * Builds and uses a capped-cylinder collision probe mesh, tests the camera against nearby
 * geometry, and runs the "advanced camera" orbit that only engages while the local player stands
 * under a player-built piece. ApplyAdvancedCamera is the per-frame entry: it refreshes the
 * throttled shelter/ceiling state, derives the eye point and orbit distance, and writes a
 * requested camera position. It either resolves that position with the native collision path or
 * leaves it for the cylinder path, which EnforceAdvancedCameraEdgeClearance later corrects. The
 * shelter check combines the game's own shelter getter with upward and downward raycasts for
 * player-placed pieces. A tap-driven temporary-disable state is fed by
 * UpdateAdvancedCameraTemporaryDisableInput.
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
        /// Returns true only when the probe object, its collider and its mesh are all still alive;
        /// Unity's implicit bool is false for destroyed objects, so losing any one of the three
        /// rebuilds the whole set.
        /// </summary>
        private bool EnsureCameraCylinderProbe()
        {
            if (cameraCylinderProbeObject && cameraCylinderProbeCollider && cameraCylinderProbeMesh)
            {
                return true;
            }

            // The mesh is built first so that a failed build returns false before any GameObject
            // is created.
            cameraCylinderProbeMesh = CreateUnitCameraCylinderMesh();
            if (!cameraCylinderProbeMesh)
            {
                return false;
            }

            cameraCylinderProbeObject = new GameObject("ImmersiveCameraEnhancedCollisionCylinderProbe")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Layer 2 is Unity's built-in Ignore Raycast layer, which keeps the probe out of the
            // ordinary raycasts made against the scene.
            cameraCylinderProbeObject.layer = 2;
            cameraCylinderProbeCollider = cameraCylinderProbeObject.AddComponent<MeshCollider>();
            // The collider is created disabled and as a trigger so it takes no part in the physics
            // simulation. Unity only allows convex mesh colliders to be triggers, so convex must
            // be set as well.
            cameraCylinderProbeCollider.enabled = false;
            cameraCylinderProbeCollider.convex = true;
            cameraCylinderProbeCollider.isTrigger = true;
            cameraCylinderProbeCollider.sharedMesh = cameraCylinderProbeMesh;
            return cameraCylinderProbeMesh && cameraCylinderProbeCollider;
        }

        /// <summary>
        /// Builds a unit-height capped tube along local Y from -0.5 to 0.5, with the cross-section
        /// from CreateCameraCylinderProfile scaled per ring by GetCameraCylinderWidthAt. Returns
        /// null when the profile is degenerate or the triangle count would exceed 255.
        /// </summary>
        private static Mesh CreateUnitCameraCylinderMesh()
        {
            List<Vector2> baseProfile = CreateCameraCylinderProfile();
            // Fewer than three profile points cannot enclose an area, so no closed tube can be
            // built.
            if (baseProfile.Count < 3)
            {
                return null;
            }

            const int ringCount = 7;
            int sideCount = baseProfile.Count;
            int ringVertexCount = ringCount * sideCount;
            Vector3[] vertices = new Vector3[ringVertexCount + 2];
            // Each of the 6 segments between 7 rings takes 2 triangles per side, and each of the 2
            // caps takes 1 triangle per side. With the 12-point profile that is 6*12*6 + 12*6 =
            // 504 indices, or 168 triangles.
            int triangleIndexCount = (ringCount - 1) * sideCount * 6 + sideCount * 6;
            int[] triangles = new int[triangleIndexCount];
            // Caps the mesh at 255 triangles, the polygon limit Unity applies to convex mesh
            // colliders; the default 168 triangles pass.
            if (triangles.Length / 3 > byte.MaxValue)
            {
                return null;
            }

            for (int ring = 0; ring < ringCount; ring++)
            {
                // Ring 0 maps to 0 and ring 6 maps to 1, so z runs from -0.5 to 0.5. The profile's
                // 2D x/y becomes the mesh's x/z, which puts the tube axis on local Y.
                float normalizedDistance = ring / (ringCount - 1f);
                float width = GetCameraCylinderWidthAt(normalizedDistance);
                float z = normalizedDistance - 0.5f;
                int ringOffset = ring * sideCount;

                for (int side = 0; side < sideCount; side++)
                {
                    Vector2 radial = baseProfile[side] * width;
                    vertices[ringOffset + side] = new Vector3(radial.x, z, radial.y);
                }
            }

            // Two extra vertices after all ring vertices serve as the cap centres: index 84 at the
            // ring-0 end and index 85 at the last-ring end, for a 12-sided profile.
            int frontCenter = ringVertexCount;
            int backCenter = frontCenter + 1;
            vertices[frontCenter] = new Vector3(0f, -0.5f, 0f);
            vertices[backCenter] = new Vector3(0f, 0.5f, 0f);

            int index = 0;
            for (int segment = 0; segment < ringCount - 1; segment++)
            {
                int near = segment * sideCount;
                int far = (segment + 1) * sideCount;
                for (int side = 0; side < sideCount; side++)
                {
                    // The modulo wraps the last side back to side 0, which closes the tube seam.
                    int next = (side + 1) % sideCount;
                    triangles[index++] = near + side;
                    triangles[index++] = far + side;
                    triangles[index++] = far + next;

                    triangles[index++] = near + side;
                    triangles[index++] = far + next;
                    triangles[index++] = near + next;
                }
            }

            // First index of the last ring, 72 for 12 sides. The back cap fans from it with the
            // reverse winding of the front cap, so both caps face outward.
            int farRing = (ringCount - 1) * sideCount;
            for (int side = 0; side < sideCount; side++)
            {
                int next = (side + 1) % sideCount;
                triangles[index++] = frontCenter;
                triangles[index++] = side;
                triangles[index++] = next;

                triangles[index++] = backCenter;
                triangles[index++] = farRing + next;
                triangles[index++] = farRing + side;
            }

            Mesh mesh = new Mesh();
            mesh.name = "ImmersiveCameraEnhancedCustomCollisionCylinder";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Normals and bounds are recalculated after the triangles are assigned, so they match
            // the generated geometry.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Starts from a 12-point circle of radius 0.5 and clips the top by the vertical flatten
        /// amount. It then squeezes x by the horizontal flatten amount, keeping at least 1% of the
        /// width.
        /// </summary>
        private static List<Vector2> CreateCameraCylinderProfile()
        {
            List<Vector2> profile = new List<Vector2>(20);
            for (int index = 0; index < 12; index++)
            {
                float angle = index * Mathf.PI * 2f / 12f;
                profile.Add(new Vector2(Mathf.Cos(angle) * 0.5f, Mathf.Sin(angle) * 0.5f));
            }

            float verticalFlatten = GetCameraCylinderVerticalFlatten();
            // With a flatten of 0 the boundary is 0.5, which no circle point exceeds, so the clip
            // leaves the 12 points unchanged. A flatten of 0.4 would put the boundary at 0.3 and
            // cut off the top arc.
            float topOffset = 0.5f * (1f - verticalFlatten);
            ClipCameraCylinderProfile(profile, topOffset, true);

            float horizontalFlatten = GetCameraCylinderHorizontalFlatten();
            // The 0.01 floor keeps a flatten of 1 or more from collapsing the profile to a line.
            // With the current 0 the scale is 1.
            float horizontalScale = Mathf.Max(0.01f, 1f - horizontalFlatten);
            for (int index = 0; index < profile.Count; index++)
            {
                profile[index] = new Vector2(profile[index].x * horizontalScale, profile[index].y);
            }
            return profile;
        }

        private static float GetCameraCylinderVerticalFlatten()
        {
            return 0f;
        }

        private static float GetCameraCylinderHorizontalFlatten()
        {
            return 0f;
        }

        private static float GetCameraCylinderWidthAt(float normalizedDistance)
        {
            return 1f;
        }

        /// <summary>
        /// Clips a closed polygon in place against the horizontal line y = boundary. Each edge is
        /// walked from start to end and emits the points that lie on the kept side, adding
        /// intersection points where the edge crosses the line. Polygons with fewer than three
        /// points are left untouched.
        /// </summary>
        private static void ClipCameraCylinderProfile(List<Vector2> polygon, float boundary, bool keepBelow)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return;
            }

            List<Vector2> clipped = new List<Vector2>(polygon.Count + 2);
            for (int index = 0; index < polygon.Count; index++)
            {
                Vector2 start = polygon[index];
                Vector2 end = polygon[(index + 1) % polygon.Count];
                bool startInside = keepBelow ? start.y <= boundary : start.y >= boundary;
                bool endInside = keepBelow ? end.y <= boundary : end.y >= boundary;

                // Inside to inside keeps the end point. Inside to outside keeps only the crossing
                // point. Outside to inside keeps the crossing and then the end. Outside to outside
                // adds nothing.
                if (startInside && endInside)
                {
                    clipped.Add(end);
                }
                else if (startInside && !endInside)
                {
                    clipped.Add(IntersectCameraCylinderProfileEdge(start, end, boundary));
                }
                else if (!startInside && endInside)
                {
                    clipped.Add(IntersectCameraCylinderProfileEdge(start, end, boundary));
                    clipped.Add(end);
                }
            }

            // The result replaces the caller's list contents, so the caller's reference sees the
            // clipped polygon.
            polygon.Clear();
            polygon.AddRange(clipped);
        }

        /// <summary>
        /// Returns the point on the edge at y = boundary by linear interpolation. For start (0,0),
        /// end (1,1) and boundary 0.25, amount is 0.25 and the result is (0.25, 0.25).
        /// </summary>
        private static Vector2 IntersectCameraCylinderProfileEdge(Vector2 start, Vector2 end, float boundary)
        {
            float edgeHeight = end.y - start.y;
            // Nearly flat edges would divide by almost zero, so they fall back to the start
            // point's x. The clamp keeps the point on the segment.
            float amount = Mathf.Abs(edgeHeight) < 0.000001f
                ? 0f
                : Mathf.Clamp01((boundary - start.y) / edgeHeight);
            return new Vector2(Mathf.Lerp(start.x, end.x, amount), boundary);
        }

        /// <summary>
        /// Produces a rotation whose up axis is the given axis, so the mesh's local-Y tube axis
        /// lines up with it. The forward axis is world up projected off that axis. When the axis is
        /// vertical the projection vanishes, and the fallbacks try the camera's up, then world
        /// forward, then world right.
        /// </summary>
        private static Quaternion GetCameraCylinderRotation(Vector3 axis, Camera camera)
        {
            // A near-zero axis falls back to world up rather than normalizing noise.
            Vector3 normalizedAxis = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.up;
            Vector3 forward = Vector3.ProjectOnPlane(Vector3.up, normalizedAxis);
            if (forward.sqrMagnitude < 0.0001f && camera)
            {
                forward = Vector3.ProjectOnPlane(camera.transform.up, normalizedAxis);
            }
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(Vector3.forward, normalizedAxis);
            }
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(Vector3.right, normalizedAxis);
            }
            // Forward has been projected perpendicular to the axis, so LookRotation keeps the axis
            // exactly as the up direction.
            return Quaternion.LookRotation(forward.normalized, normalizedAxis);
        }

        /// <summary>
        /// Tests only this one collider. It looks for an upward-facing floor or a downward-facing
        /// ceiling whose hit point lies within radius + 0.05 of the lens height.
        /// </summary>
        private static bool HasHorizontalCameraSurfaceNearLens(Collider collider, Vector3 lensCenter, float radius)
        {
            if (!collider)
            {
                return false;
            }

            // The ray starts radius + 0.05 away from the lens and reaches twice the radius plus
            // the safety skin, which carries it past the lens centre. For a radius of 0.2, the ray
            // starts 0.25 above the lens and travels 0.4 + skin.
            float verticalSearch = Mathf.Max(0.02f, radius) * 2f + CameraCylinderSafetySkin;
            Vector3 aboveOrigin = lensCenter + Vector3.up * (radius + 0.05f);
            // A normal y of 0.7 or more accepts faces tilted up to about 45 degrees from flat.
            if (collider.Raycast(new Ray(aboveOrigin, Vector3.down), out RaycastHit floorHit, verticalSearch)
                && floorHit.normal.y >= 0.7f
                && Mathf.Abs(floorHit.point.y - lensCenter.y) <= radius + 0.05f)
            {
                return true;
            }

            Vector3 belowOrigin = lensCenter + Vector3.down * (radius + 0.05f);
            return collider.Raycast(new Ray(belowOrigin, Vector3.up), out RaycastHit ceilingHit, verticalSearch)
                   && ceilingHit.normal.y <= -0.7f
                   && Mathf.Abs(ceilingHit.point.y - lensCenter.y) <= radius + 0.05f;
        }

        private bool HasCameraCollisionSphereOverlap(Vector3 position, float radius)
        {
            return HasCameraCollisionSphereOverlapCore(position, radius);
        }

        /// <summary>
        /// Returns true when any relevant collider is actually inside the sphere. Ignored colliders
        /// and water surfaces are skipped. A collider blocks when it has measurable penetration,
        /// when its closest point is more than 1 mm inside the radius, or when it is a concave mesh
        /// that merely overlaps.
        /// </summary>
        private bool HasCameraCollisionSphereOverlapCore(Vector3 position, float radius)
        {
            int mask = Plugin.CameraCollisionMask;
            int count = Physics.OverlapSphereNonAlloc(position, radius, cameraCollisionOverlap,
                mask, QueryTriggerInteraction.Ignore);
            Collider[] overlaps = cameraCollisionOverlap;
            if (count >= overlaps.Length)
            {
                // OverlapSphereNonAlloc preserves the first colliders and may be truncated by Unity.
                // Treat a saturated result as blocked to avoid accepting a hidden overlap.
                for (int index = 0; index < count; index++)
                {
                    // Inside the saturated branch the loop only tags the first relevant collider
                    // for debug display; the branch returns true whether or not one is found.
                    Collider overlap = overlaps[index];
                    if (overlap && !ShouldIgnoreCameraCollider(overlap)
                        && !IsWaterSurfaceCollider(overlap))
                    {
                        MarkCameraColliderForDebug(overlap, position);
                        return true;
                    }
                }
                return true;
            }

            for (int index = 0; index < count; index++)
            {
                Collider overlap = overlaps[index];
                if (!overlap || ShouldIgnoreCameraCollider(overlap)
                    || IsWaterSurfaceCollider(overlap))
                {
                    continue;
                }

                bool blocked;
                float distance;
                // Penetration deeper than 1 mm counts as a hit, which ignores surfaces that are
                // only touching.
                blocked = TryGetCameraSpherePenetration(overlap, position, radius,
                        out _, out distance)
                    && distance > 0.001f;
                // Unity's ClosestPoint only supports convex colliders, so concave meshes skip the
                // distance fallback and are treated as blocking as soon as they overlap.
                bool concaveMesh = overlap is MeshCollider overlapMesh && !overlapMesh.convex;
                if (!blocked && !concaveMesh)
                {
                    // Compares squared distances to avoid a square root. The 1 mm shrink of the
                    // radius again ignores grazing contact.
                    blocked = (position - ClosestPointWithoutWarning(overlap, position)).sqrMagnitude
                        < (radius - 0.001f) * (radius - 0.001f);
                }

                if (blocked || concaveMesh)
                {
                    MarkCameraColliderForDebug(overlap, position);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears all position-smoothing history so the next frame starts fresh. A frame number of
        /// -1 marks that no frame-start position has been recorded.
        /// </summary>
        private void ResetCameraPositionSmoothing()
        {
            cameraPositionSmoothingInstance = null;
            lastCameraPositionOutput = Vector3.zero;
            smoothedCameraPosition = Vector3.zero;
            cameraPositionPreviousRotation = Quaternion.identity;
            cameraPositionHistoryReady = false;
            cameraPositionRotationReady = false;
            cameraPositionFrameStart = Vector3.zero;
            cameraPositionFrameStartFrame = -1;
            cameraPositionFrameStartReady = false;
            outdoorCylinderContactDistance.Reset();
            outdoorVerticalLookCollisionMode = false;
            outdoorVerticalLookStartPitch = 0f;
        }

        /// <summary>
        /// Computes this frame's requested orbit position and writes it into cameraPosition. The
        /// result is either run through the native collision resolver or left raw for the
        /// cylinder-collision path. Every early return leaves the caller's position as it was.
        /// </summary>
        internal void ApplyAdvancedCamera(object gameCameraInstance, ref Vector3 cameraPosition,
            ref Quaternion cameraRotation)
        {
            // The orbit request is cleared first, so an early return never leaves a request from
            // an earlier frame that looks current.
            advancedCameraRequestedOrbitFrame = -1;
            advancedCameraRequestedOrbitInstance = null;
            if (!Plugin.CameraImprovementsEnabled || Plugin.EnableAdvancedCamera == null
                || !Plugin.EnableAdvancedCamera.Value || firstPersonDistanceApplied
                || gameCameraInstance == null || !TryGetLocalPlayer(out _))
            {
                advancedShelterState.Reset();
                return;
            }

            Vector3 playerEyePosition = cameraPosition;
            if (TryGetCameraOffsetEyePosition(gameCameraInstance, out Vector3 cameraOffsetEyePosition))
            {
                playerEyePosition = cameraOffsetEyePosition;
            }

            // The shelter state is refreshed before the active check, so the camera engages or
            // releases on the same throttled schedule.
            UpdateAdvancedCameraCeilingState(playerEyePosition, gameCameraInstance);
            if (!advancedCeilingActive)
            {
                return;
            }

            EnsureReflection();
            Component runtimePlayer = GetRuntimeLocalPlayer();
            if (!runtimePlayer)
            {
                return;
            }

            Transform eyeTransform = ReadMember(playerEyeMember, runtimePlayer) as Transform;
            if (!eyeTransform)
            {
                return;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            Vector3 configuredOffset = GetConfiguredCameraBaseOffset();
            Vector3 eyePosition = TryGetCameraRenderEyePosition(gameCameraInstance, out Vector3 renderEyePosition)
                ? renderEyePosition
                : eyeTransform.position;
            // The configured base offset is added to the render eye here. It is added again to the
            // native offset eye below, then subtracted for the vanilla-safe point, so all three
            // positions share one reference.
            eyePosition += configuredOffset;

            Vector3 offsetedEyePosition = eyePosition;
            if (gameCameraGetOffsetedEyePosMethod != null)
            {
                try
                {
                    // A failing native call keeps the locally computed eye position instead of
                    // aborting the frame.
                    if (CameraRuntimeAccess.Call(
                        gameCameraGetOffsetedEyePosMethod, gameCameraInstance) is Vector3 nativeEyePosition)
                    {
                        offsetedEyePosition = nativeEyePosition + configuredOffset;
                    }
                }
                catch
                {
                }
            }

            // Without a native eye method this equals the eye position with the configured offset
            // removed again.
            Vector3 vanillaSafePosition = offsetedEyePosition - configuredOffset;
            float maxThirdPersonDistance = GetConfiguredThirdPersonDistance();
            // The game's distance field is capped by the configured maximum and clamped to 0..3.
            // Distances under 0.25 leave the camera untouched.
            float configuredDistance = Mathf.Clamp(
                Mathf.Min(ReadFloatField(gameCameraDistanceField, gameCameraInstance, maxThirdPersonDistance),
                    maxThirdPersonDistance),
                0f, 3f);
            if (configuredDistance < 0.25f)
            {
                return;
            }

            advancedCameraContactOrbitAnchor = offsetedEyePosition;
            advancedCameraContactOrbitLimit = configuredDistance;

            Vector3 cameraForward = cameraRotation * Vector3.forward;
            // Only the horizontal part of the view direction sets the orbit heading. When looking
            // straight up or down, the eye's forward is used instead.
            Vector3 orbitDirection = new Vector3(cameraForward.x, 0f, cameraForward.z);
            if (orbitDirection.sqrMagnitude < 0.0001f)
            {
                orbitDirection = eyeTransform.forward;
                orbitDirection.y = 0f;
            }
            if (orbitDirection.sqrMagnitude < 0.0001f)
            {
                return;
            }
            orbitDirection.Normalize();

            Vector3 requestedPosition = offsetedEyePosition - orbitDirection * configuredDistance;
            float heightFreedomPercent = Plugin.AdvancedCameraHeightFreedomPercent != null
                ? Mathf.Clamp01(Plugin.AdvancedCameraHeightFreedomPercent.Value / 100f)
                : 0.6f;
            // The height follows the pitch, scaled by the freedom fraction. With distance 2,
            // forward.y of -0.5 and 60% freedom, the camera rises 0.6 above the eye.
            requestedPosition.y = offsetedEyePosition.y
                - cameraForward.y * configuredDistance * heightFreedomPercent;

            bool hasHeightClearance = Plugin.EnableAdvancedCameraHeightClearance != null
                && Plugin.EnableAdvancedCameraHeightClearance.Value;
            float unconstrainedHeight = requestedPosition.y;
            // Without height clearance the camera stays level with the eye. Otherwise the pitched
            // height is limited by the free space above or below.
            if (!hasHeightClearance)
            {
                requestedPosition.y = offsetedEyePosition.y;
            }
            else
            {
                requestedPosition.y = ConstrainAdvancedHeightByFreeSpace(requestedPosition,
                    offsetedEyePosition, unconstrainedHeight);
            }
            // The request is stamped with the camera instance and frame number, so later readers
            // can tell whether it belongs to the current update.
            advancedCameraRequestedOrbitInstance = gameCameraInstance;
            advancedCameraRequestedOrbitFrame = Time.frameCount;
            advancedCameraRequestedOrbitPosition = requestedPosition;

            if (!Plugin.CameraCylinderCollisionEnabled)
            {
                cameraPosition = ResolveNativeCameraCollision(gameCameraInstance,
                    eyePosition, vanillaSafePosition, requestedPosition);
                return;
            }

            // On the cylinder path the raw request is returned. The flag records whether edge
            // clearance was enabled when the path was requested, and
            // EnforceAdvancedCameraEdgeClearance uses it to skip rechecking an unchanged position.
            advancedCameraEdgePathVerifiedThisUpdate = Plugin.EnableAdvancedCameraEdgeClearance != null
                && Plugin.EnableAdvancedCameraEdgeClearance.Value;
            cameraPosition = requestedPosition;
        }

        /// <summary>
        /// Sweeps only the horizontal part of the offset, starting from above or below the eye at
        /// the requested height. A horizontal offset of 1 mm or less reports no wall and returns
        /// that tiny distance.
        /// </summary>
        private bool TryFindAdvancedWallCollision(Vector3 eyePosition, Vector3 requestedPosition,
            float sphereRadius, out float hitDistance)
        {
            Vector3 offset = requestedPosition - eyePosition;
            offset.y = 0f;
            float maxDistance = offset.magnitude;
            if (maxDistance <= 0.001f)
            {
                hitDistance = maxDistance;
                return false;
            }

            Vector3 origin = new Vector3(eyePosition.x, requestedPosition.y, eyePosition.z);
            return TryFindNearestCameraWall(origin, offset, maxDistance, sphereRadius,
                out hitDistance);
        }

        /// <summary>
        /// Casts a sphere, or a ray when the radius is 1 mm or less, and keeps the nearest hit that
        /// counts as a wall. hitDistance stays at maxDistance when nothing qualifies.
        /// </summary>
        private bool TryFindNearestCameraWall(Vector3 origin, Vector3 direction, float maxDistance,
            float probeRadius, out float hitDistance)
        {
            hitDistance = maxDistance;
            if (maxDistance <= 0.001f || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            Vector3 normalizedDirection = direction.normalized;
            int mask = Plugin.CameraCollisionMask;
            int hitCount = probeRadius > 0.001f
                ? Physics.SphereCastNonAlloc(origin, probeRadius, normalizedDirection,
                    advancedCameraHits, maxDistance, mask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, normalizedDirection, advancedCameraHits,
                    maxDistance, mask, QueryTriggerInteraction.Ignore);

            bool hasWall = false;
            Collider nearestCollider = null;
            Vector3 nearestCenterlinePoint = Vector3.zero;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = advancedCameraHits[index];
                Collider collider = hit.collider;
                // Floors and ceilings of structural pieces, with a normal within about 23 degrees
                // of vertical, are not walls for a horizontal sweep.
                if (!collider || ShouldIgnoreCameraCollider(collider)
                    || (IsHorizontalStructuralSurface(collider)
                        && Mathf.Abs(hit.normal.y) >= 0.92f))
                {
                    continue;
                }

                // Hits whose normal does not face back against the sweep are kept only if a
                // centerline test confirms the collider is actually in the path.
                if (Vector3.Dot(hit.normal, normalizedDirection) > -0.1f
                    && !HasSolidCameraCenterlineHit(collider, origin, normalizedDirection, maxDistance))
                {
                    continue;
                }

                float surfaceDistance = GetCameraCollisionDistance(hit, origin, normalizedDirection,
                    maxDistance, probeRadius);
                // Hits that would still lie at or beyond the full sweep after the lens skin is
                // taken off cannot shorten the camera, so they are dropped.
                if (float.IsInfinity(surfaceDistance)
                    || surfaceDistance - CameraLensSkin >= maxDistance)
                {
                    continue;
                }
                // Every hit is compared rather than taking the first one, because NonAlloc cast
                // results are not sorted by distance.
                if (!hasWall || surfaceDistance < hitDistance)
                {
                    hitDistance = surfaceDistance;
                    nearestCollider = collider;
                    nearestCenterlinePoint = GetCameraColliderDebugContactPoint(collider,
                        origin + normalizedDirection
                        * Mathf.Max(0f, surfaceDistance - CameraLensSkin));
                    hasWall = true;
                }
            }
            if (hasWall)
            {
                MarkCameraColliderForDebug(nearestCollider, nearestCenterlinePoint);
            }
            // The sweep is drawn whether or not it hit, ending at the skin-adjusted hit distance
            // or at the full length.
            MarkCameraCollisionSweep(origin, normalizedDirection, maxDistance, probeRadius, hasWall,
                hasWall ? Mathf.Max(0f, hitDistance - CameraLensSkin) : maxDistance);
            return hasWall;
        }

        /// <summary>
        /// Pulls the camera back along its horizontal offset to the skin-adjusted hit distance and
        /// keeps the requested height. For a 2 m offset with a hit at 1.5, it keeps (1.5 - skin)/2
        /// of the offset.
        /// </summary>
        private static Vector3 GetAdvancedWallSafePosition(Vector3 eyePosition,
            Vector3 requestedPosition, float hitDistance)
        {
            Vector3 offset = requestedPosition - eyePosition;
            offset.y = 0f;
            float fullDistance = offset.magnitude;
            float safeRatio = fullDistance > 0.001f
                ? Mathf.Clamp01(Mathf.Max(0f, hitDistance - CameraLensSkin) / fullDistance)
                : 0f;
            offset *= safeRatio;
            return new Vector3(eyePosition.x + offset.x, requestedPosition.y,
                eyePosition.z + offset.z);
        }

        /// <summary>
        /// Refreshes whether the advanced camera should be active. Checks are throttled, either by
        /// the shelter state's schedule or, while temporarily disabled, by a separate retry time.
        /// Vanilla shelter only counts when a player-built piece is found overhead within the
        /// camera distance.
        /// </summary>
        private void UpdateAdvancedCameraCeilingState(Vector3 playerEyePosition, object gameCameraInstance)
        {
            if (!Plugin.CameraImprovementsEnabled || Plugin.EnableAdvancedCamera == null
                || !Plugin.EnableAdvancedCamera.Value || firstPersonDistanceApplied)
            {
                advancedShelterState.Reset();
                advancedCameraTemporaryDisableState.Reset();
                nextAdvancedTemporaryShelterCheckAt = 0f;
                return;
            }

            // While resting only the shelter state is reset; the temporary-disable state is kept.
            if (IsLocalPlayerResting())
            {
                advancedShelterState.Reset();
                return;
            }

            float now = Time.unscaledTime;
            bool temporarilyDisabled = advancedCameraTemporaryDisableState.IsDisabled;
            if (temporarilyDisabled)
            {
                if (now < nextAdvancedTemporaryShelterCheckAt)
                {
                    return;
                }
            }
            else if (!advancedShelterState.IsCheckDue(now))
            {
                return;
            }

            EnsureReflection();
            Component player = GetRuntimeLocalPlayer();
            if (!player)
            {
                advancedShelterState.Reset();
                advancedShelterPlayer = null;
                advancedShelterGetter = null;
                return;
            }

            bool vanillaSheltered = IsVanillaSheltered(player);
            // The overhead search distance is the smaller of the configured distance and the
            // game's distance field, which defaults to 3 when the field can't be read.
            float configuredDistanceForCeiling = Mathf.Min(GetConfiguredThirdPersonDistance(),
                ReadFloatField(gameCameraDistanceField, gameCameraInstance, 3f));
            if (vanillaSheltered)
            {
                vanillaSheltered = HasPlayerBuiltOverheadPiece(playerEyePosition,
                    configuredDistanceForCeiling);
            }

            if (temporarilyDisabled)
            {
                // While the temporary disable holds, the next check is pushed out by the
                // activation interval, clamped to 0.25..10 seconds.
                if (advancedCameraTemporaryDisableState.Update(now, vanillaSheltered))
                {
                    advancedShelterState.Reset();
                    float retryInterval = Plugin.AdvancedCameraActivationInterval == null
                        ? 1f
                        : Mathf.Clamp(Plugin.AdvancedCameraActivationInterval.Value, 0.25f, 10f);
                    nextAdvancedTemporaryShelterCheckAt = now + retryInterval;
                    return;
                }
                else
                {
                    // Once the disable ends, the retry timer is cleared and the shelter state is
                    // reset, so the normal check runs immediately below.
                    nextAdvancedTemporaryShelterCheckAt = 0f;
                    advancedShelterState.Reset();
                }
            }

            bool hasOverheadPiece = false;
            if (advancedShelterState.NeedsOverheadCheck(vanillaSheltered))
            {
                hasOverheadPiece = HasPlayerBuiltOverheadPiece(playerEyePosition,
                    configuredDistanceForCeiling);
            }

            // Missing configuration falls back to 1 second for activation and 3 seconds for
            // deactivation.
            advancedShelterState.CompleteCheck(now, vanillaSheltered, hasOverheadPiece,
                Plugin.AdvancedCameraActivationInterval?.Value ?? 1f,
                Plugin.AdvancedCameraDeactivationInterval?.Value ?? 3f);
        }

        /// <summary>
        /// Calls the player's parameterless bool InShelter through a delegate bound to that player
        /// instance. The delegate is rebuilt, and the shelter state reset, whenever a different
        /// player object appears. A missing method or any exception yields false.
        /// </summary>
        private bool IsVanillaSheltered(Component player)
        {
            if (!player)
            {
                return false;
            }

            if (!ReferenceEquals(player, advancedShelterPlayer))
            {
                advancedShelterState.Reset();
                advancedShelterPlayer = player;
                advancedShelterGetter = null;
                System.Reflection.MethodInfo getter = FindZeroArgumentMethod(player.GetType(),
                    "InShelter");
                if (getter != null && getter.ReturnType == typeof(bool))
                {
                    try
                    {
                        advancedShelterGetter = (Func<bool>)Delegate.CreateDelegate(
                            typeof(Func<bool>), player, getter);
                    }
                    catch
                    {
                        advancedShelterGetter = null;
                    }
                }
            }

            try
            {
                return advancedShelterGetter != null && advancedShelterGetter();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used by the disable key to decide if re-enabling makes sense. It needs vanilla shelter
        /// and a player-built piece overhead. If the eye transform can't be read, it uses a point
        /// 1.5 above the player's root.
        /// </summary>
        private bool IsEligibleAdvancedCameraShelter(Component player)
        {
            if (!player || !IsVanillaSheltered(player))
            {
                return false;
            }
            EnsureReflection();
            Transform eyeTransform = ReadMember(playerEyeMember, player) as Transform;
            Vector3 eyePosition = eyeTransform
                ? eyeTransform.position
                : player.transform.position + Vector3.up * 1.5f;
            float distance = GetConfiguredThirdPersonDistance();
            return HasPlayerBuiltOverheadPiece(eyePosition, distance);
        }

        /// <summary>
        /// Reacts only to the frame the shortcut goes down. Holding the key does not repeat, and an
        /// unassigned key never fires.
        /// </summary>
        private void UpdateAdvancedCameraTemporaryDisableInput()
        {
            if (!Plugin.CameraImprovementsEnabled || Plugin.EnableAdvancedCamera == null
                || !Plugin.EnableAdvancedCamera.Value
                || Plugin.AdvancedCameraTemporaryDisableKey == null)
            {
                advancedCameraTemporaryDisableState.Reset();
                advancedCameraDisableKeyWasPressed = false;
                nextAdvancedTemporaryShelterCheckAt = 0f;
                return;
            }

            try
            {
                BepInEx.Configuration.KeyboardShortcut shortcut =
                    Plugin.AdvancedCameraTemporaryDisableKey.Value;
                bool currentlyPressed = shortcut.MainKey != KeyCode.None && shortcut.IsPressed();
                bool pressed = currentlyPressed && !advancedCameraDisableKeyWasPressed;
                // The previous state is stored before the input-blocked check, so a key held while
                // input is blocked does not fire when the block ends.
                advancedCameraDisableKeyWasPressed = currentlyPressed;
                if (!pressed || IsCameraInputBlocked())
                {
                    return;
                }

                float now = Time.unscaledTime;
                bool restoringImmediately = advancedCameraTemporaryDisableState.HasPendingTap(now);
                // A tap is refused only when the camera is already disabled and a tap is pending,
                // unless the player is under an eligible shelter.
                bool tapEligible = !advancedCameraTemporaryDisableState.IsDisabled
                    || !restoringImmediately
                    || IsEligibleAdvancedCameraShelter(GetRuntimeLocalPlayer());
                if (advancedCameraTemporaryDisableState.RegisterTap(now, tapEligible))
                {
                    advancedShelterState.Reset();
                    nextAdvancedTemporaryShelterCheckAt = 0f;
                }
            }
            catch(Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        /// <summary>
        /// Looks for a player-built piece within the given distance above the eye. Invalid or
        /// non-positive distances return false. All layers are searched.
        /// </summary>
        private bool HasPlayerBuiltOverheadPiece(Vector3 playerEyePosition, float distance)
        {
            if (distance <= 0f || float.IsNaN(distance) || float.IsInfinity(distance))
            {
                return false;
            }

            int mask = -1;
            int hitCount = Physics.RaycastNonAlloc(playerEyePosition, Vector3.up,
                advancedCameraHits, distance, mask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Collider collider = advancedCameraHits[index].collider;
                if (IsPlayerBuiltOverheadCollider(collider))
                {
                    return true;
                }
            }

            // Raycasts miss colliders they start inside and one-sided faces hit from behind, so a
            // second ray is cast down from the top of the range to catch pieces the upward ray
            // missed.
            hitCount = Physics.RaycastNonAlloc(playerEyePosition + Vector3.up * distance,
                Vector3.down, advancedCameraHits, distance, mask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = advancedCameraHits[index];
                // Hits at or below the eye, with a 1 cm margin, are not overhead and are skipped.
                if (hit.point.y <= playerEyePosition.y + 0.01f)
                {
                    continue;
                }
                if (IsPlayerBuiltOverheadCollider(hit.collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the Piece type and its IsPlacedByPlayer method once. A failed lookup is cached
        /// too, after which every collider returns false. The collider's parent chain is then
        /// searched for a Piece.
        /// </summary>
        private bool IsPlayerBuiltOverheadCollider(Collider collider)
        {
            if (!collider)
            {
                return false;
            }

            if (!advancedPieceReflectionResolved)
            {
                advancedPieceReflectionResolved = true;
                advancedPieceType = AccessTools.TypeByName("Piece");
                pieceIsPlacedByPlayerMethod = FindZeroArgumentMethod(advancedPieceType, "IsPlacedByPlayer");
            }

            if (advancedPieceType == null || pieceIsPlacedByPlayerMethod == null)
            {
                return false;
            }

            Component piece = collider.GetComponentInParent(advancedPieceType);
            return piece && CameraRuntimeAccess.Call(pieceIsPlacedByPlayerMethod, piece) is bool placedByPlayer
                && placedByPlayer;
        }

        /// <summary>
        /// Final correction for the cylinder path. If the camera overlaps geometry or a horizontal
        /// wall sweep cuts its distance by more than 1 cm, it first tries pushing out along the
        /// overlap correction at the same height. Failing that, it pulls back to the wall-safe
        /// point or falls back to the advanced safe position.
        /// </summary>
        private void EnforceAdvancedCameraEdgeClearance(object gameCameraInstance,
            Vector3 vanillaSafePosition, Vector3 advancedSafePosition, ref Vector3 cameraPosition)
        {
            if (!Plugin.CameraCollisionEnabled || !advancedCeilingActive || firstPersonDistanceApplied
                || Plugin.EnableAdvancedCameraEdgeClearance == null
                || !Plugin.EnableAdvancedCameraEdgeClearance.Value)
            {
                return;
            }

            bool overlapsClearly = HasAdvancedCameraBlockingOverlap(cameraPosition);
            // The recheck is skipped when the path was verified this update, the position is still
            // the advanced safe one, and nothing overlaps.
            if (advancedCameraEdgePathVerifiedThisUpdate
                && (cameraPosition - advancedSafePosition).sqrMagnitude < 0.0001f
                && !overlapsClearly)
            {
                return;
            }

            if (!TryGetCameraOffsetEyePosition(gameCameraInstance, out Vector3 eyePosition))
            {
                return;
            }
            // The configured base offset is removed, so the sweep starts from the same eye
            // reference as the vanilla-safe point.
            eyePosition -= GetConfiguredCameraBaseOffset();

            Vector3 offset = cameraPosition - eyePosition;
            offset.y = 0f;
            float actualDistance = offset.magnitude;
            if (actualDistance < 0.001f)
            {
                return;
            }

            float edgeRadius = GetEffectiveAdvancedCameraEdgeRadius();
            bool wallHit = TryFindAdvancedWallCollision(eyePosition, cameraPosition, edgeRadius,
                out float hitDistance) && hitDistance - CameraLensSkin
                < actualDistance - 0.01f;

            if (!overlapsClearly && !wallHit)
            {
                return;
            }

            if (overlapsClearly)
            {
                Vector3 normalCorrection = GetAdvancedCameraOverlapCorrection(cameraPosition, eyePosition);
                Vector3 correctedPosition = cameraPosition + normalCorrection;
                // The push-out is kept horizontal. It is accepted only if the new spot neither
                // overlaps nor has a wall between it and the eye.
                correctedPosition.y = cameraPosition.y;
                Vector3 correctedOffset = correctedPosition - eyePosition;
                correctedOffset.y = 0f;
                if (correctedOffset.magnitude > 0.001f
                    && !HasAdvancedCameraBlockingOverlap(correctedPosition)
                    && !TryFindAdvancedWallCollision(eyePosition, correctedPosition,
                        edgeRadius, out _))
                {
                    cameraPosition = correctedPosition;
                    // Smoothing is snapped to the corrected position, so the next frame does not
                    // ease back into the geometry.
                    smoothedCameraPosition = cameraPosition;
                    return;
                }
            }

            cameraPosition = wallHit
                ? GetAdvancedWallSafePosition(eyePosition, cameraPosition, hitDistance)
                : advancedSafePosition;
            // Both fallbacks take the advanced safe height, so the correction never moves the
            // camera vertically.
            cameraPosition.y = advancedSafePosition.y;
            smoothedCameraPosition = cameraPosition;
        }
    }
}
