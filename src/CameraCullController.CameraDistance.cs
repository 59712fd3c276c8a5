/*
 * Drives the game camera's distance fields through reflection: it swaps in configured maximum and
 * first-person minimum distances and restores the saved originals, eases the distance field toward
 * the player's zoom target each frame, and turns a stable camera-side collision into a shortened
 * zoom baseline. The smoothing state (cameraDistanceStateInstance, cameraDistanceSmoothed,
 * cameraDistanceTarget, cameraDistanceStateReady) is shared between smoothing and the
 * collision-reduction steps, which clear the ready flag so smoothing reseeds from the field
 * afterwards. BeginCameraPositionUpdate resets the per-update collision flags before
 * RecordCameraCollision and DetectResolvedCameraCollision set them. The class also reads the zoom
 * key, caches per frame whether a hammer is equipped, clamps the final third-person camera
 * position, and picks a direction for the damage arrow.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Writes the saved maximum and boat maximum back onto the same instance the override was
        /// applied to. It does nothing when no override is active. Clearing the instance and flag
        /// afterwards makes repeated calls harmless.
        /// </summary>
        private void RestoreConfiguredCameraMaximumDistances()
        {
            if (!cameraDistanceLimitsOverridden) return;
            WriteFloatField(gameCameraMaxDistanceField, cameraDistanceLimitOverrideInstance, originalCameraMaxDistance);
            WriteFloatField(gameCameraMaxDistanceBoatField, cameraDistanceLimitOverrideInstance, originalCameraMaxDistanceBoat);
            cameraDistanceLimitOverrideInstance = null;
            cameraDistanceLimitsOverridden = false;
        }

        /// <summary>
        /// When enabled, forces FirstPersonMinimumCameraDistance into the game's minimum-distance
        /// field and saves the original value once per camera instance. When disabled, it restores
        /// the saved value.
        /// </summary>
        private void ApplyFirstPersonMinimumDistance(object gameCameraInstance, bool enabled)
        {
            if (gameCameraMinDistanceField == null) return;

            if (enabled)
            {
                // An override still held on a different camera instance is restored first, so that
                // camera gets its value back and the new instance's original is read fresh.
                if (firstPersonMinimumDistanceOverrideApplied && firstPersonMinimumDistanceInstance != gameCameraInstance)
                {
                    RestoreFirstPersonMinimumDistance();
                }

                // The original is captured only on the first application, because later reads
                // would return the overridden value and store it as the original. If the field
                // can't be read, 1.5 is saved.
                if (!firstPersonMinimumDistanceOverrideApplied)
                {
                    firstPersonMinimumDistanceInstance = gameCameraInstance;
                    firstPersonOriginalMinimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 1.5f);
                    firstPersonMinimumDistanceOverrideApplied = true;
                }

                // The value is written on every enabled call, not only the first, so it is
                // re-forced if the game changes the field.
                WriteFloatField(gameCameraMinDistanceField, gameCameraInstance, FirstPersonMinimumCameraDistance);
                return;
            }

            RestoreFirstPersonMinimumDistance();
        }

        internal void RestoreFirstPersonMinimumDistance()
        {
            if (!firstPersonMinimumDistanceOverrideApplied) return;
            WriteFloatField(gameCameraMinDistanceField, firstPersonMinimumDistanceInstance, firstPersonOriginalMinimumDistance);
            firstPersonMinimumDistanceInstance = null;
            firstPersonMinimumDistanceOverrideApplied = false;
        }

        /// <summary>
        /// Returns 6 for a null instance. When camera improvements are off, or distance limits are
        /// explicitly disabled, it returns the game's own field (boat or regular, 6 if unreadable).
        /// Otherwise it returns the plugin's configured distance.
        /// </summary>
        internal float GetConfiguredMaximumCameraDistance(object gameCameraInstance, bool boatField)
        {
            if (gameCameraInstance == null) return 6f;
            EnsureGameCameraReflection(gameCameraInstance.GetType());

            if (!Plugin.CameraImprovementsEnabled)
            {
                return ReadFloatField(boatField ? gameCameraMaxDistanceBoatField : gameCameraMaxDistanceField, gameCameraInstance, 6f);
            }

            if (Plugin.EnableCameraDistanceLimits != null && !Plugin.EnableCameraDistanceLimits.Value)
            {
                return ReadFloatField(boatField ? gameCameraMaxDistanceBoatField : gameCameraMaxDistanceField, gameCameraInstance, 6f);
            }

            // The boat distance is chosen either when the caller asks for the boat field or when
            // the local player is on a boat, so a regular-field query still gets the boat value
            // while sailing.
            return GetConfiguredCameraDistance(boatField || IsLocalPlayerOnBoat(), true);
        }

        /// <summary>
        /// Priority chain: configured values when limits are on (a null setting counts as on), then
        /// the saved originals while an override is active, then the live field of
        /// cameraScrollSensitivityInstance, then 6. Configured values are clamped to 1–35, so a
        /// setting of 50 yields 35.
        /// </summary>
        private float GetConfiguredCameraDistance(bool boat, bool applyAdvancedLimit = true)
        {
            float value;
            if (Plugin.EnableCameraDistanceLimits == null || Plugin.EnableCameraDistanceLimits.Value)
            {
                value = boat
                    ? (Plugin.BoatCameraDistance != null ? Mathf.Clamp(Plugin.BoatCameraDistance.Value, 1f, 35f) : 6f)
                    : (Plugin.ThirdPersonCameraDistance != null ? Mathf.Clamp(Plugin.ThirdPersonCameraDistance.Value, 1f, 35f) : 6f);
            }
            else if (cameraDistanceLimitsOverridden)
            {
                // With limits off but an override still applied, the game fields hold overridden
                // values, so the saved originals are the game's real limits.
                value = boat ? originalCameraMaxDistanceBoat : originalCameraMaxDistance;
            }
            else if (cameraScrollSensitivityInstance != null)
            {
                EnsureGameCameraReflection(cameraScrollSensitivityInstance.GetType());
                value = ReadFloatField(boat ? gameCameraMaxDistanceBoatField : gameCameraMaxDistanceField, cameraScrollSensitivityInstance, 6f);
            }
            else
            {
                value = 6f;
            }

            // The advanced ceiling caps non-boat third-person distance at 3; for example, a
            // configured 8 becomes 3. Boat cameras, first-person distance and callers passing
            // applyAdvancedLimit false get the uncapped value. The collision code passes false so
            // its range is not shrunk.
            if (!applyAdvancedLimit || !advancedCeilingActive || boat || firstPersonDistanceApplied) return value;
            return Mathf.Min(value, 3f);
        }

        /// <summary>
        /// Called per camera update with the current limit. It first snaps any over-limit distance
        /// down. Then, unless collision reduction, disabled smoothing, first person, minimum zoom
        /// or held zoom input hands control back, it eases the game's distance field toward the
        /// player's requested zoom.
        /// </summary>
        private void SmoothConfiguredCameraDistance(object gameCameraInstance, float localLimit)
        {
            if (gameCameraDistanceField == null || gameCameraInstance == null) return;

            float current = ReadFloatField(gameCameraDistanceField, gameCameraInstance, 0f);
            float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f);
            bool distanceLimitsEnabled = Plugin.EnableCameraDistanceLimits == null || Plugin.EnableCameraDistanceLimits.Value;
            // The writable maximum is never below the game minimum. The limit is clamped to 0.5–35
            // only when limits are enabled. Example: minimum 1 and localLimit 40 with limits on
            // gives 35.
            float writableMaximum = Mathf.Max(minimumDistance, distanceLimitsEnabled ? Mathf.Clamp(localLimit, 0.5f, 35f) : localLimit);
            // An over-limit distance snaps at once rather than easing. The smoothing state is
            // seeded with the new value so the next frame continues from it.
            if (current > writableMaximum + 0.001f)
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceSmoothed = writableMaximum;
                cameraDistanceTarget = writableMaximum;
                cameraDistanceStateReady = true;
                WriteFloatField(gameCameraDistanceField, gameCameraInstance, writableMaximum);
                current = writableMaximum;
            }

            // Under the advanced ceiling the raw localLimit is enforced even if it lies below the
            // game minimum, because writableMaximum alone cannot go that low. This path returns
            // without smoothing.
            if (advancedCeilingActive && !firstPersonDistanceApplied && current > localLimit)
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceSmoothed = localLimit;
                cameraDistanceTarget = localLimit;
                cameraDistanceStateReady = true;
                WriteFloatField(gameCameraDistanceField, gameCameraInstance, localLimit);
                return;
            }

            // While collision reduction owns this camera, smoothing must not write the field.
            // Clearing the ready flag makes smoothing reseed from wherever the reduction leaves
            // the distance.
            if (collisionDistanceReductionActive && collisionDistanceReductionInstance == gameCameraInstance)
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceStateReady = false;
                return;
            }

            // Smoothing is skipped only when its setting exists and is off; a null setting counts
            // as on.
            if (Plugin.EnableCameraDistanceSmoothing != null && !Plugin.EnableCameraDistanceSmoothing.Value)
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceStateReady = false;
                return;
            }

            // First person, distances within 0.05 of the minimum, and held zoom input pass through
            // unsmoothed. Clearing the ready flag forces a reseed when smoothing resumes.
            if (firstPersonDistanceApplied || current <= minimumDistance + 0.05f || IsZoomInputHeld())
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceStateReady = false;
                return;
            }

            // Reseeds from the current field when state isn't ready or the camera instance
            // changed, so the blend starts where the camera already is instead of jumping.
            if (!cameraDistanceStateReady || cameraDistanceStateInstance != gameCameraInstance)
            {
                cameraDistanceStateInstance = gameCameraInstance;
                cameraDistanceSmoothed = Mathf.Clamp(current, minimumDistance, localLimit);
                cameraDistanceTarget = cameraDistanceSmoothed;
                cameraDistanceStateReady = true;
            }
            else if (Mathf.Abs(current - cameraDistanceSmoothed) > 0.02f)
            {
                // The plugin's own writes leave the field equal to the smoothed value. A gap over
                // 0.02 therefore means the game applied new zoom input, which becomes the new
                // target, clamped to the valid range.
                cameraDistanceTarget = Mathf.Clamp(current, minimumDistance, localLimit);
            }

            // The target is re-clamped every call in case the minimum or the limit changed since
            // it was set.
            cameraDistanceTarget = Mathf.Clamp(cameraDistanceTarget, minimumDistance, localLimit);
            // Speed is clamped to 1–40, with 12 when the setting is missing.
            float speed = Plugin.CameraDistanceSmoothSpeed != null ? Mathf.Clamp(Plugin.CameraDistanceSmoothSpeed.Value, 1f, 40f) : 12f;
            // Frame-rate independent exponential blend using unscaled time. Example: speed 12 at
            // 1/60 s gives 1 - e^-0.2 ≈ 0.18 of the remaining gap per frame. The 0.0001 floor
            // keeps the blend above zero. This runs from several camera hooks each frame, so only
            // the first call of a frame advances the blend.
            float blend = cameraDistanceSmoothFrame == Time.frameCount ? 0f : 1f - Mathf.Exp(-speed * Mathf.Max(0.0001f, Time.unscaledDeltaTime));
            cameraDistanceSmoothFrame = Time.frameCount;
            cameraDistanceSmoothed = Mathf.Lerp(cameraDistanceSmoothed, cameraDistanceTarget, blend);
            // Snapping within 0.001 lets the value settle exactly on the target instead of
            // approaching it forever.
            if (Mathf.Abs(cameraDistanceSmoothed - cameraDistanceTarget) < 0.001f) cameraDistanceSmoothed = cameraDistanceTarget;
            // Writing the eased value back makes the game render it, and keeps the next call's
            // field read equal to the smoothed value.
            WriteFloatField(gameCameraDistanceField, gameCameraInstance, cameraDistanceSmoothed);
        }

        /// <summary>
        /// Returns the distance the caller should use this frame and may set requestedBlocked and
        /// blocker during recovery. With an active reduction it either shrinks further on contact
        /// or steps back out toward the restore target once the path stays clear. Otherwise it
        /// tracks contacts that shorten the zoom and, once they stay stable long enough, commits
        /// the cut as the new zoom.
        /// </summary>
        private float UpdateCollisionDistanceReduction(object gameCameraInstance, Vector3 eyePosition, Vector3 characterTip, Vector3 direction, float requestedDistance, float safeDistance, float collisionRadius, Camera camera, ref bool requestedBlocked, ref Collider blocker)
        {
            // If the feature is off, its setting is missing, or there is no instance, any
            // reduction is undone and the safe distance passes through unchanged.
            if (Plugin.EnableCollisionDistanceTransition == null || !Plugin.EnableCollisionDistanceTransition.Value || gameCameraInstance == null)
            {
                RestoreCollisionDistanceReduction(gameCameraInstance, true);
                return safeDistance;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            if (gameCameraDistanceField == null) return safeDistance;

            // A reduction held on another camera instance is finished and restored before this
            // instance is handled.
            if (collisionDistanceReductionActive && collisionDistanceReductionInstance != gameCameraInstance)
            {
                RestoreCollisionDistanceReduction(collisionDistanceReductionInstance, true);
            }

            float minimum = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0.5f);
            // The working minimum is the game minimum plus CameraLensSkin, never below 0.58.
            minimum = Mathf.Max(minimum + CameraLensSkin, 0.58f);
            // The uncapped configured distance (applyAdvancedLimit false) defines the top of the
            // range, so the advanced ceiling doesn't shrink it.
            float configuredNow = Mathf.Max(minimum, GetConfiguredCameraDistance(IsLocalPlayerOnBoat(), false));
            // The current field is clamped into [minimum, configuredNow]. An unreadable field
            // counts as configuredNow.
            float current = Mathf.Clamp(ReadFloatField(gameCameraDistanceField, gameCameraInstance, configuredNow), minimum, configuredNow);

            if (collisionDistanceReductionActive)
            {
                // A field change over 0.015 since the last write came from elsewhere, such as zoom
                // input, and the restore target shifts by the same amount. Example: last written
                // 3, field now 4, target 6 gives 7, capped at configuredNow.
                float writtenChange = current - collisionDistanceLastWritten;
                if (Mathf.Abs(writtenChange) > 0.015f)
                {
                    collisionDistanceRestoreTarget = Mathf.Clamp(collisionDistanceRestoreTarget + writtenChange, minimum, configuredNow);
                }
                collisionDistanceRestoreTarget = Mathf.Clamp(collisionDistanceRestoreTarget, minimum, configuredNow);
                collisionDistanceLastWritten = current;
            }

            // Percent is clamped to 0–100 (default 10) and the absolute reduction to
            // 0..CameraPositionHistoryResetDistance (default 2). Both are passed to
            // CameraCollisionPolicy.TryChooseCut.
            float minimumPercent = Plugin.CollisionDistanceMinimumPercent != null ? Mathf.Clamp(Plugin.CollisionDistanceMinimumPercent.Value, 0f, 100f) : 10f;
            float minimumAbsoluteReduction = Plugin.CollisionDistanceMinimumAbsoluteReduction != null ? Mathf.Clamp(Plugin.CollisionDistanceMinimumAbsoluteReduction.Value, 0f, CameraPositionHistoryResetDistance) : 2f;
            float now = Time.unscaledTime;
            // The caller's contact flag is copied before recovery can set requestedBlocked, so
            // branch decisions use the incoming state.
            bool hasRequestedContact = requestedBlocked;

            if (collisionDistanceReductionActive)
            {
                // Pending detection is cleared while a reduction is active, so idle detection
                // restarts fresh afterwards.
                collisionDistancePending = false;
                float restoreDistance = Mathf.Clamp(collisionDistanceRestoreTarget, minimum, configuredNow);
                // Contact still cutting the request by more than 0.01 pulls the field in to the
                // safe distance, kept within [minimum, restoreDistance]. The field only moves
                // inward, by more than 0.005. Resetting the clear timer makes recovery wait a full
                // delay after contact ends.
                if (hasRequestedContact && safeDistance < requestedDistance - 0.01f)
                {
                    float contactCut = Mathf.Clamp(safeDistance, minimum, restoreDistance);
                    if (contactCut < current - 0.005f)
                    {
                        WriteFloatField(gameCameraDistanceField, gameCameraInstance, contactCut);
                        current = contactCut;
                        collisionDistanceLastWritten = current;
                    }
                    collisionDistanceClearStartedAt = -1f;
                    return Mathf.Min(safeDistance, current);
                }

                // When the restore target is at or within 0.005 of the current distance, the
                // target is written and the reduction ends. Clearing the ready flag makes
                // smoothing reseed from it.
                if (restoreDistance <= current + 0.005f)
                {
                    WriteFloatField(gameCameraDistanceField, gameCameraInstance, restoreDistance);
                    collisionDistanceLastWritten = restoreDistance;
                    collisionDistanceReductionActive = false;
                    collisionDistanceReductionInstance = null;
                    collisionDistanceClearStartedAt = -1f;
                    cameraDistanceStateReady = false;
                    Plugin.Debug("Custom camera collision distance returned to the selected zoom.");
                    return safeDistance;
                }

                // Recovery moves outward one step at a time, testing a cylinder at the next
                // distance before committing to it.
                float stepDistance = GetCameraCollisionRecoveryStep();
                float testedDistance = Mathf.Min(restoreDistance, current + stepDistance);
                Vector3 cylinderBottom;
                Vector3 cylinderTop;
                GetCameraCylinderSegment(eyePosition, characterTip, direction, testedDistance, out cylinderBottom, out cylinderTop);
                Collider recoveryBlocker = null;
                // The overlap test runs only when the step actually moves outward. A blocking
                // overlap is reported back as blocked and restarts the clear timer.
                if (testedDistance > current + 0.001f && HasCameraCylinderBlockingOverlap(cylinderBottom, cylinderTop, collisionRadius, camera, out recoveryBlocker))
                {
                    requestedBlocked = true;
                    if (recoveryBlocker) blocker = recoveryBlocker;
                    collisionDistanceClearStartedAt = -1f;
                    return safeDistance;
                }

                // The path must stay clear for CollisionDistanceClearDelay. After that, each later
                // call takes one step until contact resets the timer.
                if (collisionDistanceClearStartedAt < 0f) collisionDistanceClearStartedAt = now;
                if (now - collisionDistanceClearStartedAt < CollisionDistanceClearDelay) return safeDistance;

                WriteFloatField(gameCameraDistanceField, gameCameraInstance, testedDistance);
                collisionDistanceLastWritten = testedDistance;
                // A step landing within 0.005 of the target snaps to the exact target and ends the
                // reduction.
                if (testedDistance >= restoreDistance - 0.005f)
                {
                    WriteFloatField(gameCameraDistanceField, gameCameraInstance, restoreDistance);
                    collisionDistanceLastWritten = restoreDistance;
                    collisionDistanceReductionActive = false;
                    collisionDistanceReductionInstance = null;
                    cameraDistanceStateReady = false;
                    Plugin.Debug("Custom camera collision distance returned to the selected zoom.");
                }
                return safeDistance;
            }

            // Idle branch with no contact, or a request of 0.02 or less: a pending candidate is
            // dropped only after CollisionDistancePendingGrace since its last contact, so short
            // gaps in contact don't restart timing.
            if (!hasRequestedContact || requestedDistance <= 0.02f)
            {
                if (collisionDistancePending && now - collisionDistancePendingLastContactAt > CollisionDistancePendingGrace)
                {
                    ResetCollisionDistancePending();
                }
                return safeDistance;
            }

            // The player's current zoom is the distance a cut would shorten.
            float desired = current;

            // If the safe distance is not shorter than the zoom by more than 0.005, no cut is
            // needed and the same grace rule applies.
            if (safeDistance >= desired - 0.005f)
            {
                if (collisionDistancePending && now - collisionDistancePendingLastContactAt > CollisionDistancePendingGrace)
                {
                    ResetCollisionDistancePending();
                }
                return safeDistance;
            }

            float adaptiveCut;
            // The policy may refuse a cut for these values. In that case the pending state ages
            // out under the grace rule.
            if (!CameraCollisionPolicy.TryChooseCut(
                    desired,
                    safeDistance,
                    minimum,
                    configuredNow,
                    minimumPercent,
                    minimumAbsoluteReduction,
                    out adaptiveCut))
            {
                if (collisionDistancePending && now - collisionDistancePendingLastContactAt > CollisionDistancePendingGrace)
                {
                    ResetCollisionDistancePending();
                }
                return safeDistance;
            }

            // The first qualifying contact opens a pending window and records its safe distance as
            // both ends of the observed range.
            if (!collisionDistancePending)
            {
                collisionDistancePending = true;
                collisionDistancePendingStartedAt = now;
                collisionDistancePendingMinimumSafeDistance = safeDistance;
                collisionDistancePendingMaximumSafeDistance = safeDistance;
                collisionDistancePendingSelectedDistance = desired;
            }
            else
            {
                float observedMinimum = Mathf.Min(collisionDistancePendingMinimumSafeDistance, safeDistance);
                float observedMaximum = Mathf.Max(collisionDistancePendingMaximumSafeDistance, safeDistance);
                // If the safe distances seen in the window spread wider than
                // CollisionDistanceStableRange, the window restarts from this sample. Otherwise
                // the range widens and the latest zoom is kept.
                if (observedMaximum - observedMinimum > CollisionDistanceStableRange)
                {
                    // Camera-side contact can move by motion and lag. Require a stable cluster long enough to ignore it.
                    collisionDistancePendingStartedAt = now;
                    collisionDistancePendingMinimumSafeDistance = safeDistance;
                    collisionDistancePendingMaximumSafeDistance = safeDistance;
                    collisionDistancePendingSelectedDistance = desired;
                }
                else
                {
                    collisionDistancePendingMinimumSafeDistance = observedMinimum;
                    collisionDistancePendingMaximumSafeDistance = observedMaximum;
                    collisionDistancePendingSelectedDistance = desired;
                }
            }
            // The last-contact time drives the grace check that drops stale pending state.
            collisionDistancePendingLastContactAt = now;

            // No cut is committed until the window has lasted CollisionDistanceCommitDelay without
            // restarting.
            if (now - collisionDistancePendingStartedAt < CollisionDistanceCommitDelay)
            {
                return safeDistance;
            }

            // The commit uses the shortest safe distance seen in the window, the most cautious
            // value, and the latest selected zoom.
            float pendingDesired = Mathf.Clamp(collisionDistancePendingSelectedDistance, minimum, configuredNow);
            float pendingSafeDistance = collisionDistancePendingMinimumSafeDistance;
            float pendingCut;
            // If the policy refuses for the window's values, pending state is cleared and nothing
            // changes.
            if (!CameraCollisionPolicy.TryChooseCut(pendingDesired, pendingSafeDistance, minimum, configuredNow, minimumPercent, minimumAbsoluteReduction, out pendingCut))
            {
                ResetCollisionDistancePending();
                return safeDistance;
            }

            // The cut becomes the zoom itself rather than a temporary reduction, so reduction
            // state is cleared and nothing restores the old distance. Smoothing is seeded at the
            // cut so it doesn't ease back out.
            collisionDistanceReductionActive = false;
            collisionDistanceReductionInstance = null;
            collisionDistanceRestoreTarget = 0f;
            collisionDistanceClearStartedAt = -1f;
            WriteFloatField(gameCameraDistanceField, gameCameraInstance, pendingCut);
            collisionDistanceLastWritten = 0f;
            cameraDistanceStateInstance = gameCameraInstance;
            cameraDistanceSmoothed = pendingCut;
            cameraDistanceTarget = pendingCut;
            cameraDistanceStateReady = true;
            // Updating the saved third-person distance means leaving first person later returns to
            // the cut distance.
            savedThirdPersonDistance = pendingCut;
            ResetCollisionDistancePending();
            distanceHud.ShowCollisionDistanceCut(pendingCut);
            Plugin.Debug("Custom camera collision cut committed as the new zoom baseline: selected=" + pendingDesired.ToString("0.00", CultureInfo.InvariantCulture) + " m, shortest-safe=" + pendingSafeDistance.ToString("0.00", CultureInfo.InvariantCulture) + " m, new-target=" + pendingCut.ToString("0.00", CultureInfo.InvariantCulture) + " m, minimum-target=" + CameraCollisionPolicy.MinimumCutDistance(configuredNow, minimumPercent, minimum).ToString("0.00", CultureInfo.InvariantCulture) + " m.");
            // Returning the smaller value keeps this frame's camera inside the safe distance.
            return Mathf.Min(safeDistance, pendingCut);
        }

        /// <summary>
        /// Clears every pending-window field so the next contact starts a new window.
        /// </summary>
        private void ResetCollisionDistancePending()
        {
            collisionDistancePending = false;
            collisionDistancePendingStartedAt = 0f;
            collisionDistancePendingLastContactAt = 0f;
            collisionDistancePendingMinimumSafeDistance = 0f;
            collisionDistancePendingMaximumSafeDistance = 0f;
            collisionDistancePendingSelectedDistance = 0f;
        }

        /// <summary>
        /// Pending state is always cleared, even when no reduction is active. With
        /// restoreImmediately, the restore target is written back to the field, adjusted for
        /// changes made while reduced.
        /// </summary>
        private void RestoreCollisionDistanceReduction(object gameCameraInstance, bool restoreImmediately)
        {
            ResetCollisionDistancePending();
            collisionDistanceClearStartedAt = -1f;
            if (!collisionDistanceReductionActive) return;

            // The instance the reduction was applied to takes precedence over the caller's.
            object targetInstance = collisionDistanceReductionInstance ?? gameCameraInstance;
            if (targetInstance != null)
            {
                EnsureGameCameraReflection(targetInstance.GetType());
                if (gameCameraDistanceField != null)
                {
                    // This uses the same external-change rule as the update path. An unreadable
                    // field falls back to the last written value, giving a change of 0.
                    float externalChange = ReadFloatField(gameCameraDistanceField, targetInstance, collisionDistanceLastWritten) - collisionDistanceLastWritten;
                    if (Mathf.Abs(externalChange) > 0.015f) collisionDistanceRestoreTarget += externalChange;
                    // The restored value is clamped into [game minimum + 0.02, configured distance
                    // with the advanced ceiling].
                    float minimum = ReadFloatField(gameCameraMinDistanceField, targetInstance, 0.5f) + 0.02f;
                    float configuredNow = Mathf.Max(minimum, GetConfiguredCameraDistance(IsLocalPlayerOnBoat(), true));
                    float restored = Mathf.Clamp(collisionDistanceRestoreTarget, minimum, configuredNow);
                    if (restoreImmediately) WriteFloatField(gameCameraDistanceField, targetInstance, restored);
                }
            }

            collisionDistanceReductionActive = false;
            collisionDistanceReductionInstance = null;
            collisionDistanceRestoreTarget = 0f;
            collisionDistanceLastWritten = 0f;
            collisionDistanceClearStartedAt = -1f;
            // Clearing the ready flag makes smoothing reseed from the restored field.
            cameraDistanceStateReady = false;
        }

        /// <summary>
        /// Ends a reduction on entering first person without writing the field. If first person
        /// applies to the reduced camera, the saved third-person distance is raised to the restore
        /// target, so leaving first person returns to the pre-collision zoom.
        /// </summary>
        private void FinishCollisionDistanceReductionForFirstPerson(object gameCameraInstance)
        {
            if (!collisionDistanceReductionActive) return;
            if (firstPersonDistanceApplied && firstPersonCameraInstance == (collisionDistanceReductionInstance ?? gameCameraInstance))
            {
                savedThirdPersonDistance = Mathf.Max(savedThirdPersonDistance, collisionDistanceRestoreTarget);
            }
            collisionDistanceReductionActive = false;
            collisionDistanceReductionInstance = null;
            collisionDistanceRestoreTarget = 0f;
            collisionDistanceLastWritten = 0f;
            ResetCollisionDistancePending();
            collisionDistanceClearStartedAt = -1f;
            cameraDistanceStateReady = false;
        }

        /// <summary>
        /// Reports whether the configured zoom shortcut is held. Each key, main key first then
        /// non-None modifiers, is read through IsUnityKeyHeld. A key that reads not held falls back
        /// to KeyboardShortcut.IsPressed when HasDirectKeyInput is false and fails otherwise. A
        /// None main key or any exception gives false.
        /// </summary>
        private bool IsCameraZoomHeld()
        {
            try
            {
                if (Plugin.CameraZoomKey == null) return false;
                KeyboardShortcut shortcut = Plugin.CameraZoomKey.Value;
                if (shortcut.MainKey == KeyCode.None) return false;

                bool mainHeld = IsUnityKeyHeld(shortcut.MainKey);
                if (!mainHeld && !HasDirectKeyInput()) return shortcut.IsPressed();
                if (!mainHeld) return false;

                KeyCode[] modifiers = shortcut.Modifiers;
                for (int i = 0; i < modifiers.Length; i++)
                {
                    if (modifiers[i] == KeyCode.None) continue;
                    bool modifierHeld = IsUnityKeyHeld(modifiers[i]);
                    if (!modifierHeld && !HasDirectKeyInput()) return shortcut.IsPressed();
                    if (!modifierHeld) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Results are cached per frame: the first call reads the player's right and left items,
        /// and later calls in the same frame return the cached value. An exception leaves false,
        /// which is cached too.
        /// </summary>
        internal bool IsBuildingHammerEquipped()
        {
            int frame = Time.frameCount;
            if (buildingHammerStateFrame == frame) return buildingHammerStateCached;
            bool equipped = false;
            try
            {
                EnsureReflection();
                Component runtimePlayer = GetRuntimeLocalPlayer();
                if (runtimePlayer)
                {
                    equipped = IsHammerItem(ReadMember(playerRightItemMember, runtimePlayer))
                        || IsHammerItem(ReadMember(playerLeftItemMember, runtimePlayer));
                }
            }
            catch { }
            buildingHammerStateCached = equipped;
            buildingHammerStateFrame = frame;
            return equipped;
        }

        /// <summary>
        /// Member lookups are cached by runtime type. A new item type clears the shared-type and
        /// name caches so both are re-resolved. A null item, null shared data or blank name gives
        /// false. Otherwise it matches names containing "hammer" or "martelo", ignoring case.
        /// </summary>
        private bool IsHammerItem(object item)
        {
            if (item == null) return false;
            Type itemType = item.GetType();
            if (cachedItemDataType != itemType)
            {
                cachedItemDataType = itemType;
                itemSharedMember = FindInstanceMember(itemType, "m_shared");
                cachedItemSharedType = null;
                itemNameMember = null;
            }

            object shared = ReadMember(itemSharedMember, item);
            if (shared == null) return false;
            if (cachedItemSharedType != shared.GetType())
            {
                cachedItemSharedType = shared.GetType();
                itemNameMember = FindInstanceMember(cachedItemSharedType, "m_name");
            }

            string name = ReadMember(itemNameMember, shared) as string;
            if (string.IsNullOrWhiteSpace(name)) return false;
            return name.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("martelo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ConstrainThirdPersonCameraTransform(Camera camera, Transform player)
        {
            if (!camera || !player || !Plugin.CameraImprovementsEnabled) return;

            float desiredDistance = GetConfiguredThirdPersonDistance();
            // GetPlayerCenter minus player.position is the center's offset from the transform.
            // Adding the rendered position moves it to where the player is drawn, and the
            // configured base offset is added after.
            Vector3 playerCenter = GetPlayerCenter(player) + GetCameraRenderedPlayerPosition(cameraScrollSensitivityInstance, player) - player.position;
            playerCenter += GetConfiguredCameraBaseOffset();
            Vector3 offset = camera.transform.position - playerCenter;
            // Under the advanced ceiling the distance clamp is skipped; the position goes through
            // contact clamping and the edge check instead.
            if (advancedCeilingActive)
            {
                SetFinalThirdPersonCameraPosition(camera, ClampAdvancedCameraContactPosition(camera.transform.position), playerCenter);
                return;
            }
            float actualDistance = offset.magnitude;
            // The camera is only pulled in, never pushed out. Example: desired 4, actual 5 scales
            // the offset by 0.8.
            if (actualDistance > desiredDistance + 0.001f && actualDistance > 0.0001f)
            {
                camera.transform.position = playerCenter + (offset * (desiredDistance / actualDistance));
            }
        }

        /// <summary>
        /// Reads the distance field of the smoothing-state instance, falling back to the
        /// position-smoothing instance. It returns 0 when neither exists or the field is missing,
        /// and never returns a negative value.
        /// </summary>
        private float GetEffectiveCameraDistance()
        {
            object instance = cameraDistanceStateInstance ?? cameraPositionSmoothingInstance;
            if (instance == null || gameCameraDistanceField == null) return 0f;
            return Mathf.Max(0f, ReadFloatField(gameCameraDistanceField, instance, cameraDistanceSmoothed));
        }

        /// <summary>
        /// When collision, the advanced ceiling, position history and edge clearance are all on, a
        /// position inside a blocking overlap or past a wall keeps the last output's X and Z while
        /// taking the new Y. Otherwise the position is written as given.
        /// </summary>
        private void SetFinalThirdPersonCameraPosition(Camera camera, Vector3 position, Vector3 playerCenter)
        {
            if (Plugin.CameraCollisionEnabled && advancedCeilingActive && cameraPositionHistoryReady
                && Plugin.EnableAdvancedCameraEdgeClearance != null && Plugin.EnableAdvancedCameraEdgeClearance.Value)
            {
                Vector3 eye = playerCenter;
                Vector3 eyePosition;
                if (cameraPositionSmoothingInstance != null && TryGetCameraOffsetEyePosition(cameraPositionSmoothingInstance, out eyePosition))
                {
                    eye = eyePosition;
                }
                // The configured base offset is removed from either eye source before tracing,
                // because playerCenter includes it.
                eye -= GetConfiguredCameraBaseOffset();
                Vector3 path = position - eye;
                // The path is flattened to the horizontal plane. Near-zero lengths skip the wall
                // trace, as when the camera sits directly above the eye.
                path.y = 0f;
                float pathSqrDistance = path.sqrMagnitude;
                float requestedCollisionDistance;
                if (HasAdvancedCameraBlockingOverlap(position)
                    || (pathSqrDistance > 0.000001f && TryFindAdvancedWallCollision(eye, position, GetEffectiveAdvancedCameraEdgeRadius(), out requestedCollisionDistance)
                    && requestedCollisionDistance - CameraLensSkin < Mathf.Sqrt(pathSqrDistance) - 0.01f))
                {
                    position = new Vector3(lastCameraPositionOutput.x, position.y, lastCameraPositionOutput.z);
                }
            }
            camera.transform.position = position;
        }

        /// <summary>
        /// Must run at the start of each camera position update, because it clears the per-update
        /// flags the collision methods read.
        /// </summary>
        internal void BeginCameraPositionUpdate()
        {
            BeginRuntimePass();
            BeginNativeCameraCollisionFrame();
            cameraCollisionDetectedThisUpdate = false;
            advancedCameraEdgePathVerifiedThisUpdate = false;
        }

        /// <summary>
        /// Marks that a collision was seen this update, which stops DetectResolvedCameraCollision
        /// from recording another.
        /// </summary>
        internal void RecordCameraCollision(Vector3 eyePosition, Vector3 requestedCameraPosition, Vector3 collisionSafePosition)
        {
            cameraCollisionDetectedThisUpdate = true;
        }

        /// <summary>
        /// Infers a collision when the game's resolved position sits closer to the eye than the
        /// requested distance by more than CameraCylinderSafetySkin. It skips updates already
        /// flagged, collision off, cylinder collision on, first-person distance, or a null
        /// instance.
        /// </summary>
        internal void DetectResolvedCameraCollision(object gameCameraInstance, Quaternion cameraRotation, Vector3 resolvedPosition)
        {
            if (cameraCollisionDetectedThisUpdate || !Plugin.CameraCollisionEnabled || Plugin.CameraCylinderCollisionEnabled || IsAtFirstPersonCameraDistance(gameCameraInstance) || gameCameraInstance == null)
            {
                return;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            Vector3 eyePosition;
            if (gameCameraDistanceField == null || !TryGetCameraOffsetEyePosition(gameCameraInstance, out eyePosition))
            {
                return;
            }

            float requestedDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, 0f);
            float resolvedDistance = Vector3.Distance(eyePosition, resolvedPosition);
            // Requests of 0.25 or less are ignored. Example: a request of 5 resolved at 4 is
            // recorded when the skin is under 1.
            if (requestedDistance <= 0.25f || resolvedDistance >= requestedDistance - CameraCylinderSafetySkin)
            {
                return;
            }

            Vector3 requestedDirection = cameraRotation * Vector3.forward;
            if (requestedDirection.sqrMagnitude < 0.0001f)
            {
                return;
            }
            requestedDirection.Normalize();

            // The requested position is rebuilt behind the eye along the camera's forward axis.
            Vector3 requestedPosition = eyePosition - (requestedDirection * requestedDistance);
            RecordCameraCollision(eyePosition, requestedPosition, resolvedPosition);
        }

        /// <summary>
        /// Acts only on damage to the local player, taking the HitData argument found by type name.
        /// The direction comes from the attacker (when pointing to source is on or unset), then the
        /// negated hit direction, then the hit point, then behind the player, then the camera, then
        /// world back. Each fallback applies while the squared length is under 0.0025, a length
        /// below 0.05.
        /// </summary>
        internal void ShowDamageDirection(object damagedPlayer, object[] arguments)
        {
            if (!Plugin.DamageIndicatorEnabled || Plugin.EnableDamageDirectionIndicator == null || !Plugin.EnableDamageDirectionIndicator.Value || damagedPlayer == null) return;

            EnsureReflection();
            Component localPlayer = GetRuntimeLocalPlayer();
            Component damagedComponent = damagedPlayer as Component;
            Transform localTransform;
            // If the runtime lookup fails, the player component is taken from TryGetLocalPlayer's
            // transform.
            if (!localPlayer && TryGetLocalPlayer(out localTransform)) localPlayer = localTransform.GetComponent(playerType);
            // Damage is matched by transform, so hits on any other player are ignored.
            if (!localPlayer || !damagedComponent || localPlayer.transform != damagedComponent.transform) return;

            object hitData = null;
            if (arguments != null)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    object argument = arguments[i];
                    if (argument != null && argument.GetType().Name == "HitData") { hitData = argument; break; }
                }
            }
            if (hitData == null) return;

            // Member lookups are cached per HitData runtime type, and alternative member names are
            // tried in order.
            if (cachedDamageDataType != hitData.GetType())
            {
                cachedDamageDataType = hitData.GetType();
                damagePointMember = FindInstanceMember(cachedDamageDataType, "m_point", "m_hitPoint");
                damageDirectionMember = FindInstanceMember(cachedDamageDataType, "m_dir", "m_direction");
                damageHitTypeMember = FindInstanceMember(cachedDamageDataType, "m_hitType", "m_type");
                damageAttackerIdMember = FindInstanceMember(cachedDamageDataType, "m_attacker");
                damageAttackerMethod = FindZeroArgumentMethod(cachedDamageDataType, "GetAttacker");
            }
            string hitType = ReadMember(damageHitTypeMember, hitData)?.ToString();
            // Fall and drowning hits remove any current arrow and show none.
            if (string.Equals(hitType, "Fall", StringComparison.OrdinalIgnoreCase)
                || string.Equals(hitType, "Drowning", StringComparison.OrdinalIgnoreCase))
            {
                DestroyDamageDirectionArrow();
                Plugin.Debug("Damage direction indicator skipped for HitData.HitType=" + hitType + ".");
                return;
            }

            Vector3 incomingDirection = Vector3.zero;
            string sourceDescription = "fallback";
            Transform attackerTransform = null;
            if (Plugin.DamageDirectionIndicatorPointToSource == null || Plugin.DamageDirectionIndicatorPointToSource.Value)
            {
                string attackerSource;
                Transform resolvedAttacker = ResolveDamageAttackerTransform(hitData, out attackerSource);
                if (resolvedAttacker && resolvedAttacker != localPlayer.transform)
                {
                    attackerTransform = resolvedAttacker;
                    incomingDirection = resolvedAttacker.position - localPlayer.transform.position;
                    sourceDescription = attackerSource;
                }
            }

            Vector3 hitDirection;
            if (incomingDirection.sqrMagnitude < 0.0025f && CameraRuntimeAccess.TryValue<Vector3>(damageDirectionMember, hitData, out hitDirection))
            {
                // The hit direction is negated so the arrow points back along it.
                incomingDirection = -hitDirection;
                sourceDescription = "HitData.m_dir";
            }

            Vector3 hitPoint;
            if (incomingDirection.sqrMagnitude < 0.0025f && CameraRuntimeAccess.TryValue<Vector3>(damagePointMember, hitData, out hitPoint))
            {
                incomingDirection = hitPoint - localPlayer.transform.position;
                sourceDescription = "HitData.m_point";
            }

            if (incomingDirection.sqrMagnitude < 0.0025f)
            {
                incomingDirection = -localPlayer.transform.forward;
                sourceDescription = "player-facing fallback";
            }

            Camera camera;
            // Directions IsUsableDamageDirection rejects fall back to the camera's backward
            // vector, then to world back.
            if (!IsUsableDamageDirection(incomingDirection))
            {
                camera = GetGameplayCamera();
                incomingDirection = camera ? -camera.transform.forward : Vector3.back;
                sourceDescription = "camera fallback";
            }
            if (!IsUsableDamageDirection(incomingDirection))
            {
                incomingDirection = Vector3.back;
                sourceDescription = "world fallback";
            }
            incomingDirection.Normalize();
            damageDirectionArrowPlayer = localPlayer.transform;
            damageDirectionArrowAttacker = attackerTransform;
            damageDirectionArrowDirection = incomingDirection;
            // Duration is clamped to 0.5–10 seconds (default 4). Expiry uses unscaled time, so
            // Time.timeScale doesn't stretch it.
            float duration = Plugin.DamageDirectionIndicatorDuration != null ? Mathf.Clamp(Plugin.DamageDirectionIndicatorDuration.Value, 0.5f, 10f) : 4f;
            damageDirectionArrowExpiresAt = Time.unscaledTime + duration;
            nextDamageDirectionArrowSourceUpdateAt = Time.unscaledTime + GetDamageDirectionArrowSourceUpdateInterval();
            // The arrow is updated at once so it appears on the hit frame.
            UpdateDamageDirectionArrow(localPlayer.transform);
            Plugin.Debug("Damage direction indicator v1.1.7; firstPerson=" + firstPersonDistanceApplied + ", direction=" + incomingDirection + ", source=" + sourceDescription + ".");
        }
    }
}
