/*
 * Keeps a third-person camera out of world geometry by testing a capsule that runs from a point
 * below the character's eye out to the camera. When that capsule overlaps something, the orbit is
 * shortened; once it is clear, the orbit grows back only gradually.
 * ConstrainCameraWithCustomCylinder drives each frame: it settles the orbit anchor and the
 * requested position, measures a safe distance (a sphere cast, refined by binary search over
 * HasCameraCylinderBlockingOverlap), lets the contact timeline and
 * UpdateCollisionDistanceReduction choose the final distance, and writes the retracted position
 * back through its ref parameter. State kept between frames lives in the cameraCylinder* fields
 * (contact history, last stable safe distance, clear timer, latched blocker) and is cleared when
 * the mode changes or a contact episode ends. Queries share the cameraCollisionOverlap,
 * advancedCameraHits and cameraCylinderOverlaps buffers, so each caller reads its results before
 * the next query overwrites them.
 */
#nullable disable
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Tests the lens sphere at the given position using the effective lens radius; the
        /// two-argument overload performs the actual query.
        /// </summary>
        private bool HasCameraCollisionSphereOverlap(Vector3 position)
        {
            return HasCameraCollisionSphereOverlap(position, GetEffectiveCameraLensRadius());
        }

        /// <summary>
        /// Reports whether a sphere at the position touches ground or roof geometry. It queries
        /// every layer while ignoring triggers, skips destroyed, ignored and water-surface
        /// colliders, and stops at the first collider that is either classified as ground or roof
        /// or has a horizontal surface near the lens. It returns false when nothing qualifies.
        /// </summary>
        private bool HasCameraGroundOrRoofOverlap(Vector3 position, float radius)
        {
            const int overlapMask = Physics.AllLayers;
            // The radius is floored at 0.01 so a zero or negative radius still queries a small
            // sphere. Results go into the shared cameraCollisionOverlap buffer, so the count is
            // capped at that buffer's length.
            int count = Physics.OverlapSphereNonAlloc(position, Mathf.Max(0.01f, radius), cameraCollisionOverlap, overlapMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = cameraCollisionOverlap[i];
                // !collider drops entries whose Unity object has been destroyed, and water
                // surfaces never count as ground here.
                if (!collider || ShouldIgnoreCameraCollider(collider) || IsWaterSurfaceCollider(collider))
                {
                    continue;
                }

                if (IsCameraGroundOrRoofCollider(collider) ||
                    HasHorizontalCameraSurfaceNearLens(collider, position, radius))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first structure collider overlapping a sphere at the path origin and marks
        /// it for debug drawing. Apart from the near-zero check, the direction is not used by the
        /// query; it only rejects an unusable direction. The blocker is null whenever the result is
        /// false.
        /// </summary>
        internal bool TryFindBlockingCameraPathOriginOverlap(Vector3 origin, Vector3 direction, float probeRadius, bool ignoreHorizontalStructuralSurfaces, out Collider blocker)
        {
            blocker = null;
            // A direction of length 0.01 or less (squared 0.0001) yields no blocker, even if
            // geometry overlaps the origin.
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            // The probe radius is floored at 0.01 so the overlap sphere never collapses to zero
            // size.
            float radius = Mathf.Max(0.01f, probeRadius);
            const int overlapMask = Physics.AllLayers;
            int count = Physics.OverlapSphereNonAlloc(origin, radius, cameraCollisionOverlap, overlapMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = cameraCollisionOverlap[i];
                // Only colliders classified as structure can block here; anything else overlapping
                // the origin is passed over.
                if (!collider || ShouldIgnoreCameraCollider(collider) || !IsStructureCollider(collider))
                {
                    continue;
                }

                // With the flag set, foundations, floors and roofs overlapping the origin are
                // skipped, so only other structure pieces can block.
                if (ignoreHorizontalStructuralSurfaces && IsFoundationFloorRoofCollider(collider))
                {
                    continue;
                }

                blocker = collider;
                MarkCameraColliderForDebug(collider, origin);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Per-frame constraint for the third-person camera. Every exit path either applies a
        /// cylinder result or clears the cylinder history. The probe collider is enabled only
        /// inside the try block, and the finally clause switches it off again on every path,
        /// including exceptions.
        /// </summary>
        internal void ConstrainCameraWithCustomCylinder(object gameCameraInstance, ref Vector3 cameraPosition, Quaternion cameraRotation)
        {
            // When the feature is off or no camera object is given, any distance reduction still
            // in effect is undone. First-person state goes through
            // FinishCollisionDistanceReductionForFirstPerson, and other active reductions are
            // restored. All history is then cleared, so a later re-enable starts fresh.
            if (!Plugin.CameraCylinderCollisionEnabled || gameCameraInstance == null)
            {
                if (firstPersonDistanceApplied || (gameCameraInstance != null && IsAtFirstPersonCameraDistance(gameCameraInstance)))
                {
                    FinishCollisionDistanceReductionForFirstPerson(gameCameraInstance);
                }
                else if (gameCameraInstance != null && (cameraCylinderRequestedOrbitReady || cameraCylinderContactHistoryReady || collisionDistanceReductionActive))
                {
                    RestoreCollisionDistanceReduction(gameCameraInstance, true);
                }

                // The probe collider is kept disabled outside the query block below.
                if (cameraCylinderProbeCollider)
                {
                    cameraCylinderProbeCollider.enabled = false;
                }

                debugCameraSweepReady = false;
                cameraCylinderContactHistoryReady = false;
                cameraCylinderRequestedOrbitReady = false;
                cameraCylinderCollisionLogActive = false;
                // -1 marks the clear timer as not running; later code tests for a negative value.
                cameraCylinderClearStartedAt = -1f;
                cameraCylinderStableSafeDistance = 0f;
                cameraCylinderLatchedBlocker = null;
                return;
            }

            // Falls back to the gameplay camera when the game camera object yields none. With
            // neither camera, the same reset as above runs, except that the restore is not gated
            // on active flags.
            Camera camera = GetCameraFromGameCamera(gameCameraInstance) ?? GetGameplayCamera();
            if (!camera)
            {
                if (firstPersonDistanceApplied || IsAtFirstPersonCameraDistance(gameCameraInstance))
                {
                    FinishCollisionDistanceReductionForFirstPerson(gameCameraInstance);
                }
                else
                {
                    RestoreCollisionDistanceReduction(gameCameraInstance, true);
                }

                if (cameraCylinderProbeCollider)
                {
                    cameraCylinderProbeCollider.enabled = false;
                }

                debugCameraSweepReady = false;
                cameraCylinderContactHistoryReady = false;
                cameraCylinderRequestedOrbitReady = false;
                cameraCylinderCollisionLogActive = false;
                cameraCylinderClearStartedAt = -1f;
                cameraCylinderStableSafeDistance = 0f;
                cameraCylinderLatchedBlocker = null;
                return;
            }

            // First person is handled at the eye; the cylinder collision does not apply there.
            if (IsAtFirstPersonCameraDistance(gameCameraInstance))
            {
                // Only the contact and orbit flags are cleared here; the stable safe distance,
                // clear timer and latched blocker are left as they are.
                FinishCollisionDistanceReductionForFirstPerson(gameCameraInstance);
                cameraCylinderCollisionLogActive = false;
                cameraCylinderContactHistoryReady = false;
                cameraCylinderRequestedOrbitReady = false;
                return;
            }

            // Without an eye position there is nothing to measure against, so history is dropped
            // but no distance restore is requested and cameraPosition is left unchanged.
            if (!TryGetCameraRenderEyePosition(gameCameraInstance, out Vector3 eyePosition))
            {
                debugCameraSweepReady = false;
                cameraCylinderContactHistoryReady = false;
                cameraCylinderRequestedOrbitReady = false;
                cameraCylinderCollisionLogActive = false;
                cameraCylinderClearStartedAt = -1f;
                cameraCylinderStableSafeDistance = 0f;
                cameraCylinderLatchedBlocker = null;
                return;
            }

            // Keep the orbit pivot on the character so the cylinder always covers the character.
            eyePosition = GetCameraRenderCharacterSideAnchor(gameCameraInstance, eyePosition);

            // Capture the character side for custom-direction collision before overwriting the output.
            Vector3 characterSideAnchor = eyePosition;

            // Test the native desired orbit first, rather than the currently damped camera.
            Vector3 requestedCameraPosition = cameraPosition;
            // Advanced mode needs all four conditions: camera improvements on, the advanced option
            // present and enabled, and the advanced ceiling state active.
            bool advancedActive = Plugin.CameraImprovementsEnabled &&
                                  Plugin.EnableAdvancedCamera != null &&
                                  Plugin.EnableAdvancedCamera.Value &&
                                  advancedCeilingActive;
            bool advancedHeightRadial = UsesAdvancedHeightCollision(advancedActive);
            // Switching between advanced and standard mode, or between radial and non-radial
            // height, changes how the orbit is built. Contact history measured under the old mode
            // is therefore discarded, and the new mode is remembered.
            if (advancedActive != cameraCylinderWasAdvanced ||
                advancedHeightRadial != cameraCylinderWasAdvancedHeightRadial)
            {
                cameraCylinderContactHistoryReady = false;
                cameraCylinderRequestedOrbitReady = false;
                cameraCylinderStableSafeDistance = 0f;
                cameraCylinderClearStartedAt = -1f;
                cameraCylinderLatchedBlocker = null;
                cameraCylinderCollisionLogActive = false;
                cameraCylinderWasAdvanced = advancedActive;
                cameraCylinderWasAdvancedHeightRadial = advancedHeightRadial;
            }

            // The advanced camera's requested orbit replaces the incoming position only if it was
            // recorded in this same frame for this same camera object; a stale or foreign value is
            // ignored.
            if (advancedActive &&
                advancedCameraRequestedOrbitFrame == Time.frameCount &&
                advancedCameraRequestedOrbitInstance == gameCameraInstance)
            {
                requestedCameraPosition = advancedCameraRequestedOrbitPosition;
            }

            // The orbit anchor is recomputed against the requested position. The flag passed is
            // true only in advanced mode without radial height collision.
            eyePosition = GetCameraCollisionOrbitAnchor(eyePosition, requestedCameraPosition, advancedActive && !advancedHeightRadial);

            Vector3 orbitOffset = requestedCameraPosition - eyePosition;
            float cameraDistance = orbitOffset.magnitude;
            // An orbit of 0.02 or shorter gives no usable direction. The distance is then taken
            // from the game's distance field or, when that reads 0.58 or less, from the captured
            // third-person distance for this camera or, failing that, from the last requested
            // orbit distance.
            if (cameraDistance <= 0.02f)
            {
                EnsureGameCameraReflection(gameCameraInstance.GetType());
                float nativeDistance = gameCameraDistanceField != null
                    ? ReadFloatField(gameCameraDistanceField, gameCameraInstance, 0f)
                    : 0f;
                if (nativeDistance <= 0.58f)
                {
                    if (requestedThirdPersonOrbitDistanceReady && requestedThirdPersonOrbitCameraInstance == gameCameraInstance)
                    {
                        nativeDistance = requestedThirdPersonOrbitDistance;
                    }
                    else if (cameraCylinderContactHistoryReady && cameraCylinderRequestedOrbitReady)
                    {
                        nativeDistance = cameraCylinderRequestedOrbitDistance;
                    }
                }

                // Rebuilds the orbit along the view's backward direction. Example in advanced
                // radial mode: native distance 5 is capped to 3. With the camera looking 30
                // degrees down, the backward vector's y is 0.5, so at 50% freedom the height
                // offset is 0.5 × 3 × 0.5 = 0.75. y is then zeroed and the direction normalized,
                // giving eye + 3 back + 0.75 up.
                if (nativeDistance > 0.58f)
                {
                    Vector3 rebuiltDirection = -(cameraRotation * Vector3.forward);
                    float rebuiltHeightOffset = 0f;
                    if (advancedActive)
                    {
                        nativeDistance = Mathf.Min(nativeDistance, 3f);
                        if (advancedHeightRadial)
                        {
                            float freedomFraction = Plugin.AdvancedCameraHeightFreedomPercent != null
                                ? Mathf.Clamp01(Plugin.AdvancedCameraHeightFreedomPercent.Value / 100f)
                                : DefaultShapeQueryInterval;
                            rebuiltHeightOffset = rebuiltDirection.y * nativeDistance * freedomFraction;
                        }

                        rebuiltDirection.y = 0f;
                    }
                    // Looking straight up or down leaves no horizontal part once y is zeroed, so
                    // world back is used instead of normalizing a zero vector.
                    if (rebuiltDirection.sqrMagnitude <= 0.0001f)
                    {
                        rebuiltDirection = Vector3.back;
                    }

                    rebuiltDirection.Normalize();
                    requestedCameraPosition = eyePosition + rebuiltDirection * nativeDistance + Vector3.up * rebuiltHeightOffset;
                    orbitOffset = requestedCameraPosition - eyePosition;
                    cameraDistance = orbitOffset.magnitude;
                }
                else
                {
                    // No distance can be rebuilt. Without contact history the method returns with
                    // cameraPosition unchanged; with history, the camera is held at the last
                    // stable safe distance along the view's backward direction.
                    if (cameraCylinderProbeCollider)
                    {
                        cameraCylinderProbeCollider.enabled = false;
                    }
                    debugCameraSweepReady = false;
                    if (!cameraCylinderContactHistoryReady)
                    {
                        cameraCylinderContactHistoryReady = false;
                        cameraCylinderRequestedOrbitReady = false;
                        cameraCylinderClearStartedAt = -1f;
                        cameraCylinderStableSafeDistance = 0f;
                        cameraCylinderLatchedBlocker = null;
                        return;
                    }

                    float restoredDistance = Mathf.Max(0f, cameraCylinderStableSafeDistance);
                    Vector3 restoredDirection = -(cameraRotation * Vector3.forward);
                    if (advancedActive && !advancedHeightRadial)
                    {
                        restoredDirection.y = 0f;
                    }

                    // Skipped when the backward direction has no horizontal part in advanced
                    // non-radial mode, or when the stored distance is 0.01 or less. In that case
                    // cameraPosition is left as given.
                    if (restoredDirection.sqrMagnitude > 0.0001f && restoredDistance > 0.01f)
                    {
                        cameraPosition = eyePosition + restoredDirection.normalized * restoredDistance;
                        SetCameraCollisionSafeOutput(cameraPosition);
                    }
                    return;
                }
            }

            // Create one camera direction on a character-sized capsule.
            if (!EnsureCameraCylinderProbe())
            {
                // Without a probe collider no cylinder test can run, so cameraPosition passes
                // through unchanged.
                debugCameraSweepReady = false;
                return;
            }

            cameraCylinderProbeCollider.enabled = true;
            try
            {
                // cameraDistance is above 0.02 here, either as measured or after the rebuild with
                // a distance above 0.58, so this division is defined.
                Vector3 direction = orbitOffset / cameraDistance;
                float radius = GetCameraCylinderRadius(camera);
                // The character tip is 0.7 below the character-side anchor along the camera's down
                // axis, and the segment runs from there towards the camera end.
                var characterTip = GetCameraCylinderCharacterTip(gameCameraInstance, characterSideAnchor, cameraRotation);
                GetCameraCylinderSegment(eyePosition, characterTip, direction, cameraDistance, out Vector3 requestedStart, out Vector3 requestedEnd);

                // Last frame's contact history decides whether the widened hold probe and the
                // safety check below run.
                bool wasCollidingLastFrame = cameraCylinderContactHistoryReady;

                // Distance Reduction: if an overlap is active, use stable shrink; if clear, restore to the requested distance.
                EnsureGameCameraReflection(gameCameraInstance.GetType());
                // The game's own distance field is preferred over the measured orbit length. It is
                // stored only when above 0.58, so a smaller reading never overwrites the value
                // that the collapsed-orbit branch above reads back.
                float requestedOrbitDistance = gameCameraDistanceField != null
                    ? ReadFloatField(gameCameraDistanceField, gameCameraInstance, cameraDistance)
                    : cameraDistance;
                if (requestedOrbitDistance > 0.58f)
                {
                    cameraCylinderRequestedOrbitDistance = requestedOrbitDistance;
                    cameraCylinderRequestedOrbitReady = true;
                }

                // Same radius as the debug-drawn cylinder; only the hold probe adds a margin on
                // top of it.
                float ownerProbeRadius = radius;
                // A slightly wider probe keeps an existing contact held while the camera sits near the surface.
                float contactHoldMargin = Mathf.Clamp(radius * 0.15f, CameraLensSkin, 0.3f);

                bool widenedProbeStillBlocked = false;
                Collider latchedBlocker = null;
                if (wasCollidingLastFrame)
                {
                    // widenedProbeStillBlocked is set true here when the widened probe still finds a
                    // blocker. That keeps the clear timer off and counts as contact for Select
                    // below.
                    if ((widenedProbeStillBlocked = HasCameraCylinderBlockingOverlap(requestedStart, requestedEnd, radius + contactHoldMargin, camera, out latchedBlocker)))
                    {
                        // Contact is held, so the clear timer stops, and the latched blocker is
                        // replaced only when the query named a collider.
                        cameraCylinderClearStartedAt = -1f;
                        if (latchedBlocker) cameraCylinderLatchedBlocker = latchedBlocker;
                    }

                    // The timer starts on the first frame the widened probe finds nothing, and it
                    // keeps that start time on later clear frames.
                    if (!widenedProbeStillBlocked && cameraCylinderClearStartedAt < 0f)
                    {
                        cameraCylinderClearStartedAt = Time.unscaledTime;
                    }
                }

                // Defaults to the full distance; only a blocked requested cylinder triggers the
                // search for a shorter one.
                float requestedSafeDistance = cameraDistance;
                bool requestedBlocked = HasCameraCylinderBlockingOverlap(requestedStart, requestedEnd, ownerProbeRadius, camera, out Collider blocker);
                if (requestedBlocked)
                {
                    // A block at the plain radius also stops the clear timer, even when the
                    // widened probe found nothing.
                    cameraCylinderClearStartedAt = -1f;
                }

                if (requestedBlocked)
                {
                    requestedSafeDistance = FindCameraCylinderSafeDistance(
                        eyePosition,
                        characterTip,
                        direction,
                        cameraDistance,
                        ownerProbeRadius,
                        camera,
                        out blocker);
                }

                // Let the contact timeline choose between the measured and the previous safe distance.
                Vector3 ownerCylinderCharacterTip;
                // The contact timeline is keyed on the player's rendered position when a local
                // player exists. Otherwise it uses the character-side anchor captured before the
                // orbit anchor was applied.
                bool hasLocalPlayer = TryGetLocalPlayer(out Transform ownerCylinderPlayer);
                ownerCylinderCharacterTip = hasLocalPlayer
                    ? GetCameraRenderedPlayerPosition(gameCameraInstance, ownerCylinderPlayer)
                    : characterSideAnchor;
                // Select receives the contact position and the view's backward direction as keys,
                // the freshly measured and previous stable distances, last frame's contact and
                // this frame's contact (plain or widened). It returns the distance used from here
                // on.
                requestedSafeDistance = outdoorCylinderContactDistance.Select(
                    ContactVector(ownerCylinderCharacterTip),
                    ContactVector(-(cameraRotation * Vector3.forward)),
                    requestedSafeDistance,
                    cameraCylinderStableSafeDistance,
                    wasCollidingLastFrame,
                    requestedBlocked || widenedProbeStillBlocked);

                // A collider hidden along the same direction at the previous
                // safe distance is a stronger signal than a ring-only sample.
                if (wasCollidingLastFrame && requestedSafeDistance > 0f)
                {
                    // The safety check never reaches past the current orbit. Example: a stable
                    // distance of 2.4 and an orbit of 4 give a segment of 2.4.
                    float safetySegment = Mathf.Min(cameraCylinderStableSafeDistance, cameraDistance);
                    // Only when the requested cylinder was clear: a block at the previous safe
                    // distance means a collider the full-length test missed. The segment is then
                    // shortened by search, and the blocker it reports is kept.
                    if (!requestedBlocked && safetySegment > 0.01f &&
                        IsCameraCylinderDistanceBlocked(eyePosition, characterTip, direction, safetySegment,
                            ownerProbeRadius, camera, out Collider heldCollider))
                    {
                        if (heldCollider)
                            blocker = heldCollider;
                        safetySegment = FindCameraCylinderSafeDistance(eyePosition, characterTip, direction, safetySegment,
                            ownerProbeRadius, camera, out Collider safetyBlocker);
                        if (safetyBlocker)
                            blocker = safetyBlocker;
                    }

                    // Growth is rate-limited to one recovery step per frame above the safe
                    // segment. Example: segment 2.4, recovery speed 3 and a 0.02 s frame give a
                    // cap of 2.46.
                    if (requestedSafeDistance > safetySegment)
                        requestedSafeDistance = Mathf.Min(requestedSafeDistance, safetySegment + GetCameraCollisionRecoveryStep());
                    // While the hold probe still touches, the clear timer isn't running, or less
                    // than CameraCylinderClearDelay has passed since it started, the distance
                    // cannot grow past the safe segment at all.
                    if (!requestedBlocked && (widenedProbeStillBlocked || cameraCylinderClearStartedAt < 0f ||
                        Time.unscaledTime - cameraCylinderClearStartedAt < CameraCylinderClearDelay))
                        requestedSafeDistance = Mathf.Min(requestedSafeDistance, safetySegment);
                }

                // Keeps the chosen distance within zero and the current orbit length, whatever
                // Select or the recovery cap produced.
                requestedSafeDistance = Mathf.Clamp(requestedSafeDistance, 0f, cameraDistance);

                // Recompute the safe segment from the final distance.
                GetCameraCylinderSegment(eyePosition, characterTip, direction, requestedSafeDistance, out Vector3 safeStart, out _);

                // Recovery trace: only when active contact or the safety check produced a positive value.
                Collider recoveryBlocker = null;
                // Runs when there is contact now or last frame, or the distance is already
                // shortened, and the distance is above 0.01. If the cylinder at the chosen
                // distance is blocked, a fresh search replaces the distance and the blocker, and
                // the safe segment is rebuilt.
                if ((requestedBlocked || wasCollidingLastFrame || requestedSafeDistance < cameraDistance - 0.0001f) &&
                    requestedSafeDistance > 0.01f &&
                    IsCameraCylinderDistanceBlocked(eyePosition, characterTip, direction, requestedSafeDistance,
                        ownerProbeRadius, camera, out recoveryBlocker))
                {
                    if (recoveryBlocker)
                        blocker = recoveryBlocker;
                    requestedSafeDistance = FindCameraCylinderSafeDistance(eyePosition, characterTip, direction, requestedSafeDistance,
                        ownerProbeRadius, camera, out Collider recoveryHit);
                    if (recoveryHit)
                        blocker = recoveryHit;
                    GetCameraCylinderSegment(eyePosition, characterTip, direction, requestedSafeDistance, out safeStart, out _);
                }

                // requestedBlocked and blocker are passed by ref and may be changed here, so the code
                // below uses this call's values.
                float selectedSafeDistance = UpdateCollisionDistanceReduction(
                    gameCameraInstance,
                    eyePosition,
                    characterTip,
                    direction,
                    cameraDistance,
                    requestedSafeDistance,
                    ownerProbeRadius,
                    camera,
                    ref requestedBlocked,
                    ref blocker);

                // The selected segment is used only for the debug drawing below.
                GetCameraCylinderSegment(eyePosition, characterTip, direction, selectedSafeDistance, out Vector3 selectedStart, out Vector3 selectedEnd);
                // Any current or previous contact, or a distance more than 0.01 below the orbit,
                // routes the camera through the retracted orbit; otherwise the requested position
                // passes through unchanged.
                bool collisionHandled = requestedBlocked || wasCollidingLastFrame ||
                    selectedSafeDistance < cameraDistance - 0.01f;
                cameraPosition = collisionHandled
                    ? RetractCameraCollisionOrbit(eyePosition, requestedCameraPosition, selectedSafeDistance)
                    : requestedCameraPosition;

                if (collisionHandled)
                {
                    // The collision is recorded only when something shortens the camera now, not
                    // on a frame that merely holds a past contact at full length.
                    if (requestedBlocked || selectedSafeDistance < cameraDistance - 0.01f)
                    {
                        RecordCameraCollision(eyePosition, requestedCameraPosition, cameraPosition);
                    }

                    // The entry message is logged once per contact episode; the flag is cleared
                    // when the episode ends.
                    if (requestedBlocked && !cameraCylinderCollisionLogActive)
                    {
                        Plugin.Debug("Custom camera cylinder entered collision; tracking the current camera direction on the character side. Blocker: " + (blocker ? ColliderDescription(blocker) : "unknown"));
                        cameraCylinderCollisionLogActive = true;
                    }

                    if (blocker) cameraCylinderLatchedBlocker = blocker;
                    // The stored distance becomes next frame's previous safe distance for Select
                    // and for the safety segment.
                    cameraCylinderStableSafeDistance = selectedSafeDistance;
                    cameraCylinderContactHistoryReady = true;
                    SetCameraCollisionSafeOutput(cameraPosition);

                    MarkCustomCameraCylinderDebug(selectedStart, selectedEnd, cameraPosition, radius, true);
                    if (blocker)
                    {
                        // The debug marker sits on the point of the blocker's bounds nearest the
                        // final camera position.
                        MarkCameraColliderForDebug(blocker, blocker.bounds.ClosestPoint(cameraPosition));
                    }

                    // Recovery is complete when there is no block, no hold, and the distance is
                    // within 0.01 of the full orbit. The episode's history is then dropped; this
                    // frame's output was already written above.
                    if (!requestedBlocked && !widenedProbeStillBlocked &&
                        selectedSafeDistance >= cameraDistance - 0.01f)
                    {
                        cameraCylinderContactHistoryReady = false;
                        cameraCylinderRequestedOrbitReady = false;
                        cameraCylinderClearStartedAt = -1f;
                        cameraCylinderStableSafeDistance = 0f;
                        cameraCylinderLatchedBlocker = null;
                        cameraCylinderCollisionLogActive = false;
                        Plugin.Debug("Custom camera cylinder completed its gradual collision recovery.");
                    }
                }
                else
                {
                    // No contact at all, so history is cleared and the requested cylinder is drawn
                    // as free.
                    cameraCylinderContactHistoryReady = false;
                    cameraCylinderRequestedOrbitReady = false;
                    cameraCylinderCollisionLogActive = false;
                    cameraCylinderClearStartedAt = -1f;
                    cameraCylinderStableSafeDistance = 0f;
                    cameraCylinderLatchedBlocker = null;
                    MarkCustomCameraCylinderDebug(requestedStart, requestedEnd, requestedCameraPosition, radius, false);
                }
            }
            finally
            {
                // Runs on every exit from the try block so the probe never stays enabled between
                // frames.
                if (cameraCylinderProbeCollider)
                {
                    cameraCylinderProbeCollider.enabled = false;
                }
            }
        }

        /// <summary>
        /// Returns false, touching nothing, unless the camera sits at first-person distance.
        /// Otherwise it moves the camera to the eye when an eye position is available, records the
        /// player's presentation offset, clears contact history and returns true even when no eye
        /// position was found.
        /// </summary>
        internal bool ConstrainFirstPersonCameraAtEye(object gameCameraInstance, ref Vector3 cameraPosition)
        {
            if (!IsAtFirstPersonCameraDistance(gameCameraInstance))
            {
                return false;
            }

            if (TryGetCameraRenderEyePosition(gameCameraInstance, out Vector3 eyePosition))
            {
                cameraPosition = eyePosition;
            }

            if (TryGetLocalPlayer(out Transform player))
            {
                // The offset between the rendered player position and the player transform.
                firstPersonPresentationRootOffset = GetCameraRenderedPlayerPosition(gameCameraInstance, player) - player.position;
            }

            cameraCylinderContactHistoryReady = false;
            cameraCylinderCollisionLogActive = false;
            cameraCylinderClearStartedAt = -1f;
            cameraCylinderStableSafeDistance = 0f;
            cameraCylinderLatchedBlocker = null;
            return true;
        }

        /// <summary>
        /// Records the last real third-person orbit distance for one camera object. A scroll this
        /// frame that would reach the minimum clears the record instead. Example: start 2, scroll
        /// amount 1.5, sensitivity 1 and minimum 0.5 give 0.5, which is at or below 0.51, so the
        /// distance is cleared.
        /// </summary>
        internal void CaptureRequestedThirdPersonOrbitDistance(object gameCameraInstance)
        {
            if (gameCameraInstance == null) return;

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            // Both distance fields are needed; without them nothing is captured or cleared.
            if (gameCameraDistanceField == null || gameCameraMinDistanceField == null) return;

            // A different camera object resets the capture so a distance from one camera never
            // serves another.
            if (requestedThirdPersonOrbitCameraInstance != gameCameraInstance)
            {
                requestedThirdPersonOrbitCameraInstance = gameCameraInstance;
                requestedThirdPersonOrbitDistance = 0f;
                requestedThirdPersonOrbitDistanceReady = false;
            }

            float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f);
            if (firstPersonScrollRequested &&
                firstPersonScrollFrame == Time.frameCount &&
                firstPersonScrollStartDistance > minimumDistance + 0.01f)
            {
                float requestedDistanceAfterScroll = firstPersonScrollStartDistance -
                    (firstPersonScrollAmount * Mathf.Max(0.01f, ReadFloatField(gameCameraZoomSensitivityField, gameCameraInstance, 1f)));
                if (requestedDistanceAfterScroll <= minimumDistance + 0.01f)
                {
                    requestedThirdPersonOrbitDistance = 0f;
                    requestedThirdPersonOrbitDistanceReady = false;
                    return;
                }
            }

            // While the first-person distance is applied, the previous capture is kept untouched.
            if (firstPersonDistanceApplied)
            {
                return;
            }

            // NaN as the default marks an unreadable field. Only finite values more than
            // CameraLensSkin above the minimum are captured; anything else leaves the previous
            // capture in place.
            float requestedDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, float.NaN);
            if (!float.IsNaN(requestedDistance) &&
                !float.IsInfinity(requestedDistance) &&
                requestedDistance > minimumDistance + CameraLensSkin)
            {
                requestedThirdPersonOrbitDistance = requestedDistance;
                requestedThirdPersonOrbitDistanceReady = true;
            }
        }

        /// <summary>
        /// Decides first person in a fixed order. Missing fields fall back to the applied flag, and
        /// a distance above 1 (or an unreadable one, read as infinity) is third person. An applied
        /// first-person distance is first person, and a captured third-person distance above the
        /// minimum for this camera is third person. Otherwise the result is first person only with
        /// the minimum override applied, the distance within 0.05 of the minimum and no contact
        /// history.
        /// </summary>
        private bool IsAtFirstPersonCameraDistance(object gameCameraInstance)
        {
            if (gameCameraInstance == null)
            {
                return false;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            if (gameCameraDistanceField == null || gameCameraMinDistanceField == null)
            {
                return firstPersonDistanceApplied;
            }

            float cameraDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, float.PositiveInfinity);
            float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f);

            // Example: distance 0.9 with minimum 0.5 passes this test and goes on to the later
            // checks; 1.2 returns false here.
            if (cameraDistance > 1f)
            {
                return false;
            }

            if (firstPersonDistanceApplied)
            {
                return true;
            }

            if (requestedThirdPersonOrbitDistanceReady &&
                requestedThirdPersonOrbitCameraInstance == gameCameraInstance &&
                requestedThirdPersonOrbitDistance > minimumDistance + CameraLensSkin)
            {
                return false;
            }

            // The game's own minimum (first person unavailable, so no 0.5 override) is third person.
            return firstPersonMinimumDistanceOverrideApplied
                && cameraDistance <= minimumDistance + 0.05f && !cameraCylinderContactHistoryReady;
        }

        /// <summary>
        /// The point is 0.7 down along the camera's own down axis, so it tilts with pitch; for a
        /// level camera it lies 0.7 straight below.
        /// </summary>
        private Vector3 GetCameraCylinderCharacterTip(object gameCameraInstance, Vector3 eyePosition, Quaternion cameraRotation)
        {
            return eyePosition + cameraRotation * new Vector3(0f, -0.7f, 0f);
        }

        /// <summary>
        /// Speed times unscaled frame time, with the frame time clamped to
        /// CameraCollisionRecoveryMaxFrameTime so a long hitch cannot release a large jump in one
        /// frame.
        /// </summary>
        private static float GetCameraCollisionRecoveryStep()
        {
            float deltaTime = Mathf.Clamp(Time.unscaledDeltaTime, 0f, CameraCollisionRecoveryMaxFrameTime);
            return GetCameraCollisionRecoverySpeed() * deltaTime;
        }

        private static float GetCameraCollisionRecoverySpeed()
        {
            return RuntimeOptions.RecoverySpeed;
        }

        /// <summary>
        /// Stores the collision-safe camera position as the smoothing reference
        /// and, unless the current frame's start position is already captured,
        /// as the last camera output.
        /// </summary>
        private void SetCameraCollisionSafeOutput(Vector3 safePosition)
        {
            // The safe position becomes the smoothing reference, and the frame is flagged as
            // having collided.
            smoothedCameraPosition = safePosition;
            cameraPositionHistoryReady = true;
            cameraCollisionDetectedThisUpdate = true;

            if (cameraPositionFrameStartReady &&
                cameraPositionFrameStartFrame == Time.frameCount)
            {
                return;
            }

            lastCameraPositionOutput = safePosition;
        }

        /// <summary>
        /// Creates the sweep segment from the character tip towards the camera
        /// at the given distance along the orbit direction. The start is pulled
        /// back so it never lies beyond the camera end.
        /// </summary>
        private static void GetCameraCylinderSegment(Vector3 eyePosition, Vector3 characterTip, Vector3 direction,
            float cameraDistance, out Vector3 start, out Vector3 end)
        {
            float distance = Mathf.Max(0f, cameraDistance);

            // maximumRisePastTip is 0 and the Min keeps it 0, so the end lands exactly at the
            // given distance along direction from the eye.
            float maximumRisePastTip = 0f;
            maximumRisePastTip = Mathf.Min(maximumRisePastTip, Mathf.Max(0f, distance - 0.05f));

            end = eyePosition + direction * (distance - maximumRisePastTip);

            start = characterTip;
            // Example: distance 1 with the tip projecting 1.2 along the axis gives a clearance of
            // 0.95, so the start moves back by 0.25 and sits 0.05 short of the end. For distances
            // of 0.05 or less the start is pulled back to the eye's plane.
            float cameraAxisAtCharacterTip = Vector3.Dot(start - eyePosition, direction);
            float minimumClearanceFromEye = Mathf.Max(0f, distance - maximumRisePastTip - 0.05f);
            if (cameraAxisAtCharacterTip > minimumClearanceFromEye)
                start = start - direction * (cameraAxisAtCharacterTip - minimumClearanceFromEye);
        }

        /// <summary>
        /// Find the largest cylinder distance that still accepts the current
        /// direction. A direct sphere cast is tried first; otherwise a binary
        /// search over the cylinder overlap test is used.
        /// </summary>
        private float FindCameraCylinderSafeDistance(
            Vector3 eyePosition,
            Vector3 characterTip,
            Vector3 direction,
            float maximumDistance,
            float radius,
            Camera camera,
            out Collider blocker)
        {
            // The blocker stays null when no tested distance was blocked.
            blocker = null;
            // The cast-based contact is tried first; the binary search below runs only when the
            // cast finds no usable hit.
            if (TryFindCameraCylinderCharacterSideContact(eyePosition, characterTip, direction,
                maximumDistance, radius, camera, out float contactDistance, out Collider contactBlocker))
            {
                blocker = contactBlocker;
                return contactDistance;
            }

            float safe = 0f;
            float @unsafe = Mathf.Max(0f, maximumDistance);
            // Twenty halvings; safe is assumed clear at 0, and unsafe starts at the maximum
            // without testing it. Example: a maximum of 4 narrows to about 4 / 2^20, roughly
            // 0.000004.
            for (int iteration = 0; iteration < 20; iteration++)
            {
                float candidate = (safe + @unsafe) * 0.5f;
                if (IsCameraCylinderDistanceBlocked(eyePosition, characterTip, direction,
                    candidate, radius, camera, out Collider candidateBlocker))
                {
                    @unsafe = candidate;
                    // The reported blocker is the collider from the last blocked candidate that
                    // named one.
                    if (candidateBlocker)
                        blocker = candidateBlocker;
                }
                else
                {
                    safe = candidate;
                }
            }

            // The result steps back CameraCylinderSafetySkin from the last clear candidate,
            // clamped at zero.
            return Mathf.Max(0f, safe - CameraCylinderSafetySkin);
        }

        /// <summary>
        /// Evaluate a specific camera distance by constructing its individual
        /// camera-positioned cylinder from the requested eye to actual character.
        /// </summary>
        private bool IsCameraCylinderDistanceBlocked(
            Vector3 eyePosition,
            Vector3 characterTip,
            Vector3 direction,
            float distance,
            float radius,
            Camera camera,
            out Collider blocker)
        {
            GetCameraCylinderSegment(eyePosition, characterTip, direction, distance,
                out Vector3 start, out Vector3 end);
            return HasCameraCylinderBlockingOverlap(start, end, radius, camera, out blocker);
        }

        /// <summary>
        /// Cast a sphere along the sweep segment from the character side towards
        /// the camera end, step back from the first hit and verify the resulting
        /// distance with the cylinder overlap test.
        /// </summary>
        private bool TryFindCameraCylinderCharacterSideContact(
            Vector3 eyePosition,
            Vector3 characterTip,
            Vector3 orbitDirection,
            float maximumDistance,
            float radius,
            Camera camera,
            out float safeDistance,
            out Collider blocker)
        {
            // Starts at the maximum; the caller reads it only when the method returns true.
            safeDistance = Mathf.Max(0f, maximumDistance);
            blocker = null;

            GetCameraCylinderSegment(eyePosition, characterTip, orbitDirection, maximumDistance,
                out Vector3 sweepStart, out Vector3 sweepEnd);
            Vector3 remaining = sweepEnd - sweepStart;
            float distance = remaining.magnitude;
            // A sweep of 0.02 or less, or a radius of 0.005 or less, gives no cast, so the caller
            // falls back to its binary search.
            if (distance <= 0.02f || radius <= 0.005f)
                return false;

            // Uses the camera collision mask rather than all layers, ignoring triggers.
            const int queryMask = Plugin.CameraCollisionMask;
            int hitCount = Physics.SphereCastNonAlloc(sweepStart, radius, remaining / distance,
                advancedCameraHits, distance, queryMask, QueryTriggerInteraction.Ignore);
            if (hitCount <= 0)
                return false;

            // Keeps the nearest hit among colliders that aren't the probe, the occlusion cylinder,
            // a shape collider or an ignored collider.
            float firstHitDistance = float.PositiveInfinity;
            Collider firstCollider = null;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = advancedCameraHits[i];
                Collider collider = hit.collider;
                if (!collider || collider == cameraCylinderProbeCollider || collider == occlusionCylinderCollider ||
                    shapeColliders.Contains(collider) || ShouldIgnoreCameraCollider(collider) ||
                    hit.distance >= firstHitDistance)
                {
                    continue;
                }

                // Skip a starting contact that the sweep is already moving away from.
                if (hit.distance <= 0.001f &&
                    IsInitialCameraContactDeparting(collider, sweepStart,
                        remaining / distance, distance, radius))
                {
                    continue;
                }

                // Each accepted hit is nearer than any earlier one, because farther or equal hits
                // were skipped above.
                firstHitDistance = hit.distance;
                firstCollider = collider;
            }

            if (!firstCollider || float.IsInfinity(firstHitDistance))
                return false;

            // The sphere centre stops short of the hit by CameraCylinderSafetySkin or by radius ×
            // CameraLensSkin, whichever is larger. Example: a hit at 1.8 with a 0.05 back-off
            // leaves 1.75, clamped to the sweep length.
            float centerTravelBeforeBlocker = Mathf.Max(CameraCylinderSafetySkin,
                radius * CameraLensSkin);
            float sweepReachableDistance = Mathf.Clamp(firstHitDistance - centerTravelBeforeBlocker,
                0f, distance);
            Vector3 sweepReachableCenter = sweepStart + (remaining / distance) * sweepReachableDistance;

            float structuralClearance = 0f;

            // The reachable centre is projected onto the orbit axis from the eye to turn a sweep
            // distance into an orbit distance. structuralClearance adds nothing.
            safeDistance = Mathf.Clamp(Vector3.Dot(sweepReachableCenter - eyePosition,
                orbitDirection) + structuralClearance, 0f, maximumDistance);
            GetCameraCylinderSegment(eyePosition, characterTip, orbitDirection, safeDistance,
                out Vector3 start, out Vector3 end);
            if (HasCameraCylinderBlockingOverlap(start, end, radius, camera, out Collider resolvedCollider))
            {
                // The estimate can still overlap; refine with a binary search
                // instead of accepting an occupied result.
                float safeInterval = 0f;
                float unsafeInterval = safeDistance;
                // Sixteen halvings between 0 and the estimate. The reported blocker prefers the
                // last collider found by the search and otherwise the cast's first hit.
                for (int iteration = 0; iteration < 16; iteration++)
                {
                    float midpoint = (safeInterval + unsafeInterval) * 0.5f;
                    GetCameraCylinderSegment(eyePosition, characterTip, orbitDirection, midpoint,
                        out Vector3 midpointStart, out Vector3 midpointEnd);
                    if (HasCameraCylinderBlockingOverlap(midpointStart, midpointEnd, radius, camera,
                        out Collider midpointCollider))
                    {
                        unsafeInterval = midpoint;
                        if (midpointCollider)
                            resolvedCollider = midpointCollider;
                    }
                    else
                    {
                        safeInterval = midpoint;
                    }
                }

                safeDistance = Mathf.Max(0f, safeInterval - CameraCylinderSafetySkin);
                blocker = resolvedCollider ? resolvedCollider : firstCollider;
            }
            else
            {
                blocker = firstCollider;
            }

            return true;
        }

        private static float GetCameraCylinderRadius(Camera camera)
        {
            return fixedCameraCylinderRadius;
        }

        /// <summary>
        /// Max(0.05, 0.3) is 0.3, so the radius is 0.15; the outer Max keeps it above zero.
        /// </summary>
        private static float CalculateFixedCameraCylinderRadius()
        {
            float diameter = Mathf.Max(0.05f, 0.3f);
            return Mathf.Max(0.00001f, diameter * 0.5f);
        }

        /// <summary>
        /// Confirms a solid overlap along the segment in stages. A capsule overlap gathers
        /// candidates, then a start-sphere overlap and, when concave meshes are present, a sphere
        /// cast add evidence. The posed probe collider checks each remaining candidate with
        /// ComputePenetration. It returns at the first confirmed blocker and reuses the shared
        /// cameraCollisionOverlap and advancedCameraHits buffers.
        /// </summary>
        private bool HasCameraCylinderBlockingOverlap(Vector3 start, Vector3 end, float configuredRadius, Camera camera, out Collider blocker)
        {
            blocker = null;
            Vector3 segment = end - start;
            float segmentMagnitude = segment.magnitude;
            // A segment of 0.001 or shorter has no direction and is reported clear.
            if (segmentMagnitude <= 0.001f)
            {
                return false;
            }

            if (configuredRadius <= 0.0001f || !EnsureCameraCylinderProbe())
            {
                return false;
            }

            Vector3 direction = segment / segmentMagnitude;
            const int collisionMask = Plugin.CameraCollisionMask;
            int capsuleCount = Physics.OverlapCapsuleNonAlloc(start, end, configuredRadius,
                cameraCylinderOverlaps, collisionMask, QueryTriggerInteraction.Ignore);
            // If the buffer was filled completely, treat the query as blocking
            // rather than trusting a possibly truncated result.
            Collider[] capsuleColliders = cameraCylinderOverlaps;
            if (capsuleCount >= cameraCylinderOverlaps.Length)
            {
                // The first collider that isn't excluded is reported. If every entry is excluded,
                // the query still counts as blocked, with a null blocker.
                for (int i = 0; i < capsuleCount; i++)
                {
                    Collider collider = capsuleColliders[i];
                    if (collider && collider != cameraCylinderProbeCollider && collider != occlusionCylinderCollider &&
                        !shapeColliders.Contains(collider) && !ShouldIgnoreCameraCollider(collider))
                    {
                        blocker = collider;
                        return true;
                    }
                }
                return true;
            }

            if (capsuleCount == 0)
            {
                return false;
            }

            // Finds whether any relevant concave mesh is among the candidates; only then is the
            // sphere cast below needed.
            bool hasNonConvexMesh = false;
            for (int i = 0; i < capsuleCount; i++)
            {
                Collider collider = capsuleColliders[i];
                if (collider is MeshCollider meshCollider && !meshCollider.convex &&
                    collider != cameraCylinderProbeCollider && collider != occlusionCylinderCollider &&
                    !shapeColliders.Contains(collider) && !ShouldIgnoreCameraCollider(collider))
                {
                    hasNonConvexMesh = true;
                    break;
                }
            }

            // One overlap query at the start and, for concave meshes, one sphere
            // cast along the segment; ComputePenetration below proves analytic
            // candidates as actual solid overlaps.
            int sweepHitCount = 0;
            int startOverlapCount = UnityEngine.Physics.OverlapSphereNonAlloc(start, configuredRadius,
                cameraCollisionOverlap, collisionMask, QueryTriggerInteraction.Ignore);
            if (hasNonConvexMesh)
            {
                sweepHitCount = Physics.SphereCastNonAlloc(start, configuredRadius, direction,
                    advancedCameraHits, segmentMagnitude, collisionMask, QueryTriggerInteraction.Ignore);
            }

            // The probe is posed as the query capsule: centred on the segment, oriented from the
            // direction and camera, and scaled to twice the radius across and the segment length
            // along. Example: radius 0.15 and length 3 give a scale of (0.3, 3, 0.3).
            Transform capsuleTransform = cameraCylinderProbeCollider.transform;
            Vector3 center = (start + end) * 0.5f;
            Quaternion rotation = GetCameraCylinderRotation(direction, camera);
            capsuleTransform.SetPositionAndRotation(center, rotation);
            capsuleTransform.localScale = new Vector3(configuredRadius * 2f, segmentMagnitude, configuredRadius * 2f);

            for (int i = 0; i < capsuleCount; i++)
            {
                Collider candidate = capsuleColliders[i];
                if (!candidate || candidate == cameraCylinderProbeCollider || candidate == occlusionCylinderCollider ||
                    shapeColliders.Contains(candidate) || ShouldIgnoreCameraCollider(candidate))
                {
                    continue;
                }

                // A candidate already touching the start is skipped when the
                // sweep is moving away from it.
                bool candidateOverlapsStart = false;
                // Linear search of the start overlap results for this candidate.
                for (int j = 0; j < startOverlapCount; j++)
                {
                    if (cameraCollisionOverlap[j] == candidate)
                    {
                        candidateOverlapsStart = true;
                        break;
                    }
                }

                if (candidateOverlapsStart &&
                    IsInitialCameraContactDeparting(candidate, start, direction, segmentMagnitude, configuredRadius))
                {
                    continue;
                }

                // Keep the latched collider as the blocker while contact history is active.
                if (cameraCylinderContactHistoryReady && candidate == cameraCylinderLatchedBlocker)
                {
                    // The latched collider counts as blocking without a penetration test, which
                    // keeps the same blocker across frames while contact lasts.
                    blocker = candidate;
                    return true;
                }

                if (candidate is MeshCollider mesh && !mesh.convex)
                {
                    // A concave mesh counts as blocking only when the sphere
                    // cast or the start overlap also reported it.
                    bool meshIntersection = false;
                    for (int j = 0; !meshIntersection && j < sweepHitCount; j++)
                    {
                        meshIntersection = advancedCameraHits[j].collider == candidate;
                    }

                    for (int j = 0; !meshIntersection && j < startOverlapCount; j++)
                    {
                        meshIntersection = cameraCollisionOverlap[j] == candidate;
                    }

                    if (meshIntersection)
                    {
                        blocker = candidate;
                        return true;
                    }

                    continue;
                }

                // Every other candidate must penetrate the posed probe at the candidate's current
                // pose; capsule overlaps that don't actually penetrate are passed over.
                if (Physics.ComputePenetration(cameraCylinderProbeCollider, center, rotation,
                    candidate, candidate.transform.position, candidate.transform.rotation,
                    out _, out _))
                {
                    blocker = candidate;
                    return true;
                }
            }

            // No candidate survived the filters and tests, so the segment is clear.
            return false;
        }
    }
}
