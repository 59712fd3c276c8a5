/*
 * Moves the advanced third-person camera out of nearby colliders, decides whether a camera
 * position is blocked, and reads the local player's boat and seat state through reflection. It
 * also picks which renderers to cull around touched colliders and adjusts scene brightness when
 * the environment updates. The two overlap queries share the advancedCameraOverlap buffer and
 * classify colliders the same way: a reduced collider shape when a scale reduction applies,
 * otherwise the exact closest point less a surface inset. Boat checks keep short unscaled-time
 * caches in fields. Reflection members are bound lazily by the Ensure methods, which must run
 * before the fields they fill are read.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Adds one horizontal push per intruding collider and returns the sum, capped at twice the
        /// edge radius. A collider contributes only when its reduced shape or its real surface,
        /// less the surface inset, reaches into the sphere. Each push is the penetration depth plus
        /// a 0.02 margin.
        /// </summary>
        private Vector3 GetAdvancedCameraOverlapCorrection(Vector3 position, Vector3 eyePosition)
        {
            float radius = GetEffectiveAdvancedCameraEdgeRadius();
            // The non-alloc query writes into the shared buffer and returns how many entries are
            // valid. Entries past colliderCount are stale and are never read.
            int colliderCount = Physics.OverlapSphereNonAlloc(
                position,
                radius,
                advancedCameraOverlap,
                Plugin.CameraCollisionMask,
                QueryTriggerInteraction.Ignore);
            Vector3 correction = Vector3.zero;

            for (int index = 0; index < colliderCount; index++)
            {
                Collider collider = advancedCameraOverlap[index];
                // Destroyed colliders and colliders rejected by the height filter add nothing.
                if (!collider || ShouldIgnoreAdvancedHeightCollider(collider)) continue;

                float scaleReductionFraction = GetCameraColliderScaleReductionFraction();
                // The reduced-shape path runs only for a positive fraction on colliders that are
                // not ground or roof, and only when the reduced closest point can be computed. In
                // every other case control falls through to the exact-collider path below.
                if (scaleReductionFraction > 0f && !IsCameraGroundOrRoofCollider(collider) &&
                    TryGetReducedColliderClosestPoint(
                        collider,
                        position,
                        position - collider.bounds.center,
                        scaleReductionFraction,
                        out Vector3 reducedClosestPoint,
                        out bool reducedInside))
                {
                    Vector3 reducedOutsideDirection;
                    float reducedRequiredReduction;
                    if (reducedInside)
                    {
                        if (TryGetColliderInteriorDepth(collider, position, out float reducedDepth, out Vector3 reducedExitDirection))
                        {
                            float reducedInset = GetCameraColliderSurfaceInset(collider, reducedExitDirection);
                            reducedOutsideDirection = reducedExitDirection;
                            // The camera is inside the reduced shape, so it must cross the
                            // remaining depth and then clear by the radius. Example: depth 0.5,
                            // inset 0.1, radius 0.3 gives 0.5 - 0.1 + 0.3 + 0.02 = 0.72, never
                            // less than 0.02.
                            reducedRequiredReduction = Mathf.Max(0.02f, reducedDepth - reducedInset + radius + 0.02f);
                        }
                        else
                        {
                            // With no interior depth available, the fallback pushes away from the
                            // bounds centre by a full radius plus margin.
                            reducedOutsideDirection = position - collider.bounds.center;
                            reducedRequiredReduction = radius + 0.02f;
                        }
                    }
                    else
                    {
                        reducedOutsideDirection = position - reducedClosestPoint;
                        float reducedDistance = reducedOutsideDirection.magnitude;
                        // The reduced shape lies outside the sphere, so this collider needs no
                        // push.
                        if (reducedDistance >= radius)
                        {
                            continue;
                        }

                        // Example: radius 0.3 and reduced distance 0.25 give 0.3 - 0.25 + 0.02 =
                        // 0.07.
                        reducedRequiredReduction = radius - reducedDistance + 0.02f;
                    }

                    // A near-zero direction cannot be normalized, so the push falls back to
                    // pointing from the position toward the eye.
                    if (reducedOutsideDirection.sqrMagnitude < 0.0001f)
                    {
                        reducedOutsideDirection = eyePosition - position;
                    }

                    // Flattening keeps the correction horizontal, so camera height is never
                    // changed here. A purely vertical direction therefore contributes nothing.
                    reducedOutsideDirection.y = 0f;
                    if (reducedOutsideDirection.sqrMagnitude < 0.0001f)
                    {
                        continue;
                    }

                    MarkCameraColliderForDebug(collider, reducedInside ? position : reducedClosestPoint);
                    correction += reducedOutsideDirection.normalized * reducedRequiredReduction;
                    // Skips the exact-collider path so the same collider is not counted twice.
                    continue;
                }

                Vector3 closestPoint = ClosestPointWithoutWarning(collider, position);
                Vector3 outsideDirection = position - closestPoint;
                float distance = outsideDirection.magnitude;
                // A closest point at or beyond the radius means the sphere does not touch this
                // collider.
                if (distance >= radius)
                {
                    continue;
                }

                bool edgeHasInteriorSupport = false;
                float requiredReduction;
                // A near-zero offset means the closest point coincides with the position, so the
                // camera centre is treated as inside the collider.
                if (outsideDirection.sqrMagnitude <= 0.000001f)
                {
                    if (!TryGetColliderInteriorDepth(
                            collider,
                            position,
                            out float interiorDepth,
                            out Vector3 interiorExitDirection))
                    {
                        // Without an interior exit, the push points away from the bounds centre by
                        // a full radius plus margin.
                        outsideDirection = position - collider.bounds.center;
                        requiredReduction = radius + 0.02f;
                    }
                    else
                    {
                        float surfaceInset = GetCameraColliderSurfaceInset(collider, interiorExitDirection);
                        if (interiorDepth <= surfaceInset + 0.001f)
                        {
                            // The exact point is inside only because the visible collider is
                            // inset inside its source mesh. It is not intersecting the camera.
                            continue;
                        }

                        outsideDirection = interiorExitDirection;
                        // Marks that the exit direction came from a real interior measurement, so
                        // the tiny-distance fallback below does not overwrite it.
                        edgeHasInteriorSupport = true;
                        // Example: depth 0.4 and inset 0.1 give a push of 0.32. Unlike the outside
                        // case, the radius is not added here.
                        requiredReduction = interiorDepth - surfaceInset + 0.02f;
                    }
                }
                else
                {
                    // Example: radius 0.3 and distance 0.2 give overlap 0.1. With an inset of 0.05
                    // the push is 0.1 - 0.05 + 0.02 = 0.07.
                    float overlap = radius - distance;
                    float surfaceInset = GetCameraColliderSurfaceInset(collider, outsideDirection);
                    // Overlaps no deeper than the inset, plus 0.001, only touch the part of the
                    // collider hidden behind the visible surface, so they are skipped.
                    if (overlap <= surfaceInset + 0.001f)
                    {
                        continue;
                    }

                    requiredReduction = overlap - surfaceInset + 0.02f;
                }

                // A tiny distance gives an unreliable direction. Unless the interior test supplied
                // an exit, the push points away from the bounds centre instead.
                if (distance < 0.001f && !edgeHasInteriorSupport)
                {
                    outsideDirection = position - collider.bounds.center;
                }

                if (outsideDirection.sqrMagnitude < 0.0001f)
                {
                    outsideDirection = eyePosition - position;
                }

                outsideDirection.y = 0f;
                if (outsideDirection.sqrMagnitude < 0.0001f)
                {
                    continue;
                }

                // Records the contact point for debug drawing before adding the push.
                MarkCameraColliderForDebug(collider, closestPoint);

                correction += outsideDirection.normalized * requiredReduction;
            }

            // Caps the combined push so several colliders cannot throw the camera far. Example:
            // radius 0.3 limits the result to 0.6.
            return Vector3.ClampMagnitude(correction, radius * 2f);
        }

        /// <summary>
        /// Returns true on the first collider that intrudes beyond its surface inset, using the
        /// same rules as the correction pass. It stops early and computes no push.
        /// </summary>
        private bool HasAdvancedCameraBlockingOverlap(Vector3 position)
        {
            float radius = GetEffectiveAdvancedCameraEdgeRadius();
            int colliderCount = Physics.OverlapSphereNonAlloc(
                position,
                radius,
                advancedCameraOverlap,
                Plugin.CameraCollisionMask,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < colliderCount; index++)
            {
                Collider collider = advancedCameraOverlap[index];
                if (!collider || ShouldIgnoreAdvancedHeightCollider(collider)) continue;

                // A non-convex mesh collider inside the sphere counts as blocking straight away;
                // no closest-point test is tried on it.
                if (collider is MeshCollider meshCollider && !meshCollider.convex)
                {
                    MarkCameraColliderForDebug(collider, position);
                    return true;
                }

                float scaleReductionFraction = GetCameraColliderScaleReductionFraction();
                if (scaleReductionFraction > 0f && !IsCameraGroundOrRoofCollider(collider) &&
                    TryGetReducedColliderClosestPoint(
                        collider,
                        position,
                        position - collider.bounds.center,
                        scaleReductionFraction,
                        out Vector3 reducedClosestPoint,
                        out bool reducedInside))
                {
                    // Being inside the reduced shape counts as distance zero, which is always less
                    // than a positive radius and so always blocks.
                    float reducedDistance = reducedInside
                        ? 0f
                        : Vector3.Distance(position, reducedClosestPoint);
                    if (reducedDistance >= radius)
                    {
                        continue;
                    }

                    MarkCameraColliderForDebug(collider, reducedInside ? position : reducedClosestPoint);
                    return true;
                }

                Vector3 outsideDirection = position - ClosestPointWithoutWarning(collider, position);
                if (outsideDirection.sqrMagnitude < 0.000001f)
                {
                    if (!TryGetColliderInteriorDepth(
                            collider,
                            position,
                            out float depth,
                            out Vector3 exitDirection))
                    {
                        // Inside, but the depth cannot be measured, so the position is treated as
                        // blocked.
                        MarkCameraColliderForDebug(collider, position);
                        return true;
                    }

                    float exactInset = GetCameraColliderSurfaceInset(collider, exitDirection);
                    // The collider blocks only when the depth exceeds the inset by more than
                    // 0.001. The debug mark is placed at the computed exit point.
                    if (depth > exactInset + 0.001f)
                    {
                        MarkCameraColliderForDebug(collider, position + exitDirection * depth);
                        return true;
                    }

                    continue;
                }

                float overlap = radius - outsideDirection.magnitude;
                // The sphere does not reach this collider's closest point.
                if (overlap <= 0f)
                {
                    continue;
                }

                float centreInset = GetCameraColliderSurfaceInset(collider, outsideDirection);
                // Example: radius 0.3, distance 0.1 and inset 0.05 give overlap 0.2, which exceeds
                // 0.051, so the position is blocked.
                if (overlap > centreInset + 0.001f)
                {
                    MarkCameraColliderForDebug(collider, ClosestPointWithoutWarning(collider, position));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for structure colliders whose cached hierarchy name contains a floor token or
        /// a ceiling token. The floor flag chooses which token list is searched.
        /// </summary>
        private bool IsAdvancedPlanarStructuralSurface(Collider collider, bool floor)
        {
            if (!collider || !IsStructureCollider(collider)) return false;
            string hierarchyName = GetCachedHierarchyName(collider.transform);
            return ContainsAny(
                hierarchyName,
                floor ? advancedPlanarFloorTokens : advancedPlanarCeilingTokens);
        }

        /// <summary>
        /// The general camera ignore filter is applied first. After it, foundation, floor, roof and
        /// house-pillar colliders are always kept, even when their names contain an ignored height
        /// token.
        /// </summary>
        private bool ShouldIgnoreAdvancedHeightCollider(Collider collider)
        {
            if (!collider || ShouldIgnoreCameraCollider(collider)) return true;

            if (IsFoundationFloorRoofCollider(collider)) return false;
            if (IsHousePillarCollider(collider)) return false;

            string hierarchyName = GetCachedHierarchyName(collider.transform);
            return ContainsAny(hierarchyName, advancedHeightIgnoredObjectTokens);
        }

        private float GetConfiguredThirdPersonDistance()
        {
            // Passes the cached boat state so the configured distance can choose between the boat
            // and on-foot settings.
            return GetConfiguredCameraDistance(
                IsLocalPlayerOnBoat(),
                applyAdvancedLimit: true);
        }

        /// <summary>
        /// Answers from the cache for 0.1 s of unscaled time. Otherwise it tries the reflected
        /// probes in order: the attached-to-ship method, the attached member, the boat method, then
        /// the boat member. A true attachment result returns at once. A false one moves on to the
        /// next probe.
        /// </summary>
        private bool IsLocalPlayerOnBoat()
        {
            if (Time.unscaledTime < nextBoatStateCheck) return cachedBoatState;
            // The next-check time is set before any probing, so a failing or exception-throwing
            // probe is retried only after the interval.
            nextBoatStateCheck = Time.unscaledTime + 0.1f;

            EnsureReflection();
            Component localPlayer = GetRuntimeLocalPlayer();
            if (!localPlayer)
            {
                cachedBoatState = false;
                return false;
            }

            try
            {
                if (playerIsAttachedToShipMethod != null &&
                    CameraRuntimeAccess.Call(playerIsAttachedToShipMethod, localPlayer) is bool attachedToShip &&
                    attachedToShip)
                {
                    cachedBoatState = true;
                    return true;
                }

                if (playerAttachedToShipMember != null &&
                    ReadMember(playerAttachedToShipMember, localPlayer) is bool attached &&
                    attached)
                {
                    cachedBoatState = true;
                    return true;
                }

                // A bool from the boat method is final even when false, and the later probes are
                // not consulted. A non-null non-Unity result counts as being on a boat.
                if (playerBoatMethod != null)
                {
                    object result = CameraRuntimeAccess.Call(playerBoatMethod, localPlayer);
                    if (result is bool boolResult)
                    {
                        cachedBoatState = boolResult;
                        return cachedBoatState;
                    }

                    if (result is UnityEngine.Object unityObject)
                    {
                        // The Unity object converts to bool through Unity's own check, so a
                        // destroyed object is cached as false.
                        cachedBoatState = unityObject;
                        return true;
                    }

                    if (result != null)
                    {
                        cachedBoatState = true;
                        return true;
                    }
                }

                if (playerBoatMember != null)
                {
                    object result = ReadMember(playerBoatMember, localPlayer);
                    if (result is bool boolResult)
                    {
                        cachedBoatState = boolResult;
                    }
                    else if (result is UnityEngine.Object unityObject)
                    {
                        cachedBoatState = unityObject;
                    }
                    else
                    {
                        // For results that are neither bool nor Unity objects, any non-null value
                        // counts as being on a boat.
                        cachedBoatState = result != null;
                    }

                    return cachedBoatState;
                }
            }
            catch
            {
            }

            // Reached when no probe gives an answer or an exception was swallowed. The cached
            // state is then false.
            cachedBoatState = false;
            return false;
        }

        /// <summary>
        /// Decides whether camera collision should be bypassed for boat interaction, cached for
        /// 0.05 s. The cache is reset to false first, so a missing player also leaves false cached
        /// until the next check.
        /// </summary>
        private bool IsLocalPlayerUsingBoatInteraction()
        {
            if (Time.unscaledTime < nextBoatCollisionBypassCheck)
            {
                return cachedBoatCollisionBypass;
            }

            nextBoatCollisionBypassCheck = Time.unscaledTime + 0.05f;
            cachedBoatCollisionBypass = false;

            EnsureReflection();
            Component localPlayer = GetRuntimeLocalPlayer();
            if (!localPlayer) return false;

            try
            {
                // A live boat object returned by the boat method is enough to bypass collision.
                if (playerBoatMethod != null &&
                    CameraRuntimeAccess.Call(playerBoatMethod, localPlayer) is UnityEngine.Object boat &&
                    boat)
                {
                    cachedBoatCollisionBypass = true;
                    return true;
                }

                if (playerIsAttachedToShipMethod != null &&
                    playerGetAttachPointMethod != null &&
                    CameraRuntimeAccess.Call(playerIsAttachedToShipMethod, localPlayer) is bool attached &&
                    attached)
                {
                    Transform attachPoint = GetTransformFromRuntimeObject(
                        CameraRuntimeAccess.Call(playerGetAttachPointMethod, localPlayer));
                    // Attached to a ship at a point whose hierarchy name is a mast name means
                    // bypass. Any other attach point defers to the seated check.
                    if (attachPoint && CameraCollisionFilterRules.IsMastName(GetCachedHierarchyName(attachPoint)))
                    {
                        cachedBoatCollisionBypass = true;
                        return true;
                    }

                    cachedBoatCollisionBypass = IsLocalPlayerSeatedOnBoat(localPlayer);
                    return cachedBoatCollisionBypass;
                }

                // Not attached to a ship, so the result depends only on being seated on a boat.
                cachedBoatCollisionBypass = IsLocalPlayerSeatedOnBoat(localPlayer);
            }
            catch
            {
                cachedBoatCollisionBypass = false;
            }

            return cachedBoatCollisionBypass;
        }

        /// <summary>
        /// Reads the sitting flag from the method first and from the member only while it is still
        /// false. When a seat transform resolves, the answer is sitting on a boat object. Otherwise
        /// it falls back to the cached general boat state.
        /// </summary>
        private bool IsLocalPlayerSeatedOnBoat(Component localPlayer)
        {
            if (!localPlayer) return false;
            bool sitting = false;
            try
            {
                if (playerIsSittingMethod != null &&
                    CameraRuntimeAccess.Call(playerIsSittingMethod, localPlayer) is bool sittingResult)
                {
                    sitting = sittingResult;
                }

                if (!sitting &&
                    playerSittingMember != null &&
                    ReadMember(playerSittingMember, localPlayer) is bool sittingMember)
                {
                    sitting = sittingMember;
                }

                Transform seat = playerSeatMember == null
                    ? null
                    : GetTransformFromRuntimeObject(ReadMember(playerSeatMember, localPlayer));
                // A resolved seat decides the result by itself, so the general boat check below is
                // skipped.
                if (seat) return sitting && IsBoatObject(seat);
            }
            catch
            {
                return false;
            }

            // No seat could be resolved, so being seated anywhere while the player is on a boat
            // counts.
            return sitting && IsLocalPlayerOnBoat();
        }

        /// <summary>
        /// Accepts a Transform, any Component or a GameObject and returns the matching transform.
        /// Every other value, including null, gives null.
        /// </summary>
        private static Transform GetTransformFromRuntimeObject(object value)
        {
            if (value is Transform transform) return transform;
            if (value is Component component) return component.transform;
            if (value is GameObject gameObject) return gameObject.transform;
            return null;
        }

        /// <summary>
        /// Binds reflection from the first instance's type, then reads the camera member. It
        /// returns and caches the camera only when it is alive, enabled and a gameplay camera.
        /// Otherwise, or on any exception, it returns null.
        /// </summary>
        private Camera GetCameraFromGameCamera(object gameCameraInstance)
        {
            if (gameCameraInstance == null) return null;

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            try
            {
                object value = ReadMember(gameCameraCameraMember, gameCameraInstance);
                if (value is Camera camera && camera && camera.enabled && IsGameplayCamera(camera))
                {
                    cachedCamera = camera;
                    return camera;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Runs only once. The ready flag is set before anything is bound, so a null type leaves
        /// every member null for good. Fields are preferred to properties for the camera member,
        /// and a field named m_camera wins over any other Camera-typed field.
        /// </summary>
        private void EnsureGameCameraReflection(Type type)
        {
            if (gameCameraReflectionReady) return;

            gameCameraReflectionReady = true;
            gameCameraCameraMember = null;
            gameCameraDistanceField = null;
            gameCameraMinDistanceField = null;
            gameCameraMaxDistanceField = null;
            gameCameraMaxDistanceBoatField = null;
            gameCameraZoomSensitivityField = null;
            gameCameraGetOffsetedEyePosMethod = null;
            gameCameraGetCameraOffsetMethod = null;
            gameCameraCurrentBaseOffsetField = null;

            if (type == null) return;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            gameCameraGetOffsetedEyePosMethod = type.GetMethod("GetOffsetedEyePos", flags, null, Type.EmptyTypes, null);
            gameCameraGetCameraOffsetMethod = type.GetMethod("GetCameraOffset", flags);

            foreach (FieldInfo field in type.GetFields(flags))
            {
                // An exact m_camera match replaces any fallback Camera field taken earlier in the
                // loop.
                if (field.Name == "m_camera" && typeof(Camera).IsAssignableFrom(field.FieldType))
                {
                    gameCameraCameraMember = field;
                }
                else if (gameCameraCameraMember == null && typeof(Camera).IsAssignableFrom(field.FieldType))
                {
                    gameCameraCameraMember = field;
                }

                // Each float or Vector3 field binds only when both its name and its exact type
                // match. Otherwise it stays null.
                if (field.Name == "m_distance" && field.FieldType == typeof(float))
                {
                    gameCameraDistanceField = field;
                }

                if (field.Name == "m_currentBaseOffset" && field.FieldType == typeof(Vector3))
                {
                    gameCameraCurrentBaseOffsetField = field;
                }

                if (field.Name == "m_minDistance" && field.FieldType == typeof(float))
                {
                    gameCameraMinDistanceField = field;
                }
                if (field.Name == "m_maxDistance" && field.FieldType == typeof(float))
                {
                    gameCameraMaxDistanceField = field;
                }
                if (field.Name == "m_maxDistanceBoat" && field.FieldType == typeof(float))
                {
                    gameCameraMaxDistanceBoatField = field;
                }
                // Either name is accepted. If both exist, the one enumerated last is kept.
                if ((field.Name == "m_zoomSens" || field.Name == "m_zoomSensitivity") &&
                    field.FieldType == typeof(float))
                {
                    gameCameraZoomSensitivityField = field;
                }
            }

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                // Write-only and indexed properties cannot be read as a plain value, so they are
                // skipped.
                if (property.GetGetMethod(true) == null || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                // A property is used only when no Camera-typed field was found.
                if (gameCameraCameraMember == null && typeof(Camera).IsAssignableFrom(property.PropertyType))
                {
                    gameCameraCameraMember = property;
                }
            }
        }

        /// <summary>
        /// Returns the fallback if the runtime read throws.
        /// </summary>
        private static float ReadFloatField(FieldInfo field, object instance, float fallback)
        {
            try
            {
                return CameraRuntimeAccess.ReadFloat(field, instance, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Any exception from the write is swallowed, so a failed write leaves the field unchanged
        /// without an error.
        /// </summary>
        private static void WriteFloatField(FieldInfo field, object instance, float value)
        {
            try
            {
                CameraRuntimeAccess.WriteFloat(field, instance, value);
            }
            catch
            {
            }
        }

        private static object ReadMember(MemberInfo member, object instance)
        {
            return CameraRuntimeAccess.Read(member, instance);
        }

        private void LogUnknownCameraCollider(Collider collider)
        {
            // Logs only with debug logging on, and at most 32 distinct colliders per controller.
            if (!Plugin.DebugLogging.Value || !collider || unknownCameraColliderLogCount >= 32) return;

            // The fingerprint is built from name, tag and layer, so colliders sharing all three
            // are logged once.
            int fingerprint = (collider.name + "|" + collider.tag + "|" +
                collider.gameObject.layer).GetHashCode();
            if (!unknownCameraColliders.Add(fingerprint)) return;
            unknownCameraColliderLogCount++;

            Plugin.Debug("Camera-path collider is not classified as vegetation: " +
                ColliderDescription(collider));
        }

        /// <summary>
        /// Builds a one-line description: name, tag, layer and up to 8 component type names. Those
        /// names are gathered from the collider's own object and its parents, inactive ones
        /// included.
        /// </summary>
        private static string ColliderDescription(Collider collider)
        {
            if (!collider) return "<nulo>";

            Component[] components = collider.GetComponentsInParent<Component>(true);
            List<string> names = new List<string>();
            for (int i = 0; i < components.Length && names.Count < 8; i++)
            {
                if (components[i]) names.Add(components[i].GetType().Name);
            }

            return collider.name + " tag=" + collider.tag + " layer=" +
                collider.gameObject.layer + " components=" + string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Adds to result the renderers that should be culled for a touched collider. With
        /// leaves-only on, the whole tree's leaves are tried first. Broad vegetation and house
        /// pillars add any renderer that passes the filters. Every other collider also needs each
        /// renderer to touch an occlusion volume.
        /// </summary>
        private void AddColliderRenderers(
            Collider collider,
            Transform player,
            HashSet<Renderer> result)
        {
            if (!collider) return;

            bool vegetation = IsVegetationCollider(collider);
            bool pillar = !vegetation && ShouldCullHousePillars() && IsHousePillarCollider(collider);
            bool wantLeavesOnly = vegetation && UsesLeavesOnly();
            // When leaves were added for the touched tree, the generic search is skipped. If none
            // were, it continues below.
            if (wantLeavesOnly && AddLeavesForTouchedTree(collider, player, result)) return;
            bool allowBroadCandidate = ((vegetation && !wantLeavesOnly) || pillar);
            // Broad candidates skip the occlusion-volume requirement, while all other colliders
            // must show real overlap.
            bool requireBlockingOverlap = !allowBroadCandidate;

            // Candidate renderers are cached per collider, so the hierarchy search happens once
            // per collider.
            if (!colliderRendererCache.TryGetValue(collider, out Renderer[] candidates) ||
                candidates == null)
            {
                Transform vegetationRoot = vegetation
                    ? FindVegetationRoot(collider.transform)
                    : null;
                Transform pillarRoot = pillar
                    ? FindBuildPieceRoot(collider.transform)
                    : null;
                // Source priority: the vegetation root's cached tree renderers, then every
                // renderer under the build-piece root of a pillar, then the collider's own
                // children.
                candidates = vegetationRoot
                    ? GetCachedTreeRenderers(vegetationRoot)
                    : (pillarRoot
                        ? pillarRoot.GetComponentsInChildren<Renderer>(true)
                        : collider.GetComponentsInChildren<Renderer>(true));
                colliderRendererCache[collider] = candidates;
            }

            for (int index = 0; index < candidates.Length; index++)
            {
                Renderer renderer = candidates[index];
                if ((ShouldCullConeRenderer(renderer) ||
                     (pillar && IsHousePillarRenderer(renderer))) &&
                    (!wantLeavesOnly || IsLeafCullCandidate(renderer)) &&
                    IsSafeCameraOccluder(renderer, player) &&
                    (!requireBlockingOverlap || RendererTouchesAnyOcclusionVolume(renderer)))
                {
                    result.Add(renderer);
                }
            }

            // For pillars, every pillar renderer also pulls in its connected pillar group.
            if (pillar)
            {
                for (int index = 0; index < candidates.Length; index++)
                {
                    Renderer renderer = candidates[index];
                    if (renderer && IsHousePillarRenderer(renderer))
                    {
                        AddConnectedPillarGroup(renderer, player, result);
                    }
                }
            }

            // Also checks the collider's own transform and up to 7 ancestors for a Renderer,
            // catching renderers that sit above the collider instead of below it.
            Transform current = collider.transform;
            for (int depth = 0; depth < 8 && current; depth++, current = current.parent)
            {
                Renderer renderer = current.GetComponent<Renderer>();
                if ((ShouldCullConeRenderer(renderer) ||
                     (pillar && IsHousePillarRenderer(renderer))) &&
                    (!wantLeavesOnly || IsLeafCullCandidate(renderer)) &&
                    IsSafeCameraOccluder(renderer, player) &&
                    (!requireBlockingOverlap || RendererTouchesAnyOcclusionVolume(renderer)))
                {
                    result.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Brightens or darkens the scene after the environment manager updates. It is skipped in
        /// batch mode, without a manager, or when brightness adjustment is off. It scales the
        /// current ambient light, fog colours and directional light, and pushes the new ambient and
        /// sun-fog colours to the shader globals when their ids are available.
        /// </summary>
        internal void OnEnvironmentUpdated(object environmentManager, object environmentSetup)
        {
            if (Application.isBatchMode || environmentManager == null || !Plugin.BrightnessAdjustmentEnabled) return;

            EnsureEnvironmentReflection(environmentManager.GetType());
            // An explicit setup argument takes precedence over the manager's current-environment
            // field.
            object setup = environmentSetup ?? currentEnvironmentField?.GetValue(environmentManager);
            // Setup fields are bound only while the name field is unbound.
            if (setup != null && environmentNameField == null) EnsureEnvironmentSetupReflection(setup.GetType());
            string environmentName = setup != null && environmentNameField != null
                ? environmentNameField.GetValue(setup) as string ?? string.Empty
                : string.Empty;
            bool alwaysDark = setup != null && environmentAlwaysDarkField != null
                && environmentAlwaysDarkField.GetValue(setup) is bool fixedDark && fixedDark;
            bool night = ReadEnvironmentFlag(environmentIsNightMethod);
            bool day = ReadEnvironmentFlag(environmentIsDayMethod);
            bool fog = RenderSettings.fog;
            // Fog counts as dense from a density of 0.002 upward.
            bool denseFog = fog && RenderSettings.fogDensity >= 0.002f;
            bool darkSurroundings = alwaysDark
                || denseFog
                || ContainsAny(environmentName, darkEnvironmentTokens);

            // Night or always-dark environments use the night percentage. When the manager reports
            // neither day nor night, the day percentage is used.
            float surfaceBrightness = (night || alwaysDark)
                ? ReadBrightness(Plugin.NightBrightnessPercent)
                : ReadBrightness(Plugin.DayBrightnessPercent);
            if (!day && !night && !alwaysDark) surfaceBrightness = ReadBrightness(Plugin.DayBrightnessPercent);
            float cavernBrightness = darkSurroundings
                ? ReadBrightness(Plugin.FogCaveBrightnessPercent)
                : 0f;
            // Example: surface 20 plus cavern 50 gives 70, clamped to the range -100 to 300.
            float brightness = Mathf.Clamp(surfaceBrightness + cavernBrightness, -100f, 300f);
            // Returns early only when there is no net change and no cavern adjustment is pending.
            // Surface -50 with cavern +50 still adjusts fog.
            if (Mathf.Abs(brightness) <= 0.0001f
                && (!darkSurroundings || Mathf.Abs(cavernBrightness) <= 0.0001f))
            {
                return;
            }

            // Ambient light uses 90 percent of the combined percentage.
            Color adjustedAmbient = AdjustBrightnessColor(
                RenderSettings.ambientLight,
                brightness * 0.9f);
            RenderSettings.ambientLight = adjustedAmbient;
            if (darkSurroundings)
            {
                // Fog colour uses 80 percent of the cavern percentage only, not the combined
                // total.
                RenderSettings.fogColor = AdjustBrightnessColor(RenderSettings.fogColor, cavernBrightness * 0.8f);
                object sunFogValue = environmentSunFogColorField?.GetValue(environmentManager);
                if (sunFogValue is Color sunFog)
                {
                    // The sun fog colour uses the full cavern percentage. It is written back to
                    // the manager and also pushed to the shader global when the static id field
                    // holds an int.
                    Color adjustedSunFog = AdjustBrightnessColor(sunFog, cavernBrightness);
                    environmentSunFogColorField.SetValue(environmentManager, adjustedSunFog);
                    object shaderIdValue = environmentSunFogShaderIdField?.GetValue(null);
                    if (shaderIdValue is int shaderId)
                    {
                        Shader.SetGlobalColor(shaderId, adjustedSunFog);
                    }
                }
            }

            Light directionalLight = environmentDirectionalLightField?.GetValue(environmentManager) as Light;
            if (directionalLight && directionalLight)
            {
                // Multiplies the light's current intensity by the factor computed below for the
                // combined percentage.
                directionalLight.intensity *= DirectionalLightMultiplier(brightness);
            }

            // The static ambient shader id is read with a null target. The global colour is set
            // only when that read gives an int.
            object shaderIdObject = environmentAmbientShaderIdField?.GetValue(null);
            if (shaderIdObject is int ambientShaderId)
            {
                Shader.SetGlobalColor(ambientShaderId, adjustedAmbient);
            }
        }

        /// <summary>
        /// Binds manager members once, including static shader id fields. A null type leaves the
        /// flag unset so a later call can retry.
        /// </summary>
        private void EnsureEnvironmentReflection(Type environmentManagerType)
        {
            if (environmentReflectionReady || environmentManagerType == null) return;
            environmentReflectionReady = true;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.NonPublic | BindingFlags.Public;
            currentEnvironmentField = environmentManagerType.GetField("m_currentEnv", flags);
            environmentDirectionalLightField = environmentManagerType.GetField("m_dirLight", flags);
            environmentAmbientShaderIdField = environmentManagerType.GetField("s_ambientColor", flags);
            environmentSunFogColorField = environmentManagerType.GetField("m_sunFogColor", flags);
            environmentSunFogShaderIdField = environmentManagerType.GetField("s_sunFogColor", flags);
            environmentIsNightMethod = environmentManagerType.GetMethod("IsNight", flags, null, Type.EmptyTypes, null);
            environmentIsDayMethod = environmentManagerType.GetMethod("IsDay", flags, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// There is no ready flag, so this rebinds whenever the caller finds the name field
        /// unbound.
        /// </summary>
        private void EnsureEnvironmentSetupReflection(Type environmentType)
        {
            if (environmentType == null) return;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            environmentNameField = environmentType.GetField("m_name", flags);
            environmentAlwaysDarkField = environmentType.GetField("m_alwaysDark", flags);
        }

        /// <summary>
        /// Invokes a static parameterless method. A missing method, a non-bool result or an
        /// exception all give false.
        /// </summary>
        private static bool ReadEnvironmentFlag(MethodInfo method)
        {
            try
            {
                return method != null && CameraRuntimeAccess.Call(method, null) is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        private static float ReadBrightness(ConfigEntry<float> entry)
        {
            // A missing entry counts as 0 percent. Configured values are clamped to -100 to 300.
            return entry == null ? 0f : Mathf.Clamp(entry.Value, -100f, 300f);
        }

        /// <summary>
        /// Negative percentages scale RGB toward black. Positive ones lerp toward white by up to 90
        /// percent over the first 100 percent, then multiply by 0.75 for each further 100 percent.
        /// Example: r 0.2 at 200 percent lerps to 0.92 and multiplies by 1.75 to give 1.61. At -40
        /// percent, r becomes 0.12. Alpha is kept.
        /// </summary>
        private static Color AdjustBrightnessColor(Color source, float percent)
        {
            float clamped = Mathf.Clamp(percent, -100f, 300f);
            if (clamped < 0f)
            {
                float darkness = Mathf.Clamp01(1f + clamped / 100f);
                return new Color(source.r * darkness, source.g * darkness, source.b * darkness, source.a);
            }

            float amount = clamped / 100f;
            float lift = Mathf.Min(amount, 1f) * 0.9f;
            float extraMultiplier = 1f + Mathf.Max(0f, amount - 1f) * 0.75f;
            return new Color(
                Mathf.Lerp(source.r, 1f, lift) * extraMultiplier,
                Mathf.Lerp(source.g, 1f, lift) * extraMultiplier,
                Mathf.Lerp(source.b, 1f, lift) * extraMultiplier,
                source.a);
        }

        /// <summary>
        /// Example: 100 percent gives 2.25, -50 percent gives 0.5, and -100 percent gives 0.
        /// </summary>
        private static float DirectionalLightMultiplier(float percent)
        {
            float clamped = Mathf.Clamp(percent, -100f, 300f);
            if (clamped >= 0f) return 1f + clamped / 100f * 1.25f;
            return Mathf.Clamp01(1f + clamped / 100f);
        }

        /// <summary>
        /// Starts the leaf search from the collider's own transform.
        /// </summary>
        private bool AddLeavesForTouchedTree(
            Collider collider,
            Transform player,
            HashSet<Renderer> result)
        {
            return AddLeavesForTouchedTree(collider.transform, player, result);
        }

        /// <summary>
        /// Works on the whole tree under the vegetation root, or under source when no root is
        /// found. It returns false when that tree is not on the camera side or when none of its
        /// leaves touches an occlusion volume. Once one leaf touches, every safe leaf candidate in
        /// the tree is added.
        /// </summary>
        private bool AddLeavesForTouchedTree(
            Transform source,
            Transform player,
            HashSet<Renderer> result)
        {
            Transform vegetationRoot = FindVegetationRoot(source);
            if (!IsVegetationRootOnCameraSide(vegetationRoot ? vegetationRoot : source)) return false;

            Renderer[] renderers = GetCachedTreeRenderers(vegetationRoot ? vegetationRoot : source);
            bool touched = false;
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (IsVegetationRenderer(renderer) &&
                    IsLeafCullCandidate(renderer) &&
                    IsSafeCameraOccluder(renderer, player) &&
                    RendererTouchesAnyOcclusionVolume(renderer))
                {
                    touched = true;
                    break;
                }
            }

            // Without a touching leaf nothing is added, so the caller can fall back to its own
            // search.
            if (!touched) return false;

            // The second pass omits the occlusion test, so leaves that do not touch a volume are
            // culled with the rest of the tree.
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (IsVegetationRenderer(renderer) &&
                    IsLeafCullCandidate(renderer) &&
                    IsSafeCameraOccluder(renderer, player))
                {
                    result.Add(renderer);
                }
            }

            return true;
        }

        /// <summary>
        /// Expands a touched renderer to its visual group. Non-vegetation renderers and vegetation
        /// without a root are added alone. Leaves-only mode adds the tree's touching leaves, or
        /// just this renderer when it is a leaf. Otherwise every safe vegetation renderer in the
        /// tree is added with no occlusion test.
        /// </summary>
        private void AddTreeVisualGroup(
            Renderer touchedRenderer,
            Transform player,
            HashSet<Renderer> result)
        {
            if (!touchedRenderer) return;

            if (!IsVegetationRenderer(touchedRenderer))
            {
                result.Add(touchedRenderer);
                return;
            }

            if (UsesLeavesOnly())
            {
                // When no tree leaf touched an occlusion volume, the touched renderer is still
                // added if it is a leaf candidate itself.
                if (!AddLeavesForTouchedTree(
                        touchedRenderer.transform,
                        player,
                        result) &&
                    IsLeafCullCandidate(touchedRenderer))
                {
                    result.Add(touchedRenderer);
                }
                return;
            }

            Transform root = FindVegetationRoot(touchedRenderer.transform);
            if (!root)
            {
                result.Add(touchedRenderer);
                return;
            }

            Renderer[] renderers = GetCachedTreeRenderers(root);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer candidate = renderers[index];
                if (!IsVegetationRenderer(candidate) ||
                    !IsSafeCameraOccluder(candidate, player))
                {
                    continue;
                }

                result.Add(candidate);
            }
        }
    }
}
