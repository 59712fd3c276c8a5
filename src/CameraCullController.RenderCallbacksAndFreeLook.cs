/*
 * Hooks the camera render passes and the game camera's update to add camera culling, zoom,
 * first-person mode and free look. Before culling, one cached gameplay camera gets zoom,
 * first-person player rendering or third-person constraints, the crosshair, the distance HUD and
 * occlusion updates. Before rendering, a zoomed projection matrix is swapped in, and it is
 * restored after rendering. The camera update path reads scroll and zoom input, then enters or
 * leaves first person by writing the camera distance field through reflection. Free look offsets
 * the camera rotation and clears walls, and the mouse-delta readers hide, pass through or scale
 * look input while the crosshair aims, free look runs or zoom is held.
 */
using System;
using System.Buffers;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using KeyCode = UnityEngine.KeyCode;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Compares the player's flat movement since the last call with the flat direction from the
        /// player to the camera. It reports true only after at least two qualifying frames in a row
        /// and once CurrentMovementLeavesOnlyActivationDelay has passed since the first of them.
        /// Example: 0.1 units moved in 0.02 s gives speed 5, and an alignment of 0.08 is at least
        /// 0.035, so the frame qualifies.
        /// </summary>
        private bool IsPlayerMovingTowardCylinder(Transform player, Vector3 cameraDirection)
        {
            if (!player)
            {
                return false;
            }

            Vector3 playerPosition = player.position;
            // The first call after a reset only stores the position, because there is no earlier
            // sample to take a movement delta from.
            if (!previousPlayerPositionReady)
            {
                previousPlayerPosition = playerPosition;
                previousPlayerPositionReady = true;
                return false;
            }

            Vector3 playerMovement = playerPosition - previousPlayerPosition;
            previousPlayerPosition = playerPosition;
            // Height changes are dropped so that jumping or slopes do not count as moving toward
            // the camera.
            playerMovement.y = 0f;

            cameraDirection.y = 0f;
            // A camera almost straight above or below the player has no usable flat direction, so
            // the test fails.
            if (cameraDirection.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            cameraDirection.Normalize();
            float movementDistance = playerMovement.magnitude;
            float alignment = Vector3.Dot(playerMovement, cameraDirection);
            // The 0.001 floor keeps the speed division finite when a frame reports zero unscaled
            // time.
            float deltaTime = Mathf.Max(0.001f, Time.unscaledDeltaTime);
            float movementSpeed = movementDistance / deltaTime;

            // The speed band skips standing jitter and teleports. The alignment test requires the
            // cosine between movement and camera direction to be at least 0.35, which is within
            // about 69.5 degrees.
            bool towardCamera = movementSpeed >= 0.35f
                && movementSpeed <= 12f
                && alignment > 0f
                && alignment >= movementDistance * 0.35f;
            if (towardCamera)
            {
                // The counter stops at 3 because only reaching 2 matters, and the cap keeps it
                // from growing without bound.
                towardCameraMovementFrames = Mathf.Min(towardCameraMovementFrames + 1, 3);
                // The start time is set only on the first qualifying frame, so the activation
                // delay counts from when the movement began.
                if (towardCameraMovementStartedAt < 0f) towardCameraMovementStartedAt = Time.unscaledTime;
            }
            else
            {
                towardCameraMovementFrames = 0;
                towardCameraMovementStartedAt = -1f;
            }

            // Both the consecutive-frame count and the elapsed delay must hold, which filters out
            // single-frame spikes.
            return towardCameraMovementFrames >= 2
                && Time.unscaledTime - towardCameraMovementStartedAt >= CurrentMovementLeavesOnlyActivationDelay;
        }

        /// <summary>
        /// Switches the temporary leaves-only occlusion mode on while the player walks toward the
        /// camera. It applies only when that option and cylinder occlusion are on, the permanent
        /// leaves-only option is off, and a player and camera exist.
        /// </summary>
        private void UpdateMovementLeavesOnly(Transform player, Camera camera)
        {
            if (!Plugin.CameraCullEnabled
                || Plugin.MovementLeavesOnly == null
                || !Plugin.MovementLeavesOnly.Value
                || Plugin.EnableCylinderOcclusion == null
                || !Plugin.EnableCylinderOcclusion.Value
                || (Plugin.LeavesOnly != null && Plugin.LeavesOnly.Value)
                || !player
                || !camera)
            {
                // Clearing the tracking state here makes the next enabled call reseed the position
                // instead of measuring a stale delta across the time the feature was off.
                previousPlayerPositionReady = false;
                towardCameraMovementFrames = 0;
                towardCameraMovementStartedAt = -1f;
                SetTemporaryLeavesOnly(false);
                return;
            }

            // The direction runs from the player's center to the camera, and the movement test
            // compares against it.
            Vector3 cameraDirection = camera.transform.position - GetPlayerCenter(player);
            SetTemporaryLeavesOnly(IsPlayerMovingTowardCylinder(player, cameraDirection));
        }

        /// <summary>
        /// Leaves-only applies when either the temporary movement mode or the permanent configured
        /// option is on.
        /// </summary>
        private bool UsesLeavesOnly()
        {
            return temporaryLeavesOnlyActive
                || (Plugin.LeavesOnly != null && Plugin.LeavesOnly.Value);
        }

        /// <summary>
        /// House pillars are culled only when configured and while the temporary leaves-only mode
        /// is not active.
        /// </summary>
        private bool ShouldCullHousePillars()
        {
            return !temporaryLeavesOnlyActive
                && (Plugin.CullHousePillars != null && Plugin.CullHousePillars.Value);
        }

        /// <summary>
        /// Only a real change of mode resets nextShapeQueryAt to 0. A time check against that value
        /// is then due at once, so the new mode takes effect on the next query.
        /// </summary>
        private void SetTemporaryLeavesOnly(bool enabled)
        {
            if (temporaryLeavesOnlyActive == enabled)
            {
                return;
            }

            temporaryLeavesOnlyActive = enabled;
            nextShapeQueryAt = 0f;
        }

        /// <summary>
        /// Drops the current shape occluders and sets the next query time to 0, so they are rebuilt
        /// under the current settings.
        /// </summary>
        private void ReapplyShapeOcclusionMode()
        {
            ClearShapeOccluders();
            nextShapeQueryAt = 0f;
        }

        /// <summary>
        /// Runs before each camera culls. It handles only the first gameplay camera that gets
        /// cached, and it sends the first-person and third-person branches through different
        /// presentation and occlusion updates before starting the environment cull pass.
        /// </summary>
        private void OnCameraPreCull(Camera camera)
        {
            try
            {
                BeginRuntimePass();
                if (!Plugin.ModEnabled)
                {
                    ResetCameraEnvironment();
                    RestoreAutomaticCrosshairPosition();
                    return;
                }
                if (!IsGameplayCamera(camera))
                {
                    return;
                }
                // Once a live camera is cached, every other gameplay camera is ignored, so
                // per-camera state is only ever set up for one camera.
                if (cachedCamera && camera != cachedCamera)
                {
                    return;
                }
                if (!cachedCamera)
                {
                    cachedCamera = camera;
                }
                // Any environment cull still open on this camera is ended before a new one begins
                // at the end of this method.
                cameraEnvironmentCull.End(camera);
                Transform player;
                // With no local player, zoom, crosshair, occluders, the HUD and environment
                // culling are all put back, so nothing stays applied in menus or during loading.
                if (!TryGetLocalPlayer(out player))
                {
                    RestoreCameraZoomFov();
                    RestoreAutomaticCrosshairPosition();
                    ClearShapeOccluders();
                    distanceHud.Reset();
                    ResetCameraEnvironment();
                    return;
                }

                ApplyCameraZoom(camera);

                // First-person player rendering starts once first person is applied, or as soon as
                // the game camera already sits at first-person distance. That can happen before
                // the distance flag is set.
                if (Plugin.CameraImprovementsEnabled
                    && Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value
                    && (firstPersonDistanceApplied
                        || IsAtFirstPersonCameraDistance(cameraScrollSensitivityInstance)))
                {
                    SetFirstPersonPlayerRendering(player, true);
                }
                else if (!firstPersonDistanceApplied)
                {
                    RestoreFirstPersonPlayerRendering();
                }

                // The first-person branch skips third-person constraints and crosshair placement,
                // reports distance 0 to the HUD, and uses the untimed occlusion update.
                if (firstPersonDistanceApplied)
                {
                    RefreshFirstPersonPresentationAtRender(camera);
                    cameraZoomHudProjection.Invalidate();
                    RestoreAutomaticCrosshairPosition();
                    distanceHud.Observe(0f);
                    UpdateRetainedOverlay();
                    UpdateCameraOcclusionVolumes(camera, player);
                    BeginCameraEnvironmentRender(camera, player);
                    return;
                }

                ConstrainThirdPersonCameraTransform(camera, player);
                cameraZoomHudProjection.Invalidate();
                UpdateAutomaticCrosshairPosition(camera, player);
                if (Plugin.CameraImprovementsEnabled && Plugin.ShowCameraDistanceHud != null && Plugin.ShowCameraDistanceHud.Value)
                {
                    distanceHud.Observe(GetEffectiveCameraDistance());
                }
                else
                {
                    distanceHud.Reset();
                }
                UpdateRetainedOverlay();
                // The timed occlusion variant is used in third person, while the first-person
                // branch calls the untimed one every frame.
                UpdateCameraOcclusionVolumesTimed(camera, player);
                BeginCameraEnvironmentRender(camera, player);
            }
            catch (Exception ex)
            {
                // On failure the environment cull is ended, so an exception after
                // BeginCameraEnvironmentRender does not leave the camera altered.
                cameraEnvironmentCull.End(camera);
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Runs just before rendering. It reapplies zoom and installs the zoomed projection for
        /// this render only, and OnCameraPostRender removes it again.
        /// </summary>
        private void OnCameraPreRender(Camera camera)
        {
            try
            {
                // The identity pass is started before any early return, so it begins for every
                // camera.
                CameraRuntimeCameraIdentity.BeginPass();
                if (!Plugin.ModEnabled || !camera || !IsGameplayCamera(camera))
                {
                    return;
                }
                if (cachedCamera && camera != cachedCamera)
                {
                    return;
                }
                if (!cachedCamera)
                {
                    cachedCamera = camera;
                }
                ApplyCameraZoom(camera);
                ApplyCameraZoomProjection(camera);
                if (firstPersonDistanceApplied)
                {
                    BeginFirstPersonMotionBlurGuard(camera);
                }
            }
            catch (Exception ex)
            {
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Ends every per-render change for this camera. The zoom projection is restored only for
        /// the camera it was applied to.
        /// </summary>
        private void OnCameraPostRender(Camera camera)
        {
            cameraEnvironmentCull.End(camera);
            firstPersonRenderHeading.End(camera);
            firstPersonMotionBlur.EndRender(camera);
            if (cameraZoomProjectionApplied && camera == cameraZoomProjectionCamera)
            {
                RestoreCameraZoomProjection();
            }
        }

        /// <summary>
        /// Swaps the camera's projection and non-jittered projection for zoomed versions and saves
        /// the originals, so RestoreCameraZoomProjection can undo the change.
        /// </summary>
        private void ApplyCameraZoomProjection(Camera camera)
        {
            // A projection left over from an earlier render is restored first, so the saved
            // original is never a zoomed matrix.
            if (cameraZoomProjectionApplied)
            {
                RestoreCameraZoomProjection();
            }
            if (!camera || !IsComposedCameraZoomActive(camera))
            {
                return;
            }

            Matrix4x4 originalProjection = camera.projectionMatrix;
            Matrix4x4 zoomedProjection = GetZoomPerspective(camera);
            Matrix4x4 originalNonJittered = camera.nonJitteredProjectionMatrix;
            // A non-jittered matrix counts as present only if both of its diagonal scale terms are
            // positive. Otherwise it is neither compared nor replaced.
            bool hasNonJittered = originalNonJittered.m00 > 0.0001f && originalNonJittered.m11 > 0.0001f;
            // When the current matrices already match the zoom scale within 0.001, nothing is
            // changed or saved, and no restore is needed.
            if (Mathf.Abs(originalProjection.m00 - zoomedProjection.m00) < 0.001f
                && Mathf.Abs(originalProjection.m11 - zoomedProjection.m11) < 0.001f
                && (!hasNonJittered
                    || (Mathf.Abs(originalNonJittered.m00 - zoomedProjection.m00) < 0.001f
                        && Mathf.Abs(originalNonJittered.m11 - zoomedProjection.m11) < 0.001f)))
            {
                return;
            }

            // The zoomed matrix passes through CameraZoomHudProjection.MatchFovScale with the
            // current matrix as its base, and the non-jittered matrix gets the same treatment.
            Matrix4x4 zoomedStable = CameraZoomHudProjection.MatchFovScale(
                originalProjection,
                zoomedProjection);
            Matrix4x4 zoomedNonJittered = originalNonJittered;
            if (hasNonJittered)
            {
                zoomedNonJittered = CameraZoomHudProjection.MatchFovScale(
                    originalNonJittered,
                    zoomedProjection);
            }

            // The originals and the applied matrices are both saved before the camera is written,
            // because the restore compares against the applied values.
            cameraZoomProjectionCamera = camera;
            cameraZoomOriginalProjectionMatrix = originalProjection;
            cameraZoomOriginalNonJitteredProjectionMatrix = originalNonJittered;
            cameraZoomAppliedProjectionMatrix = zoomedStable;
            cameraZoomAppliedNonJitteredProjectionMatrix = zoomedNonJittered;
            cameraZoomProjectionApplied = true;
            camera.projectionMatrix = zoomedStable;
            if (hasNonJittered)
            {
                camera.nonJitteredProjectionMatrix = zoomedNonJittered;
            }
        }

        /// <summary>
        /// Puts back the saved matrices only if the camera still holds exactly what was applied. A
        /// matrix that something else set after that is left alone. The flags are always cleared.
        /// </summary>
        private void RestoreCameraZoomProjection()
        {
            Camera camera = cameraZoomProjectionCamera;
            if (camera)
            {
                if (MatricesApproximatelyEqual(
                    camera.projectionMatrix,
                    cameraZoomAppliedProjectionMatrix))
                {
                    camera.projectionMatrix = cameraZoomOriginalProjectionMatrix;
                }
                if (MatricesApproximatelyEqual(
                    camera.nonJitteredProjectionMatrix,
                    cameraZoomAppliedNonJitteredProjectionMatrix))
                {
                    camera.nonJitteredProjectionMatrix =
                        cameraZoomOriginalNonJitteredProjectionMatrix;
                }
            }
            cameraZoomProjectionCamera = null;
            cameraZoomProjectionApplied = false;
        }

        /// <summary>
        /// Compares all 16 elements with a tolerance of 0.0001, so float round-trips through the
        /// camera still count as equal.
        /// </summary>
        private static bool MatricesApproximatelyEqual(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
            {
                if (Mathf.Abs(a[i] - b[i]) > 0.0001f) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after the game camera updates. It applies distance limits, free-look rotation,
        /// free-look wall clearance, first-person effects and zoom, in that order.
        /// </summary>
        internal void OnGameCameraUpdated(object gameCameraInstance)
        {
            try
            {
                if (!Plugin.ModEnabled)
                {
                    return;
                }
                // Limits are applied before the player check, so they hold even when no local
                // player exists.
                ApplyConfiguredCameraLimits(gameCameraInstance);
                Transform player;
                if (!TryGetLocalPlayer(out player))
                {
                    RestoreFirstPersonCameraEffects();
                    RestoreThirdPersonCameraFov();
                    ClearShapeOccluders();
                    return;
                }

                // Falls back to the general gameplay camera when the camera instance yields none.
                Camera camera = GetCameraFromGameCamera(gameCameraInstance) ?? GetGameplayCamera();
                if (!camera || !IsGameplayCamera(camera))
                {
                    RestoreFirstPersonCameraEffects();
                    RestoreThirdPersonCameraFov();
                    return;
                }

                {
                    // The rotation is read, offset by free look and written back in one step, and
                    // wall clearance then uses the new orientation.
                    Quaternion rotation = camera.transform.rotation;
                    ApplyFreeLook(gameCameraInstance, ref rotation);
                    camera.transform.rotation = rotation;
                    ApplyFreeLookWallClearance(gameCameraInstance, camera);
                }

                ApplyFirstPersonCameraEffects(gameCameraInstance);
                ApplyCameraZoom(camera);
                cameraZoomHudProjection.Invalidate();
            }
            catch (Exception ex)
            {
                Plugin.Report(ex);
            }
        }

        /// <summary>
        /// Zoom counts as active only for the camera whose FOV was changed, and only while its
        /// original FOV is more than 0.01 degrees above the applied one. Example: 60 against 30
        /// counts, 60 against 59.995 does not.
        /// </summary>
        private bool IsComposedCameraZoomActive(Camera camera)
        {
            return camera
                && cameraZoomFovCamera == camera
                && cameraZoomOriginalFov > cameraZoomAppliedFov + 0.01f;
        }

        /// <summary>
        /// Runs before the game camera updates. It records scroll intent for first-person entry,
        /// which ApplyFirstPersonCameraMode checks later in the same frame, and it handles
        /// scrolling out of first person.
        /// </summary>
        internal void PrepareGameCameraUpdate(object gameCameraInstance)
        {
            if (gameCameraInstance == null)
            {
                return;
            }
            // The instance is stored even when the mod is off, because the pre-cull first-person
            // distance check reads it.
            cameraScrollSensitivityInstance = gameCameraInstance;

            if (!Plugin.ModEnabled)
            {
                return;
            }

            // With camera improvements off, first person, zoom and FOV are restored and all zoom
            // and free-look state is reset, so turning them back on starts clean.
            if (!Plugin.CameraImprovementsEnabled)
            {
                RestoreFirstPersonCamera();
                RestoreFirstPersonCameraEffects();
                RestoreCameraZoomFov();
                RestoreThirdPersonCameraFov();
                cameraZoomMagnification = 1f;
                cameraZoomTargetMagnification = 1f;
                cameraZoomActive = false;
                cameraZoomWasHeld = false;
                zoomInputFrame = -1;
                zoomInputHeldCached = false;
                freeLookActive = false;
                freeLookReturning = false;
                freeLookYaw = 0f;
                freeLookPitch = 0f;
                freeLookInitialTransformReady = false;
                return;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            // Scroll counts as zero while the building-hammer block applies. Otherwise it is
            // scaled to the configured step.
            float cameraScroll = Plugin.ShouldBlockCameraDistanceScrollWhileBuildingHammerEquipped
                ? 0f
                : ScaleCameraScrollForConfiguredStep(ReadCameraScroll());
            bool zoomInputHeldBeforeScroll = IsZoomInputHeld();
            // In third person, positive scroll records a first-person request with its frame and
            // amount. Negative scroll cancels the request, and so does holding the zoom key,
            // because the scroll then belongs to zoom.
            if (!firstPersonDistanceApplied)
            {
                if (zoomInputHeldBeforeScroll)
                {
                    firstPersonScrollRequested = false;
                    firstPersonScrollFrame = -1;
                    firstPersonScrollStartDistance = 0f;
                    firstPersonScrollAmount = 0f;
                }
                else if (cameraScroll > 0.001f)
                {
                    firstPersonScrollRequested = true;
                    firstPersonScrollFrame = Time.frameCount;
                    firstPersonScrollAmount = cameraScroll;
                }
                else if (cameraScroll < -0.001f)
                {
                    firstPersonScrollRequested = false;
                    firstPersonScrollFrame = -1;
                    firstPersonScrollStartDistance = 0f;
                    firstPersonScrollAmount = 0f;
                }
            }
            UpdateCameraZoom();
            ApplyConfiguredCameraLimits(gameCameraInstance);
            // The starting distance is read only in the frame of the request and after the limits,
            // so the entry test compares against the clamped distance.
            if (firstPersonScrollRequested && firstPersonScrollFrame == Time.frameCount)
            {
                firstPersonScrollStartDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, 0f);
            }

            // Scrolling out in third person shows the distance HUD at once, if that HUD is
            // enabled.
            if (cameraScroll < -0.001f
                && !zoomInputHeldBeforeScroll
                && !firstPersonDistanceApplied
                && Plugin.ShowCameraDistanceHud != null
                && Plugin.ShowCameraDistanceHud.Value)
            {
                distanceHud.ShowCurrent(GetEffectiveCameraDistance());
            }

            // In first person, scrolling out leaves first person and writes the minimum distance,
            // so third person resumes at its closest point. Example: scroll -1 with sensitivity 2
            // gives a zoom step of 2, which is above 0.001.
            if (firstPersonDistanceApplied && !zoomInputHeldBeforeScroll)
            {
                float zoomSensitivity = ReadFloatField(gameCameraZoomSensitivityField, gameCameraInstance, 1f);
                float zoomStep = -cameraScroll * Mathf.Max(0.01f, zoomSensitivity);
                float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f);
                if (zoomStep > 0.001f)
                {
                    RestoreFirstPersonCamera();
                    firstPersonScrollRequested = false;
                    firstPersonScrollFrame = -1;
                    firstPersonScrollStartDistance = 0f;
                    firstPersonScrollAmount = 0f;
                    WriteFloatField(gameCameraDistanceField, gameCameraInstance, minimumDistance);
                }
            }

        }

        /// <summary>
        /// Enters or leaves first person by writing the game camera distance field through
        /// reflection. While first person is applied, the field is held at 0.
        /// </summary>
        internal void ApplyFirstPersonCameraMode(object gameCameraInstance)
        {
            if (gameCameraInstance == null)
            {
                return;
            }

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            if (gameCameraDistanceField == null)
            {
                return;
            }

            bool controllerWillApply = !Application.isBatchMode
                && Plugin.CameraImprovementsEnabled
                && Plugin.EnableFirstPersonCamera != null
                && Plugin.EnableFirstPersonCamera.Value;
            // The minimum-distance adjustment runs before the early exit, so it is also applied
            // when first person is off.
            ApplyFirstPersonMinimumDistance(gameCameraInstance, controllerWillApply);

            if (!controllerWillApply)
            {
                RestoreFirstPersonCamera();
                return;
            }

            float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f);
            float currentDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, minimumDistance);

            bool controllerChanged = firstPersonCameraInstance != gameCameraInstance;
            if (!firstPersonDistanceApplied || controllerChanged)
            {
                float zoomSensitivity = ReadFloatField(gameCameraZoomSensitivityField, gameCameraInstance, 1f);
                // Entry needs a scroll request from this same frame that started above the minimum
                // and would reach it. Example: start 1.5, amount 1, sensitivity 1 gives 0.5, which
                // is within min 0.5 + 0.01.
                bool scrollReachesMinimumDistance = firstPersonScrollStartDistance - firstPersonScrollAmount
                    * Mathf.Max(0.01f, zoomSensitivity) <= minimumDistance + 0.01f;
                bool userRequestedFirstPerson = firstPersonScrollRequested
                    && firstPersonScrollFrame == Time.frameCount
                    && firstPersonScrollStartDistance > minimumDistance + 0.01f
                    && scrollReachesMinimumDistance;
                // Without a valid request, the camera stays in third person. If it already rests
                // at the minimum, it is pushed to min + 0.02, just past the 0.01 band, so it is
                // not read as being at first-person distance.
                if (currentDistance > minimumDistance + 0.01f || !userRequestedFirstPerson)
                {
                    if (!firstPersonDistanceApplied
                        && currentDistance <= minimumDistance + 0.01f)
                    {
                        WriteFloatField(gameCameraDistanceField, gameCameraInstance, minimumDistance + 0.02f);
                    }
                    return;
                }

                // The third-person distance is saved with CameraCylinderSafetySkin as a floor, and
                // all scroll request state is cleared so the same scroll cannot trigger again.
                savedThirdPersonDistance = Mathf.Max(CameraCylinderSafetySkin, currentDistance);
                firstPersonCameraInstance = gameCameraInstance;
                firstPersonDistanceApplied = true;
                firstPersonScrollGate.Reset();
                firstPersonScrollRequested = false;
                firstPersonScrollFrame = -1;
                firstPersonScrollStartDistance = 0f;
                firstPersonScrollAmount = 0f;
            }
            else if (currentDistance > minimumDistance + 0.01f)
            {
                firstPersonCameraInstance = null;
                firstPersonDistanceApplied = false;
                ResetFirstPersonWorld();
                return;
            }

            // Reached only on entry or while staying in first person. Each call writes 0 so the
            // game keeps the camera at the eye.
            WriteFloatField(gameCameraDistanceField, gameCameraInstance, 0f);
        }

        /// <summary>
        /// Adds a yaw and pitch offset to the camera rotation while the free-look key is held, then
        /// eases that offset back to zero after release. The offset is applied to the rotation
        /// captured on the press.
        /// </summary>
        internal void ApplyFreeLook(object gameCameraInstance, ref Quaternion cameraRotation)
        {
            // Crosshair mouse aim, and the short window before it resumes, take over the mouse, so
            // free look is cancelled without a return animation.
            if (crosshairFeatureActive
                && crosshairPlayer
                && Plugin.BowCrosshairMouseAimEnabled
                && (RefreshCrosshairAimMouseState(crosshairPlayer)
                    || Time.unscaledTime < crosshairAimMouseResumeAt))
            {
                freeLookActive = false;
                freeLookReturning = false;
                freeLookYaw = 0f;
                freeLookPitch = 0f;
                freeLookInputFrame = -1;
                freeLookInitialTransformReady = false;
                return;
            }

            bool freeLookWillApply = !Application.isBatchMode
                && Plugin.CameraImprovementsEnabled
                && Plugin.EnableFirstPersonFreeLook != null
                && Plugin.EnableFirstPersonFreeLook.Value;
            bool freeLookKeyHeld = freeLookWillApply && IsFreeLookKeyHeld();
            if (!freeLookWillApply || !TryGetLocalPlayer(out _))
            {
                freeLookActive = false;
                freeLookReturning = false;
                freeLookYaw = 0f;
                freeLookPitch = 0f;
                freeLookInputFrame = -1;
                freeLookInitialTransformReady = false;
                return;
            }

            // On the press, the current rotation becomes the fixed base and the offsets start from
            // zero.
            if (freeLookKeyHeld && !freeLookActive)
            {
                freeLookActive = true;
                freeLookReturning = false;
                freeLookCharacterYaw = cameraRotation.eulerAngles.y;
                freeLookYaw = 0f;
                freeLookPitch = 0f;
                freeLookInputFrame = -1;
                freeLookInitialRotation = cameraRotation;
                freeLookInitialTransformReady = true;
            }

            if (freeLookKeyHeld)
            {
                // Mouse input is read at most once per frame, so several calls in one frame cannot
                // add the same delta twice.
                if (freeLookInputFrame != Time.frameCount)
                {
                    freeLookInputFrame = Time.frameCount;
                    Vector2 mouseDelta = ReadCameraMouseDelta();
                    // 0.5 degrees per unit of mouse delta. Yaw is clamped to ±120 and pitch to
                    // ±90, and pitch subtracts the vertical delta so that moving the mouse up
                    // tilts the view up.
                    freeLookYaw = Mathf.Clamp(freeLookYaw + mouseDelta.x * 0.5f, -120f, 120f);
                    freeLookPitch = Mathf.Clamp(freeLookPitch - mouseDelta.y * 0.5f, -90f, 90f);
                }
            }
            else if (!freeLookKeyHeld && freeLookActive)
            {
                // Releasing the key starts the return instead of snapping back.
                freeLookActive = false;
                freeLookReturning = true;
                freeLookInputFrame = -1;
            }

            if (freeLookReturning)
            {
                float deltaTime = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
                // Frame-rate independent exponential easing at rate 8 per second. At 60 fps, 1 -
                // e^(-8/60) is about 0.125, so about 12.5% of the remaining offset is removed each
                // frame.
                float returnStep = 1f - Mathf.Exp(-8f * deltaTime);
                freeLookYaw = Mathf.Lerp(freeLookYaw, 0f, returnStep);
                freeLookPitch = Mathf.Lerp(freeLookPitch, 0f, returnStep);
                // Below 0.01 degrees the offsets snap to zero and the return ends.
                if (Mathf.Abs(freeLookYaw) < 0.01f && Mathf.Abs(freeLookPitch) < 0.01f)
                {
                    freeLookYaw = 0f;
                    freeLookPitch = 0f;
                    freeLookReturning = false;
                    freeLookInputFrame = -1;
                    freeLookInitialTransformReady = false;
                }
            }
            else if (!freeLookKeyHeld && !freeLookActive)
            {
                freeLookActive = false;
                freeLookReturning = false;
                freeLookYaw = 0f;
                freeLookPitch = 0f;
                freeLookInputFrame = -1;
                freeLookInitialTransformReady = false;
                return;
            }

            // While the key is held, the offset is applied to the captured rotation, so the game's
            // own rotation changes are ignored. During the return, it is applied to the live
            // rotation.
            Quaternion baseRotation = freeLookActive && freeLookInitialTransformReady
                ? freeLookInitialRotation
                : cameraRotation;
            cameraRotation = baseRotation * Quaternion.Euler(freeLookPitch, freeLookYaw, 0f);
        }

        /// <summary>
        /// Pulls the camera in toward the player when free look swings it into a wall. This runs
        /// only with standard camera collision, not cylinder collision, and only in third person
        /// while free look is active or returning.
        /// </summary>
        private void ApplyFreeLookWallClearance(object gameCameraInstance, Camera camera)
        {
            Vector3 playerCenter;
            if (!Plugin.CameraCollisionEnabled
                || Plugin.CameraCylinderCollisionEnabled
                || !Plugin.CameraImprovementsEnabled
                || (!freeLookActive && !freeLookReturning)
                || firstPersonDistanceApplied
                || !camera
                || !TryGetCameraOffsetEyePosition(gameCameraInstance, out playerCenter))
            {
                return;
            }

            // Removing the configured base offset gives the point the clearance is measured from.
            playerCenter -= GetConfiguredCameraBaseOffset();
            Vector3 desiredDirection = camera.transform.position - playerCenter;
            float desiredDistance = desiredDirection.magnitude;
            // Below 0.5 units there is too little distance to clear, so the camera is left as is.
            if (desiredDistance < 0.5f)
            {
                return;
            }

            float nearHalfWidth = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)
                                  * camera.aspect
                                  * Mathf.Max(camera.nearClipPlane, 0.15f);
            float yawAngle = Mathf.Min(Mathf.Abs(freeLookYaw), 90f);
            float yawFraction = Mathf.Sin(yawAngle * Mathf.Deg2Rad);
            // The probe widens with sideways look. At yaw 0 it equals the lens radius, and at 90
            // it adds the larger of 0.6 and nearHalfWidth. Example: FOV 60, aspect 16/9, near 0.3
            // gives about 0.31, so 0.6 is used, and yaw 30 adds 0.6 * 0.5 = 0.3.
            float probeRadius = CameraLensRadius + Mathf.Max(0.6f, nearHalfWidth) * yawFraction;
            // The widened radius passes through GetEffectiveCameraProbeRadius before use. When
            // advancedCeilingActive is set, the advanced wall test decides the position instead of
            // the nearest-solid probe.
            probeRadius = GetEffectiveCameraProbeRadius(probeRadius);
            if (advancedCeilingActive)
            {
                float wallHit;
                if (TryFindAdvancedWallCollision(playerCenter, camera.transform.position, probeRadius, out wallHit))
                {
                    camera.transform.position = GetAdvancedWallSafePosition(
                        playerCenter,
                        camera.transform.position,
                        wallHit);
                }
                return;
            }

            float nearestSolid;
            if (!GameCameraPatch.TryFindNearestSolid(
                     playerCenter,
                     desiredDirection,
                     desiredDistance,
                     false,
                     out nearestSolid,
                     probeRadius))
            {
                return;
            }

            // The camera stops CameraLensSkin short of the hit, but never closer than 0.35. It is
            // only ever moved closer, never pushed farther out.
            float safeDistance = Mathf.Max(0.35f, nearestSolid - CameraLensSkin);
            if (safeDistance < desiredDistance)
            {
                // The position is scaled along the same direction, so the view angle is kept while
                // the distance shrinks.
                camera.transform.position = playerCenter + desiredDirection * (safeDistance / desiredDistance);
            }
        }

        /// <summary>
        /// Clears the local player's look input when camera input is blocked or the free-look key
        /// is held, so the character does not turn with the camera. Crosshair aim may take the
        /// input first.
        /// </summary>
        internal void SuppressPlayerLookDuringFreeLook(object playerInstance, ref Vector2 mouseLook)
        {
            Component component = playerInstance as Component;
            if (component is null)
            {
                return;
            }

            EnsureReflection();
            // Other player instances are ignored. Only the one returned by the static local-player
            // member is affected.
            if (ReadStaticMember(localPlayerMember) != component)
            {
                return;
            }

            if (IsCameraInputBlocked())
            {
                mouseLook = Vector2.zero;
                return;
            }

            if (TryConsumeCrosshairAimMouseLook(component, ref mouseLook))
            {
                return;
            }

            if (Plugin.CameraImprovementsEnabled
                && Plugin.EnableFirstPersonFreeLook != null
                && Plugin.EnableFirstPersonFreeLook.Value
                && IsFreeLookKeyHeld())
            {
                mouseLook = Vector2.zero;
            }
        }

        /// <summary>
        /// In first person, points a dodge along the player's movement direction. It falls back to
        /// the current velocity when the move direction is about zero, and leaves the dodge
        /// unchanged when both are zero once flattened.
        /// </summary>
        internal void ApplyFirstPersonRollDirection(object playerInstance, ref Vector3 dodgeDirection)
        {
            if (!firstPersonDistanceApplied
                || Plugin.EnableFirstPersonCamera == null
                || !Plugin.EnableFirstPersonCamera.Value)
            {
                return;
            }

            Component component = playerInstance as Component;
            if (component is null)
            {
                return;
            }

            EnsureReflection();
            object value = ReadMember(playerMoveDirMember, component);
            Vector3 direction = value is Vector3 ? (Vector3)value : Vector3.zero;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                value = ReadMember(playerCurrentVelocityMember, component);
                if (value is Vector3)
                {
                    direction = (Vector3)value;
                }
            }

            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            dodgeDirection = direction.normalized;
        }

        /// <summary>
        /// Tells whether the configured free-look shortcut is held. It checks the shortcut first,
        /// then direct Unity key state with Right Alt accepted for Left Alt, and every modifier
        /// must be held too. Any exception counts as not held.
        /// </summary>
        private bool IsFreeLookKeyHeld()
        {
            if (IsCameraInputBlocked())
            {
                // While camera input is blocked, the current state is kept, so free look neither
                // starts nor drops during the block.
                return freeLookActive;
            }

            try
            {
                if (Plugin.FirstPersonFreeLookKey == null)
                {
                    return false;
                }

                KeyboardShortcut shortcut = Plugin.FirstPersonFreeLookKey.Value;
                if (shortcut.MainKey == KeyCode.None)
                {
                    return false;
                }

                if (shortcut.IsPressed())
                {
                    return true;
                }

                bool mainHeld = IsUnityKeyHeld(shortcut.MainKey);
                if (!mainHeld
                    && shortcut.MainKey == KeyCode.LeftAlt)
                {
                    mainHeld = IsUnityKeyHeld(KeyCode.RightAlt);
                }
                if (!mainHeld && !HasDirectKeyInput())
                {
                    return false;
                }

                if (!mainHeld)
                {
                    return false;
                }

                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (modifier != KeyCode.None && !IsUnityKeyHeld(modifier))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the static ZInput.GetMouseDelta method once by reflection and caches it as a
        /// delegate. If the lookup fails or a call throws, the result is a zero delta.
        /// </summary>
        private Vector2 ReadCameraMouseDelta()
        {
            if (IsCameraInputBlocked())
            {
                return Vector2.zero;
            }
            // The attempt flag is set before the lookup, so a failed lookup is not retried every
            // frame.
            if (!zInputMouseDeltaLookupAttempted)
            {
                zInputMouseDeltaLookupAttempted = true;
                try
                {
                    Type zinputType = AccessTools.TypeByName("ZInput");
                    zInputGetMouseDeltaMethod = zinputType?.GetMethod(
                        "GetMouseDelta",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (zInputGetMouseDeltaMethod != null)
                    {
                        zInputGetMouseDeltaDelegate =
                            (Func<Vector2>)Delegate.CreateDelegate(
                                typeof(Func<Vector2>),
                                zInputGetMouseDeltaMethod);
                    }
                }
                catch
                {
                    zInputGetMouseDeltaMethod = null;
                    zInputGetMouseDeltaDelegate = null;
                }
            }

            if (zInputGetMouseDeltaDelegate != null)
            {
                try { return zInputGetMouseDeltaDelegate(); }
                catch { return Vector2.zero; }
            }

            return Vector2.zero;
        }

        /// <summary>
        /// While crosshair mouse aim is active, the delta goes to the crosshair and the player gets
        /// none. Otherwise the normal free-look and zoom handling applies.
        /// </summary>
        internal Vector2 ReadPlayerControllerMouseDelta()
        {
            Vector2 delta = ReadCameraMouseDelta();
            if (crosshairFeatureActive && crosshairPlayer && RefreshCrosshairAimMouseState(crosshairPlayer))
            {
                AccumulateCrosshairAimMouseDelta(delta);
                return Vector2.zero;
            }
            return ReadCameraMouseDeltaForVanilla(delta);
        }

        internal Vector2 ReadCameraMouseDeltaForVanilla()
        {
            return ReadCameraMouseDeltaForVanilla(ReadCameraMouseDelta());
        }

        /// <summary>
        /// Gives the game's look delta: zero during crosshair aim, raw during free look or without
        /// zoom, and scaled down while zoomed.
        /// </summary>
        private Vector2 ReadCameraMouseDeltaForVanilla(Vector2 delta)
        {
            if (crosshairFeatureActive
                && crosshairPlayer
                && RefreshCrosshairAimMouseState(crosshairPlayer))
            {
                return Vector2.zero;
            }

            if (Plugin.CameraImprovementsEnabled
                && Plugin.EnableFirstPersonFreeLook != null
                && Plugin.EnableFirstPersonFreeLook.Value
                && IsFreeLookKeyHeld())
            {
                return delta;
            }

            if (!IsZoomInputHeld())
            {
                return delta;
            }

            // On the first frame zoom is held, magnification starts at the default clamped to 1 to
            // 40, then to 1 up to the maximum, which is itself clamped to 2 to 40. Example:
            // default 2 with max 20 starts at 2.
            if (!cameraZoomWasHeld)
            {
                float maximumMagnification = Plugin.CameraZoomMaxMagnification != null
                    ? Mathf.Clamp(Plugin.CameraZoomMaxMagnification.Value, 2f, 40f)
                    : 20f;
                float defaultMagnification = Plugin.CameraZoomDefaultMagnification != null
                    ? Mathf.Clamp(Plugin.CameraZoomDefaultMagnification.Value, 1f, 40f)
                    : 2f;
                cameraZoomTargetMagnification = Mathf.Clamp(
                    defaultMagnification,
                    1f,
                    maximumMagnification);
                cameraZoomMagnification = cameraZoomTargetMagnification;
                cameraZoomWasHeld = true;
                cameraZoomActive = cameraZoomMagnification > 1.001f;
            }

            if (!cameraZoomActive || cameraZoomMagnification <= 1.001f)
            {
                return delta;
            }

            float magnification = Mathf.Max(1f, cameraZoomMagnification);
            float sensitivityFactor = Plugin.CameraZoomMouseSensitivityFactor != null
                ? Mathf.Clamp(Plugin.CameraZoomMouseSensitivityFactor.Value, 0.01f, 1f)
                : 0.2f;
            // Sensitivity falls with magnification to the power -0.75 and is clamped to 0.005 to
            // 1. Example: with factor 0.2, magnification 2 gives about 0.119 and magnification 20
            // about 0.021.
            float scale = Mathf.Clamp(
                Mathf.Pow(magnification, -0.75f) * sensitivityFactor,
                0.005f,
                1f);
            return delta * scale;
        }
    }
}
