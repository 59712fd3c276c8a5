/*
 * Lets the player steer a bow reticle with the mouse and turns that reticle into aim directions
 * for arrows and for the trajectory preview. While mouse-aim is active,
 * TryConsumeCrosshairAimMouseLook takes the look delta away from the camera and
 * AccumulateCrosshairAimMouseDelta adds it to crosshairMouseOffset. After mouse-aim ends, look
 * input can stay suppressed until a configured resume time passes.
 * ComputeCrosshairAimDirectionCore builds a ray through the reticle, optionally raycasts to an aim
 * point, and eases target switches through PreserveContinuousBowAim. The preview and shot paths
 * read projectile physics from the attack, solve a ballistic pitch, cache the result by its
 * inputs, and ease the preview while the draw advances. Clearing crosshairAimDirectionValid and
 * setting crosshairAimDirectionFrame to -1 is how each step forces the next reader to recompute.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Clears the draw latch and all hold tracking. The -1 frame and -1 start time are the "no
        /// hold recorded" markers.
        /// </summary>
        private void ResetCrosshairAimAltHold()
        {
            crosshairBowAimLatchedForDraw = false;
            crosshairAimAltHeldThisFrame = false;
            crosshairAimAltWasHeld = false;
            crosshairAimAltHoldFrame = -1;
            crosshairAimAltHoldStartedAt = -1f;
        }

        /// <summary>
        /// The aim override counts as held only when camera input is not blocked and the free-look
        /// key is down, so the free-look key doubles as the aim-override key.
        /// </summary>
        private bool IsAimOverrideAltHeld()
        {
            return !IsCameraInputBlocked() && IsFreeLookKeyHeld();
        }

        /// <summary>
        /// Applies a mouse-aim on/off request. A transition compares against
        /// crosshairWasAimMouseActive, which is set to the same value as crosshairAimMouseActive at
        /// the end, so repeated calls with the same value do nothing beyond the resume-delay
        /// branches. If the call turns aim off with no delay requested while an earlier delay is
        /// still running, nothing is reset here, and ExpireCrosshairAimMouseResumeDelay cleans up
        /// once that delay ends.
        /// </summary>
        private void SetCrosshairAimMouseState(bool active, bool preserveReleaseDelay)
        {
            bool wasActive = crosshairWasAimMouseActive;
            if (active != wasActive)
            {
                // Invalidate direction stamps so the next consumer (preview
                // or shot) recomputes fresh against the new state instead
                // of reusing a stale direction from the previous one.
                // Drop the visual smoothing state too so the preview does not
                // ease in from a direction that belonged to the previous state.
                crosshairAimDirectionValid = false;
                crosshairAimDirectionFrame = -1;
                crosshairAimTargetInitialized = false;
                crosshairAimTransitionActive = false;
                ResetBowTrajectoryPreviewSmoothing();
            }
            // The log line is written only on a real transition, not on every call.
            if (active != wasActive && IsCrosshairDiagnosticsEnabled())
            {
                Plugin.Debug("Bow mouse-aim " + (active ? "enabled" : "disabled") + ": " +
                    "AltHeld=" + crosshairAimAltHeldThisFrame + ", " +
                    "latched=" + crosshairBowAimLatchedForDraw + ", " +
                    "draw=" + crosshairDrawProgress.ToString("F2") + ", " +
                    "shotReleased=" + preserveReleaseDelay + ", " +
                    "offset=(" + crosshairMouseOffset.x.ToString("F1") + "," + crosshairMouseOffset.y.ToString("F1") + ").");
            }
            // Turning aim on starts the reticle from a zero offset, clears the per-frame input
            // stamp so this frame's delta is accepted, and cancels any pending resume delay.
            if (active && !wasActive)
            {
                crosshairMouseOffset = Vector2.zero;
                crosshairMouseProcessedFrame = -1;
                crosshairAimMouseResumeAt = 0f;
            }
            else if (!active && preserveReleaseDelay)
            {
                // The delay is clamped to 0..2 seconds and is 0 when the setting is absent.
                // Example: a value of 3.5 becomes 2, so look input stays suppressed until now + 2
                // s.
                float holdDelay = Plugin.CrosshairAimMouseResumeDelay != null
                    ? Mathf.Clamp(Plugin.CrosshairAimMouseResumeDelay.Value, 0f, 2f)
                    : 0f;
                crosshairAimMouseResumeAt = Time.unscaledTime + holdDelay;
            }
            else if (!active && !preserveReleaseDelay && crosshairAimMouseResumeAt <= Time.unscaledTime)
            {
                // The release delay has already elapsed: reset the transient
                // aim state now instead of waiting for a later unrelated
                // event to expire it.
                crosshairAimMouseUsedDuringDraw = false;
                // A pending shot aim point is kept when a shot was released in this same frame.
                // Otherwise it is invalidated together with the rest of the transient state.
                if (!crosshairAimShotReleasedThisFrame)
                {
                    crosshairPendingShotAimPointValid = false;
                }
                crosshairAimMouseResumeAt = 0f;
                crosshairMouseOffset = Vector2.zero;
                crosshairMouseProcessedFrame = -1;
                crosshairAimDirectionValid = false;
                crosshairAimDirectionFrame = -1;
            }

            crosshairAimMouseActive = active;
            crosshairWasAimMouseActive = active;
        }

        /// <summary>
        /// Runs only while mouse-aim is off, a delay is pending (a resume time of 0 means none),
        /// and that time has passed. It clears the offset and direction stamps. Unlike the
        /// immediate-reset path, it leaves crosshairAimMouseUsedDuringDraw and the pending shot aim
        /// point alone.
        /// </summary>
        private void ExpireCrosshairAimMouseResumeDelay()
        {
            if (crosshairAimMouseActive
                || crosshairAimMouseResumeAt <= 0f
                || Time.unscaledTime < crosshairAimMouseResumeAt)
            {
                return;
            }

            crosshairAimMouseResumeAt = 0f;
            crosshairMouseOffset = Vector2.zero;
            crosshairMouseProcessedFrame = -1;
            crosshairAimDirectionValid = false;
            crosshairAimDirectionFrame = -1;
        }

        /// <summary>
        /// Returns true when the caller's look delta was consumed and zeroed. The state refresh
        /// must run first because it can switch mouse-aim off and schedule a resume time. The
        /// expiry check runs next so that a delay which just ended is not honoured for one extra
        /// frame.
        /// </summary>
        private bool TryConsumeCrosshairAimMouseLook(Component player, ref Vector2 mouseLook)
        {
            bool active = RefreshCrosshairAimMouseState(player);
            ExpireCrosshairAimMouseResumeDelay();
            if (!active)
            {
                // During the resume delay the camera gets no look input. Example: aim released at
                // t = 10 with a 0.5 s delay, so the camera stays still until t = 10.5 and then
                // look resumes with false returned.
                if (Time.unscaledTime < crosshairAimMouseResumeAt)
                {
                    mouseLook = Vector2.zero;
                    return true;
                }

                return false;
            }

            // Mouse-deltas drive the reticle directly; the vanilla look
            // rotation is suppressed entirely while mouse-aim is active.
            AccumulateCrosshairAimMouseDelta(mouseLook);
            mouseLook = Vector2.zero;
            return true;
        }

        /// <summary>
        /// Adds at most one delta per frame: a second call in the same frame returns at the
        /// frame-stamp check, so the offset is not moved twice.
        /// </summary>
        private void AccumulateCrosshairAimMouseDelta(Vector2 mouseDelta)
        {
            int frame = Time.frameCount;
            if (crosshairMouseProcessedFrame == frame)
            {
                return;
            }

            crosshairMouseProcessedFrame = frame;
            if (IsCrosshairDiagnosticsEnabled())
            {
                crosshairDiagnosticsMouseSamples++;
                crosshairDiagnosticsLastMouseDelta = mouseDelta;
            }
            // Sensitivity is clamped to 0.01..10 and defaults to 1. Example: delta (4, -2) with
            // sensitivity 2 and Y inverted adds (8, 4) to the offset, before ClampCrosshairPoint
            // limits it against crosshairCamera.
            float sensitivity = Plugin.CrosshairAimMouseSensitivity != null
                ? Mathf.Clamp(Plugin.CrosshairAimMouseSensitivity.Value, 0.01f, 10f)
                : 1f;
            bool invertX = Plugin.CrosshairAimMouseInvertX != null && Plugin.CrosshairAimMouseInvertX.Value;
            bool invertY = Plugin.CrosshairAimMouseInvertY != null && Plugin.CrosshairAimMouseInvertY.Value;

            crosshairMouseOffset += new Vector2(
                mouseDelta.x * (invertX ? -1f : 1f),
                mouseDelta.y * (invertY ? -1f : 1f)) * sensitivity;
            ClampCrosshairPoint(crosshairCamera, ref crosshairMouseOffset);

            // The reticle just moved -> aim direction (and by extension
            // shot direction and preview direction) must follow on the
            // next read instead of reusing a stale direction.
            crosshairAimDirectionValid = false;
            crosshairAimDirectionFrame = -1;
        }

        /// <summary>
        /// Overwrites the preview direction and returns true only for the tracked bow player while
        /// the crosshair feature and bow-trajectory compatibility are on. When it returns false,
        /// direction is left as the caller passed it.
        /// </summary>
        internal bool TryAdjustBowTrajectoryPreviewDirection(
            object playerInstance,
            Vector3 spawnPoint,
            float projectileSpeed,
            float gravity,
            float drag,
            float lifetime,
            ref Vector3 direction)
        {
            if (!Plugin.BowTrajectoryCompatibilityEnabled
                || !crosshairFeatureActive
                || crosshairCategory != CrosshairWeaponCategory.Bow
                || !crosshairPlayer)
            {
                return false;
            }

            // A different or non-Component player instance is rejected, so another character's
            // preview is never redirected.
            var player = playerInstance as Component;
            if (player == null || player != crosshairPlayer)
            {
                return false;
            }

            // BetterArchery without a reticle override supplies its own
            // direction directly. With a reticle override, solve a
            // ballistic arc toward the reticle target instead.
            bool betterArcheryActive = BetterArcheryCompatibility.IsDetected
                                       && BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim;
            bool reticleOverrideActive = IsCrosshairReticleAimOverrideActive();

            // This path uses the configured aim direction as-is. Near-zero vectors (squared length
            // ≤ 0.0001) are rejected. Smoothing state is dropped so a later switch to the reticle
            // path does not ease from this direction.
            if (betterArcheryActive && !reticleOverrideActive)
            {
                if (!TryGetConfiguredAimDirection(player, reticleOverrideActive, out Vector3 betterArcheryDirection)
                    || betterArcheryDirection.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }
                if (bowTrajectoryPreviewDirectionReady
                    || bowTrajectoryPreviewSmoothingActive)
                {
                    ResetBowTrajectoryPreviewSmoothing();
                }
                direction = betterArcheryDirection.normalized;
                if (IsCrosshairDiagnosticsEnabled())
                {
                    crosshairDiagnosticsPreviewDirectionUpdates++;
                }
                return true;
            }

            // Without the reticle override or a resolvable aim point, the preview keeps its own
            // direction and the smoothing state is dropped.
            if (!reticleOverrideActive || !TryGetConfiguredAimPoint(player, reticleOverrideActive, out Vector3 aimPoint))
            {
                if (bowTrajectoryPreviewDirectionReady || bowTrajectoryPreviewSmoothingActive)
                {
                    ResetBowTrajectoryPreviewSmoothing();
                }
                return false;
            }

            // Smoothing restarts when the player changes or the draw went backwards by more than
            // 0.001. Example: previous progress 0.80 and now 0.10 means a new draw, so the old
            // direction is discarded.
            if (bowTrajectoryPreviewPlayer != player
                || crosshairDrawProgress + 0.001f < bowTrajectoryPreviewDrawProgress)
            {
                ResetBowTrajectoryPreviewSmoothing();
            }

            // A straight line from spawn to aim point serves as a fallback when the ballistic
            // solve fails.
            Vector3 geometricDirection = LimitAimDirectionToCameraForwardHemisphere(aimPoint - spawnPoint);
            // The preview solve uses the caller's physics values with launch angle 0, no
            // launch-angle compensation, and the single-entry preview cache.
            bool hasBallisticDirection = TryGetBallisticAimDirectionWithPhysics(
                player,
                spawnPoint,
                aimPoint,
                projectileSpeed,
                gravity,
                drag,
                lifetime,
                0f,
                false,
                true,
                out Vector3 ballisticDirection);
            if (!hasBallisticDirection)
            {
                if (geometricDirection.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }
                ballisticDirection = geometricDirection.normalized;
            }

            // Ease toward a changed direction only while the draw advances
            // on the same aim pose; a new aim pose takes the live direction.
            bool samePreviewPose = bowTrajectoryPreviewDirectionReady
                                   && (bowTrajectoryPreviewAimPoint - aimPoint).sqrMagnitude <= 0.0001f;
            bool drawIsAdvancing = crosshairDrawProgress > bowTrajectoryPreviewDrawProgress + 0.0005f;

            // A changed pose cancels easing. On the same pose, easing starts only when the draw
            // advances and the direction moved more than 0.2 degrees. Otherwise the previous
            // easing flag carries over.
            if (!samePreviewPose)
            {
                bowTrajectoryPreviewSmoothingActive = false;
            }
            else if (drawIsAdvancing
                     && Vector3.Angle(bowTrajectoryPreviewDirection, ballisticDirection) > 0.2f)
            {
                bowTrajectoryPreviewSmoothingActive = true;
            }

            if (bowTrajectoryPreviewSmoothingActive && samePreviewPose)
            {
                // Exponential slerp from the previous preview direction
                // toward the live direction.
                float smoothingRate = 18f;
                // Frame-rate independent easing: factor = 1 - exp(-18·dt). At 60 fps (dt ≈ 0.0167)
                // the factor is about 0.26, so about a quarter of the remaining angle is covered
                // per frame. The 0.0001 floor keeps the factor above zero when dt is 0.
                float factor = 1f - Mathf.Exp(-smoothingRate * Mathf.Max(0.0001f, Time.unscaledDeltaTime));
                ballisticDirection = Vector3.Slerp(
                    bowTrajectoryPreviewDirection,
                    ballisticDirection,
                    factor).normalized;

                // Easing ends within 0.05 degrees of the unsmoothed target. For a ballistic result
                // that target is crosshairBallisticPreviewDirection, which the cache holds as the
                // last solve output.
                if (Vector3.Angle(
                        ballisticDirection,
                        hasBallisticDirection ? crosshairBallisticPreviewDirection : geometricDirection) < 0.05f)
                {
                    bowTrajectoryPreviewSmoothingActive = false;
                }
            }
            else
            {
                bowTrajectoryPreviewSmoothingActive = false;
            }

            // The eased direction is stored as the next frame's starting point, even when it turns
            // out near-zero and false is returned below.
            direction = ballisticDirection;
            bowTrajectoryPreviewPlayer = player;
            bowTrajectoryPreviewDirectionReady = true;
            bowTrajectoryPreviewAimPoint = aimPoint;
            bowTrajectoryPreviewDirection = ballisticDirection;
            bowTrajectoryPreviewDrawProgress = crosshairDrawProgress;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            if (IsCrosshairDiagnosticsEnabled())
            {
                crosshairDiagnosticsPreviewDirectionUpdates++;
            }
            return true;
        }

        /// <summary>
        /// Vector3.forward is only a neutral placeholder. Because the ready flag is cleared, the
        /// next preview call cannot treat the stored values as the same pose.
        /// </summary>
        private void ResetBowTrajectoryPreviewSmoothing()
        {
            bowTrajectoryPreviewPlayer = null;
            bowTrajectoryPreviewDirectionReady = false;
            bowTrajectoryPreviewSmoothingActive = false;
            bowTrajectoryPreviewAimPoint = Vector3.zero;
            bowTrajectoryPreviewDirection = Vector3.forward;
            bowTrajectoryPreviewDrawProgress = 0f;
        }

        /// <summary>
        /// Counts the override and records the committed direction only while diagnostics are on.
        /// The text line additionally requires DebugLogging. usedShotSnapshot only selects the
        /// source label in the log.
        /// </summary>
        private void LogCommittedBowAim(
            Vector3 originalDirection,
            Vector3 committedDirection,
            Vector3 aimPoint,
            bool usedShotSnapshot)
        {
            if (!IsCrosshairDiagnosticsEnabled())
            {
                return;
            }

            crosshairDiagnosticsProjectileOverrides++;
            crosshairDiagnosticsLastShotDirection = committedDirection;
            if (Plugin.DebugLogging != null && Plugin.DebugLogging.Value)
            {
                Plugin.Debug(
                    "Bow shot aim committed: " +
                    "AltHeld=" + crosshairAimAltHeldThisFrame + ", " +
                    "latched=" + crosshairBowAimLatchedForDraw + ", " +
                    "active=" + crosshairAimMouseActive + ", " +
                    "offset=(" + crosshairMouseOffset.x.ToString("F1") + "," + crosshairMouseOffset.y.ToString("F1") + "), " +
                    "targetSource=" + (usedShotSnapshot ? "shot-snapshot" : "live-reticle") + ", " +
                    "target=(" + aimPoint.x.ToString("F1") + "," + aimPoint.y.ToString("F1") + "," + aimPoint.z.ToString("F1") + "), " +
                    "direction=(" + originalDirection.x.ToString("F3") + "," + originalDirection.y.ToString("F3") + "," + originalDirection.z.ToString("F3") + ") -> " +
                    "(" + committedDirection.x.ToString("F3") + "," + committedDirection.y.ToString("F3") + "," + committedDirection.z.ToString("F3") + ").");
            }
        }

        /// <summary>
        /// Reads live projectile physics from the attack instance and solves with them. The same
        /// instance acts as the cache identity. direction is zero whenever false is returned,
        /// including when the physics read fails and no solve is attempted.
        /// </summary>
        private bool TryGetBallisticAimDirection(
            object attackInstance,
            Vector3 spawnPoint,
            Vector3 aimPoint,
            bool includeLaunchAngleCompensation,
            bool usePreviewCache,
            out Vector3 direction)
        {
            direction = Vector3.zero;
            bool diagnostics = IsCrosshairDiagnosticsEnabled();
            // Both timestamps are taken only under diagnostics. The physics read and the whole
            // call are timed separately, and each keeps a running total and a peak in Stopwatch
            // ticks.
            long totalStarted = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            long physicsStarted = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            bool physicsRead = TryGetLiveBowProjectilePhysics(
                attackInstance,
                out float speed,
                out float gravity,
                out float drag,
                out float lifetime,
                out float launchAngle);
            if (diagnostics)
            {
                long physicsElapsed = Stopwatch.GetTimestamp() - physicsStarted;
                crosshairDiagnosticsPhysicsReads++;
                crosshairDiagnosticsPhysicsTicks += physicsElapsed;
                if (physicsElapsed > crosshairDiagnosticsPhysicsPeakTicks)
                {
                    crosshairDiagnosticsPhysicsPeakTicks = physicsElapsed;
                }
            }

            bool success = physicsRead && TryGetBallisticAimDirectionWithPhysics(
                attackInstance,
                spawnPoint,
                aimPoint,
                speed,
                gravity,
                drag,
                lifetime,
                launchAngle,
                includeLaunchAngleCompensation,
                usePreviewCache,
                out direction);
            if (!success)
            {
                direction = Vector3.zero;
            }

            if (diagnostics)
            {
                long totalElapsed = Stopwatch.GetTimestamp() - totalStarted;
                crosshairDiagnosticsBallisticTicks += totalElapsed;
                if (totalElapsed > crosshairDiagnosticsBallisticPeakTicks)
                {
                    crosshairDiagnosticsBallisticPeakTicks = totalElapsed;
                }
                if (success)
                {
                    crosshairDiagnosticsBallisticSuccesses++;
                }
            }

            return success;
        }

        /// <summary>
        /// Solves a launch direction that lands a projectile with the given physics on aimPoint
        /// from spawnPoint. With usePreviewCache, results are kept in a single entry keyed by
        /// cacheIdentity and the inputs.
        /// </summary>
        private bool TryGetBallisticAimDirectionWithPhysics(
            object cacheIdentity,
            Vector3 spawnPoint,
            Vector3 aimPoint,
            float projectileSpeed,
            float gravity,
            float drag,
            float lifetime,
            float launchAngle,
            bool includeLaunchAngleCompensation,
            bool usePreviewCache,
            out Vector3 direction)
        {
            direction = Vector3.zero;
            bool diagnostics = IsCrosshairDiagnosticsEnabled();
            long totalStarted = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            Vector3 toTarget = aimPoint - spawnPoint;
            Vector2 horizontalToTarget = new Vector2(toTarget.x, toTarget.z);
            // A target within 1 cm horizontally (straight above or below) has no heading to aim
            // along, so no solve is tried.
            if (horizontalToTarget.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            if (usePreviewCache
                && IsBowTrajectoryPreviewCacheMatch(
                    cacheIdentity,
                    spawnPoint,
                    aimPoint,
                    projectileSpeed,
                    gravity,
                    drag,
                    lifetime,
                    launchAngle))
            {
                // A cache hit returns the stored result, including a stored failure, without
                // solving again.
                if (diagnostics)
                {
                    crosshairDiagnosticsBallisticCacheHits++;
                    AddBallisticDiagnosticTime(totalStarted);
                }
                direction = crosshairBallisticPreviewDirection;
                return crosshairBallisticPreviewValid;
            }

            if (diagnostics)
            {
                crosshairDiagnosticsBallisticSolves++;
            }

            // An invalid entry is written before solving, so a failed solve stays cached as a
            // failure. Repeating the same inputs then returns false through the cache instead of
            // re-running the solver.
            if (usePreviewCache)
            {
                SaveBowTrajectoryPreviewCache(
                    cacheIdentity,
                    spawnPoint,
                    aimPoint,
                    projectileSpeed,
                    gravity,
                    drag,
                    lifetime,
                    launchAngle,
                    Vector3.zero,
                    false);
            }

            long pitchStarted = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            // The solver gets horizontal distance, height difference, speed, gravity, drag, the
            // physics step (fixedDeltaTime, floored at 1 ms) and lifetime. It returns the pitch in
            // radians.
            bool solved = BowBallistics.TrySolvePitch(
                horizontalToTarget.magnitude,
                toTarget.y,
                projectileSpeed,
                gravity,
                drag,
                Mathf.Max(0.001f, Time.fixedDeltaTime),
                lifetime,
                out double pitch);
            if (diagnostics)
            {
                crosshairDiagnosticsPitchSolves++;
                long pitchElapsed = Stopwatch.GetTimestamp() - pitchStarted;
                crosshairDiagnosticsPitchTicks += pitchElapsed;
                if (pitchElapsed > crosshairDiagnosticsPitchPeakTicks)
                {
                    crosshairDiagnosticsPitchPeakTicks = pitchElapsed;
                }
                AddBallisticDiagnosticTime(totalStarted);
            }
            if (!solved)
            {
                return false;
            }

            Vector3 horizontal = new Vector3(horizontalToTarget.x, 0f, horizontalToTarget.y).normalized;
            if (includeLaunchAngleCompensation)
            {
                // launchAngle is in degrees, so it is converted before being added. Example: 5
                // degrees adds about 0.0873 rad to the solved pitch.
                pitch += launchAngle * Mathf.Deg2Rad;
            }
            // Rebuilds the 3D direction from heading and pitch. Example: pitch 0.1 rad gives about
            // 0.995 along the horizontal heading and 0.0998 up.
            direction = horizontal * Mathf.Cos((float)pitch) + Vector3.up * Mathf.Sin((float)pitch);
            direction = LimitAimDirectionToCameraForwardHemisphere(direction);
            if (direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            direction.Normalize();
            if (usePreviewCache)
            {
                SaveBowTrajectoryPreviewCache(
                    cacheIdentity,
                    spawnPoint,
                    aimPoint,
                    projectileSpeed,
                    gravity,
                    drag,
                    lifetime,
                    launchAngle,
                    direction,
                    true);
            }
            return true;
        }

        private void AddBallisticDiagnosticTime(long startedAt)
        {
            long elapsed = Stopwatch.GetTimestamp() - startedAt;
            crosshairDiagnosticsBallisticTicks += elapsed;
            if (elapsed > crosshairDiagnosticsBallisticPeakTicks)
            {
                crosshairDiagnosticsBallisticPeakTicks = elapsed;
            }
        }

        /// <summary>
        /// Cache identity is a reference comparison on the attack object. Spawn and aim points must
        /// match within 5 cm (squared 0.0025), speed within CameraCylinderSafetySkin, gravity
        /// within 0.005, drag within 0.000005, and lifetime and launch angle within 0.05 each.
        /// </summary>
        private bool IsBowTrajectoryPreviewCacheMatch(
            object attackInstance,
            Vector3 spawnPoint,
            Vector3 aimPoint,
            float speed,
            float gravity,
            float drag,
            float lifetime,
            float launchAngle)
        {
            return crosshairBallisticPreviewCacheReady
                && crosshairBallisticPreviewAttack == attackInstance
                && (crosshairBallisticPreviewSpawnPoint - spawnPoint).sqrMagnitude <= 0.0025f
                && (crosshairBallisticPreviewAimPoint - aimPoint).sqrMagnitude <= 0.0025f
                && Mathf.Abs(crosshairBallisticPreviewSpeed - speed) <= CameraCylinderSafetySkin
                && Mathf.Abs(crosshairBallisticPreviewGravity - gravity) <= 0.005f
                && Mathf.Abs(crosshairBallisticPreviewDrag - drag) <= 0.000005f
                && Mathf.Abs(crosshairBallisticPreviewLifetime - lifetime) <= 0.05f
                && Mathf.Abs(crosshairBallisticPreviewLaunchAngle - launchAngle) <= 0.05f;
        }

        /// <summary>
        /// Overwrites the only cache entry. valid=false records an attempted solve that has no
        /// usable direction.
        /// </summary>
        private void SaveBowTrajectoryPreviewCache(
            object attackInstance,
            Vector3 spawnPoint,
            Vector3 aimPoint,
            float speed,
            float gravity,
            float drag,
            float lifetime,
            float launchAngle,
            Vector3 direction,
            bool valid)
        {
            crosshairBallisticPreviewCacheReady = true;
            crosshairBallisticPreviewAttack = attackInstance;
            crosshairBallisticPreviewSpawnPoint = spawnPoint;
            crosshairBallisticPreviewAimPoint = aimPoint;
            crosshairBallisticPreviewSpeed = speed;
            crosshairBallisticPreviewGravity = gravity;
            crosshairBallisticPreviewDrag = drag;
            crosshairBallisticPreviewLifetime = lifetime;
            crosshairBallisticPreviewLaunchAngle = launchAngle;
            crosshairBallisticPreviewDirection = direction;
            crosshairBallisticPreviewValid = valid;
        }

        /// <summary>
        /// Reads speed, gravity, drag, lifetime and launch angle from the attack and its projectile
        /// prefab through member handles. The velocity, projectile and gravity handles are
        /// required. The other handles fall back to defaults. Any exception zeroes every output and
        /// returns false.
        /// </summary>
        private bool TryGetLiveBowProjectilePhysics(
            object attackInstance,
            out float speed,
            out float gravity,
            out float drag,
            out float lifetime,
            out float launchAngle)
        {
            speed = 0f;
            gravity = 0f;
            drag = 0f;
            lifetime = 0f;
            launchAngle = 0f;
            if (attackInstance == null || crosshairAttackProjectileVelocityMember == null || crosshairAttackProjectileMember == null || crosshairProjectileGravityMember == null)
            {
                return false;
            }

            try
            {
                float maxVelocity = CameraRuntimeAccess.Number(crosshairAttackProjectileVelocityMember, attackInstance);
                float minVelocity = crosshairAttackProjectileVelocityMinimumMember != null
                    ? CameraRuntimeAccess.Number(crosshairAttackProjectileVelocityMinimumMember, attackInstance)
                    : maxVelocity;
                AnimationCurve drawCurve = ReadMember(crosshairAttackDrawVelocityCurveMember, attackInstance) as AnimationCurve;
                float drawPercentage = crosshairAttackDrawPercentageMember != null
                    ? Mathf.Clamp01(CameraRuntimeAccess.Number(crosshairAttackDrawPercentageMember, attackInstance))
                    : 1f;
                bool useDrawCurve = crosshairAttackBowDrawMember != null
                                    && ReadMember(crosshairAttackBowDrawMember, attackInstance) is bool bowDraw
                                    && bowDraw;
                GameObject projectilePrefab = ReadMember(crosshairAttackProjectileMember, attackInstance) as GameObject;
                object ammo = crosshairAttackAmmoItemMember != null ? ReadMember(crosshairAttackAmmoItemMember, attackInstance) : null;
                // When the ammo's shared attack names its own projectile prefab, that prefab is
                // used and the ammo's velocities are added to the weapon's. The ammo's draw curve
                // replaces the weapon's only when present.
                if (ammo != null)
                {
                    object shared = ReadMember(crosshairItemSharedMember, ammo);
                    object sharedAttack = ReadMember(crosshairSharedAttackMember, shared);
                    if (sharedAttack != null)
                    {
                        GameObject ammoPrefab = ReadMember(crosshairAttackProjectileMember, sharedAttack) as GameObject;
                        if (ammoPrefab)
                        {
                            projectilePrefab = ammoPrefab;
                            maxVelocity += CameraRuntimeAccess.Number(crosshairAttackProjectileVelocityMember, sharedAttack);
                            if (crosshairAttackProjectileVelocityMinimumMember != null)
                            {
                                minVelocity += CameraRuntimeAccess.Number(crosshairAttackProjectileVelocityMinimumMember, sharedAttack);
                            }
                            if (ReadMember(crosshairAttackDrawVelocityCurveMember, sharedAttack) is AnimationCurve sharedDrawCurve)
                            {
                                drawCurve = sharedDrawCurve;
                            }
                        }
                    }
                }

                if (!projectilePrefab)
                {
                    return false;
                }

                // With bow draw enabled, speed interpolates from minimum to maximum velocity by
                // the curve value at the clamped draw percentage, or by the raw percentage when no
                // usable curve exists. Example: min 2, max 60, draw 0.5, no curve gives 31.
                // Without bow draw, maximum velocity is used.
                speed = useDrawCurve
                    ? Mathf.Lerp(minVelocity, maxVelocity, drawCurve != null && drawCurve.length > 0 ? drawCurve.Evaluate(drawPercentage) : drawPercentage)
                    : maxVelocity;
                launchAngle = crosshairAttackLaunchAngleMember != null
                    ? CameraRuntimeAccess.Number(crosshairAttackLaunchAngleMember, attackInstance)
                    : 0f;
                Component projectile = crosshairProjectileType != null ? projectilePrefab.GetComponent(crosshairProjectileType) : null;
                if (!projectile)
                {
                    return false;
                }

                gravity = CameraRuntimeAccess.Number(crosshairProjectileGravityMember, projectile);
                drag = crosshairProjectileDragMember != null
                    ? Mathf.Max(0f, CameraRuntimeAccess.Number(crosshairProjectileDragMember, projectile))
                    : 0f;
                lifetime = crosshairProjectileTtlMember != null
                    ? CameraRuntimeAccess.Number(crosshairProjectileTtlMember, projectile)
                    : 0f;
                // A non-positive lifetime falls back to 12 before the compatibility adjustment and
                // the final 6..120 clamp.
                if (lifetime <= 0f)
                {
                    lifetime = 12f;
                }

                // A range-extending arrow mod may declare a higher effective
                // range than the prefab values. Feed the predictor the same
                // geometry so its trajectory matches the shot. Without that
                // mod this is a no-op and the prefab values are used.
                BowTrajectoryCompatibility.ApplyLivePathArrowRange(ref gravity, ref lifetime);

                // Clamp runtime lifetime to a wide window so the predictor and
                // the live shot cannot diverge when a range mod pushes the
                // effective range past the input limits.
                lifetime = Mathf.Clamp(lifetime, 6f, 120f);

                // Fails on non-positive or non-finite speed, and on negative or non-finite
                // gravity. Drag is already floored at 0 above.
                return speed > 0.001f && gravity >= 0f && !float.IsNaN(speed) && !float.IsInfinity(speed)
                    && !float.IsNaN(gravity) && !float.IsInfinity(gravity);
            }
            catch
            {
                speed = 0f;
                gravity = 0f;
                drag = 0f;
                lifetime = 0f;
                launchAngle = 0f;
                return false;
            }
        }

        /// <summary>
        /// Timing wrapper. Under diagnostics it counts each call and accumulates total and peak
        /// ticks around the core computation.
        /// </summary>
        private bool ComputeCrosshairAimDirection()
        {
            bool diagnostics = IsCrosshairDiagnosticsEnabled();
            long started = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            if (diagnostics)
            {
                crosshairDiagnosticsAimCalculations++;
            }

            bool success = ComputeCrosshairAimDirectionCore();
            if (diagnostics)
            {
                long elapsed = Stopwatch.GetTimestamp() - started;
                crosshairDiagnosticsAimTicks += elapsed;
                if (elapsed > crosshairDiagnosticsAimPeakTicks)
                {
                    crosshairDiagnosticsAimPeakTicks = elapsed;
                }
            }
            return success;
        }

        /// <summary>
        /// Frame stamp and validity flags are set before any early return, so a failed attempt is
        /// still recorded as computed in this frame, with both the direction and the aim point
        /// invalid.
        /// </summary>
        private bool ComputeCrosshairAimDirectionCore()
        {
            crosshairAimDirectionFrame = Time.frameCount;
            crosshairAimDirectionValid = false;
            crosshairAimPointValid = false;
            if (!crosshairFeatureActive || !crosshairPlayer || !crosshairCamera)
            {
                return false;
            }

            Vector2 point = GetCrosshairScreenPoint(crosshairCamera);
            Ray ray = GetCrosshairAimRay(crosshairCamera, point);
            crosshairAimComputedCamera = crosshairCamera;
            crosshairAimComputedFov = GetEffectiveCrosshairAimFov(crosshairCamera);
            // Reset before the early returns so any failure path leaves the
            // stamps reflecting "no zoom applied" instead of leaking the
            // value from the previous compute.
            crosshairAimComputedZoom = cameraZoomActive ? cameraZoomMagnification : 1f;
            if (ray.direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // An absent setting counts as enabled.
            bool visibleAimRay = Plugin.EnableAimAlongCrosshairDirection == null
                || Plugin.EnableAimAlongCrosshairDirection.Value;
            bool reticleAimOverrideActive = IsCrosshairReticleAimOverrideActive();
            // Direction-only mode: the aim point is placed 1000 m along the reticle ray and is
            // marked valid only under the reticle override. Only with the override does the
            // direction pass through the continuity easing, in direction mode with no collider.
            if (!reticleAimOverrideActive || visibleAimRay)
            {
                crosshairAimPoint = ray.origin + ray.direction.normalized * 1000f;
                crosshairAimPointValid = reticleAimOverrideActive;
                if (IsCrosshairDiagnosticsEnabled())
                {
                    crosshairDiagnosticsLastTarget = reticleAimOverrideActive ? "direction-only" : "reticle-direction";
                    crosshairDiagnosticsLastAimPoint = crosshairAimPoint;
                }
                Vector3 visibleDirection = LimitAimDirectionToCameraForwardHemisphere(ray.direction);
                crosshairAimDirection = reticleAimOverrideActive
                    ? PreserveContinuousBowAim(visibleDirection, false, null)
                    : visibleDirection;
                if (IsCrosshairDiagnosticsEnabled())
                {
                    crosshairDiagnosticsLastAimDirection = crosshairAimDirection;
                }
                return true;
            }

            // Object-target mode needs the player's eye transform. A failed read is swallowed,
            // leaves eye null and fails the computation.
            Transform eye = null;
            try
            {
                eye = ReadMember(crosshairEyeMember, crosshairPlayer) as Transform;
            }
            catch
            {
            }

            if (!eye)
            {
                return false;
            }

            Vector3 aimPoint = ray.origin + ray.direction.normalized * 1000f;
            bool diagnostics = IsCrosshairDiagnosticsEnabled();
            long raycastStarted = diagnostics ? Stopwatch.GetTimestamp() : 0L;
            // Non-allocating raycast into the crosshairAimHits buffer: at most the buffer's length
            // of hits are reported, within 1000 m, on default layers, ignoring triggers. Hit order
            // is not relied on; the loop below picks the nearest hit.
            int hitCount = Physics.RaycastNonAlloc(
                ray,
                crosshairAimHits,
                1000f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            if (diagnostics)
            {
                crosshairDiagnosticsRaycasts++;
                crosshairDiagnosticsRayHits += hitCount;
                long elapsed = Stopwatch.GetTimestamp() - raycastStarted;
                crosshairDiagnosticsRayTicks += elapsed;
                if (elapsed > crosshairDiagnosticsRayPeakTicks)
                {
                    crosshairDiagnosticsRayPeakTicks = elapsed;
                }
            }
            float nearest = float.PositiveInfinity;
            Collider nearestCollider = null;
            Transform playerTransform = crosshairPlayer.transform;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = crosshairAimHits[i];
                // The player's own colliders are skipped. If nothing else is hit, the aim point
                // stays 1000 m along the ray and the target is logged as "no-hit".
                if (!hit.collider || IsOwnCollider(hit.collider, playerTransform) || hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;
                aimPoint = hit.point;
                nearestCollider = hit.collider;
            }

            crosshairAimPoint = aimPoint;
            crosshairAimPointValid = true;
            if (diagnostics)
            {
                crosshairDiagnosticsLastTarget = nearestCollider ? nearestCollider.name : "no-hit";
                crosshairDiagnosticsLastAimPoint = aimPoint;
            }
            // The direction is taken from the eye rather than the camera, so it converges on the
            // point under the reticle. An eye sitting on the aim point (squared distance under
            // 0.0001) fails.
            Vector3 toAim = aimPoint - eye.position;
            if (toAim.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            crosshairAimDirection = PreserveContinuousBowAim(
                LimitAimDirectionToCameraForwardHemisphere(toAim),
                true,
                nearestCollider);
            if (diagnostics)
            {
                crosshairDiagnosticsLastAimDirection = crosshairAimDirection;
            }
            return true;
        }

        /// <summary>
        /// Builds the world ray through a screen point. ApplyCameraZoom runs first so the camera
        /// reflects the current zoom. Unity's own ray is used unless this controller's zoom (above
        /// 1.001x on this camera) or the BetterArchery bow zoom owns the field of view.
        /// </summary>
        private Ray GetCrosshairAimRay(Camera camera, Vector2 screenPoint)
        {
            if (!camera)
            {
                return new Ray();
            }

            ApplyCameraZoom(camera);
            Ray unityRay = camera.ScreenPointToRay(screenPoint);
            bool ourZoomOwnsFov = cameraZoomActive
                && cameraZoomMagnification > 1.001f
                && cameraZoomFovCamera == camera;
            bool betterArcheryOwnsFov = BetterArcheryCompatibility.BowZoomOwnsCameraFov;
            if (!ourZoomOwnsFov && !betterArcheryOwnsFov)
            {
                return unityRay;
            }

            Rect pixelRect = camera.pixelRect;
            if (pixelRect.width <= 0f || pixelRect.height <= 0f)
            {
                return unityRay;
            }

            float aspect = camera.aspect > 0.0001f ? camera.aspect : pixelRect.width / pixelRect.height;
            // Screen point to normalized device coordinates over the camera's pixel rect. Example:
            // a 1920×1080 rect at the origin and point (1440, 540) give ndcX 0.5 and ndcY 0.
            float ndcX = 2f * (screenPoint.x - pixelRect.xMin) / pixelRect.width - 1f;
            float ndcY = 2f * (screenPoint.y - pixelRect.yMin) / pixelRect.height - 1f;
            float effectiveFov = GetEffectiveCrosshairAimFov(camera);
            // Any degenerate step (no perspective solution, or a near-zero world direction) falls
            // back to Unity's ray rather than returning an empty one.
            if (!BowAimDirectionMath.TryGetPerspectiveDirection(
                    ndcX,
                    ndcY,
                    effectiveFov,
                    aspect,
                    out float localX,
                    out float localY,
                    out float localZ))
            {
                return unityRay;
            }

            Vector3 direction = camera.transform.TransformDirection(new Vector3(localX, localY, localZ));
            if (direction.sqrMagnitude < 0.0001f)
            {
                return unityRay;
            }

            return new Ray(camera.transform.position, direction.normalized);
        }

        /// <summary>
        /// Returns 60 degrees when there is no camera.
        /// </summary>
        private static float GetEffectiveCrosshairAimFov(Camera camera)
        {
            if (!camera)
            {
                return 60f;
            }

            // The live camera field of view already is the effective value,
            // so the crosshair tracks what the player sees.
            return camera.fieldOfView;
        }

        /// <summary>
        /// Returns the aim direction to publish. Switching between direction and object-target
        /// mode, or to a different hit collider, starts an eased transition from the last published
        /// crosshairAimDirection. Direction changes on the same collider pass straight through. The
        /// first call after a reset adopts the target immediately.
        /// </summary>
        private Vector3 PreserveContinuousBowAim(
            Vector3 targetDirection,
            bool objectTargetMode,
            Collider targetCollider)
        {
            // Reset smoothing transitions when switching weapons.
            if (crosshairCategory != CrosshairWeaponCategory.Bow)
            {
                crosshairAimTargetInitialized = false;
                crosshairAimTransitionActive = false;
                crosshairAimTransitionPlayer = null;
                return targetDirection;
            }

            // A new player restarts tracking, so the next step adopts the target without easing.
            if (crosshairAimTransitionPlayer != crosshairPlayer)
            {
                crosshairAimTargetInitialized = false;
                crosshairAimTransitionActive = false;
                crosshairAimTransitionPlayer = crosshairPlayer;
            }

            if (!crosshairAimTargetInitialized)
            {
                crosshairAimTargetInitialized = true;
                crosshairAimUsesObjectTarget = objectTargetMode;
                crosshairAimTargetCollider = targetCollider;
                return targetDirection;
            }

            if (crosshairAimUsesObjectTarget != objectTargetMode
                || crosshairAimTargetCollider != targetCollider)
            {
                crosshairAimTransitionActive = true;
            }
            crosshairAimUsesObjectTarget = objectTargetMode;
            crosshairAimTargetCollider = targetCollider;

            if (!crosshairAimTransitionActive)
            {
                return targetDirection;
            }

            // Fast exponential slerp toward the new target direction.
            float elapsed = Mathf.Max(0f, Time.unscaledDeltaTime);
            const float SlerpTimeConstant = 0.045f;
            float factor = 1f - Mathf.Exp(-elapsed / SlerpTimeConstant);
            crosshairAimDirection = Vector3.Slerp(
                crosshairAimDirection,
                targetDirection,
                Mathf.Clamp01(factor)).normalized;

            // Termination: dot > the cos of ~0.1 deg snaps onto the target.
            if (Vector3.Dot(crosshairAimDirection, targetDirection) > 0.9999985f)
            {
                crosshairAimDirection = targetDirection;
                crosshairAimTransitionActive = false;
            }

            return crosshairAimDirection;
        }
    }
}
