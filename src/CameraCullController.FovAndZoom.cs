/*
 * Manages the gameplay camera's field of view, the first-person view pose, mouse-wheel input and a
 * magnification zoom for the local player. Key and scroll input are read through methods on
 * UnityEngine.Input or ZInput that are looked up by reflection once and then cached. Many values
 * are cached per frame by storing Time.frameCount, so several callers in one frame share one
 * scroll read, one zoom-held answer and one computed step. The first-person and third-person FOV
 * overrides each remember their camera and its FOV before the override, so the Restore methods can
 * put it back, and applying one override first releases the other. UpdateCameraZoom computes a
 * smoothed magnification, and ApplyCameraZoom combines it with any bow zoom magnification into the
 * camera FOV.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CameraCull;

// Third-person and first-person camera handling.
internal sealed partial class CameraCullController : MonoBehaviour
{
    /// <summary>
    /// Reports whether a key is held, trying UnityEngine.Input.GetKey first and ZInput.GetKey
    /// second, and returns false when neither can answer. Each lookup runs once per controller, and
    /// a failed lookup leaves both its method and its delegate null.
    /// </summary>
    private bool IsUnityKeyHeld(KeyCode key)
    {
        // The attempted flag is set before the lookup, so a lookup that throws is not retried on
        // every call.
        if (!unityInputGetKeyLookupAttempted)
        {
            unityInputGetKeyLookupAttempted = true;
            try
            {
                // The type is tried by plain name first, then by assembly-qualified names for the
                // UnityEngine and UnityEngine.CoreModule assemblies.
                var inputType = AccessTools.TypeByName("UnityEngine.Input") ??
                                Type.GetType("UnityEngine.Input, UnityEngine") ??
                                Type.GetType("UnityEngine.Input, UnityEngine.CoreModule");
                unityInputGetKeyMethod = inputType?.GetMethod("GetKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(KeyCode) }, null);
                if (unityInputGetKeyMethod != null)
                    unityInputGetKeyDelegate = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), unityInputGetKeyMethod);
            }
            catch
            {
                unityInputGetKeyMethod = null;
                unityInputGetKeyDelegate = null;
            }
        }

        // If this delegate throws, the method answers false at once and does not fall back to
        // ZInput.
        if (unityInputGetKeyDelegate != null)
        {
            try { return unityInputGetKeyDelegate(key); }
            catch { return false; }
        }

        // Used when the method resolved but binding a delegate to it failed; a result that is not
        // a bool counts as not held.
        if (unityInputGetKeyMethod != null)
        {
            try { return CameraRuntimeAccess.Call(unityInputGetKeyMethod, null, key) is bool held && held; }
            catch { }
        }

        // Reached only when no Unity GetKey method resolved, or when its reflected call threw.
        if (!zInputGetKeyLookupAttempted)
        {
            zInputGetKeyLookupAttempted = true;
            try
            {
                var zInputType = AccessTools.TypeByName("ZInput");
                zInputGetKeyMethod = zInputType?.GetMethod("GetKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(KeyCode) }, null);
                if (zInputGetKeyMethod != null)
                    zInputGetKeyDelegate = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), zInputGetKeyMethod);
            }
            catch
            {
                zInputGetKeyMethod = null;
                zInputGetKeyDelegate = null;
            }
        }

        // Unlike the Unity path, a throwing ZInput delegate falls through to the reflected call
        // below.
        if (zInputGetKeyDelegate != null)
        {
            try { return zInputGetKeyDelegate(key); }
            catch { }
        }

        if (zInputGetKeyMethod != null)
        {
            try { return CameraRuntimeAccess.Call(zInputGetKeyMethod, null, key) is bool held && held; }
            catch { }
        }

        return false;
    }

    /// <summary>
    /// True once either GetKey method has resolved; before IsUnityKeyHeld has run for the first
    /// time no lookup has happened, so this reports false.
    /// </summary>
    private bool HasDirectKeyInput()
    {
        return unityInputGetKeyMethod != null || zInputGetKeyMethod != null;
    }

    /// <summary>
    /// Undoes first-person mode by restoring player rendering and camera effects first. If a
    /// first-person distance was applied, it then writes the saved third-person distance back to
    /// the game camera. Scroll request state is cleared on both paths, but the scroll gate is reset
    /// only when a distance had been applied.
    /// </summary>
    internal void RestoreFirstPersonCamera()
    {
        RestoreFirstPersonPlayerRendering();
        RestoreFirstPersonCameraEffects();

        if (!firstPersonDistanceApplied)
        {
            firstPersonCameraInstance = null;
            firstPersonScrollRequested = false;
            firstPersonScrollFrame = -1;
            firstPersonScrollStartDistance = 0f;
            firstPersonScrollAmount = 0f;
            return;
        }

        try
        {
            // The saved distance is raised to at least CameraCylinderSafetySkin, so a stored zero
            // is not written back. A failed write is ignored and the state below is still cleared.
            if (firstPersonCameraInstance != null && gameCameraDistanceField != null)
                gameCameraDistanceField.SetValue(firstPersonCameraInstance, Mathf.Max(CameraCylinderSafetySkin, savedThirdPersonDistance));
        }
        catch { }

        firstPersonCameraInstance = null;
        firstPersonDistanceApplied = false;
        firstPersonScrollGate.Reset();
        firstPersonScrollRequested = false;
        firstPersonScrollFrame = -1;
        firstPersonScrollStartDistance = 0f;
        firstPersonScrollAmount = 0f;
    }

    /// <summary>
    /// Runs each frame for the first-person view. When first person isn't active, it restores
    /// first-person effects and falls back to the third-person FOV. Otherwise it overrides FOV and
    /// near clip, updates the smoothed crouch offset and walking sway, and applies the view pose. A
    /// second call in the same frame for the same camera returns before the smoothing, so smoothing
    /// advances once per frame.
    /// </summary>
    internal void ApplyFirstPersonCameraEffects(object gameCameraInstance)
    {
        // All five must hold: not batch mode, improvements on, a first-person distance applied,
        // the camera actually at first-person distance, and the first-person option on. A missing
        // option counts as off.
        bool effectsActive = !Application.isBatchMode && Plugin.CameraImprovementsEnabled &&
            firstPersonDistanceApplied &&
            IsAtFirstPersonCameraDistance(gameCameraInstance) &&
            Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value;
        if (effectsActive && TryGetLocalPlayer(out var owner))
            SetFirstPersonPlayerRendering(owner, true);
        else
            RestoreFirstPersonPlayerRendering();

        // Falls back to the gameplay camera when the game camera object yields no Camera.
        var camera = GetCameraFromGameCamera(gameCameraInstance) ?? GetGameplayCamera();
        if (!effectsActive)
        {
            RestoreFirstPersonCameraEffects();
            if (Plugin.CameraImprovementsEnabled && camera && IsGameplayCamera(camera))
                ApplyThirdPersonCameraFov(camera);
            else
                RestoreThirdPersonCameraFov();
            return;
        }

        if (!camera || !IsGameplayCamera(camera))
        {
            RestoreFirstPersonCameraEffects();
            RestoreThirdPersonCameraFov();
            return;
        }

        // The same-frame guard sits after the rendering setup, so player rendering is still
        // refreshed on a repeated call.
        if (firstPersonEffectsFrame == Time.frameCount && firstPersonEffectsCamera == camera)
            return;

        if (!TryGetLocalPlayer(out var player))
        {
            RestoreFirstPersonCameraEffects();
            RestoreThirdPersonCameraFov();
            return;
        }

        // Third-person FOV is released before first-person FOV is applied, so only one override
        // holds the camera's original FOV at a time.
        RestoreThirdPersonCameraFov();
        ApplyFirstPersonCameraFov(camera);
        ApplyFirstPersonNearClip(camera);
        bool animationsEnabled = Plugin.EnableFirstPersonCameraAnimations != null && Plugin.EnableFirstPersonCameraAnimations.Value;
        bool swayEnabled = Plugin.EnableFirstPersonCameraSway != null && Plugin.EnableFirstPersonCameraSway.Value;

        // The unmodified transform is captured here so RestoreFirstPersonCameraEffects can write
        // it back within this same frame.
        firstPersonPresentationBasePosition = camera.transform.position;
        firstPersonPresentationBaseRotation = camera.transform.rotation;
        // Unscaled time keeps the effects moving while game time is slowed or paused. The floor
        // stops the speed division below from dividing by zero.
        float deltaTime = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
        var renderedPlayerPosition = GetCameraRenderedPlayerPosition(gameCameraInstance, player);
        firstPersonPresentationRootOffset = renderedPlayerPosition - player.position;
        var animationReference = GetFirstPersonAnimationReference(renderedPlayerPosition, player);

        float crouchTarget = 0f;
        // Crouching lowers the view by 30% of player height; a 2-unit CharacterController at scale
        // 1 gives a target of -0.6.
        if (animationsEnabled && IsPlayerCrouching())
            crouchTarget = -GetPlayerHeight(player) * 0.3f;

        // Exponential smoothing that does not depend on frame rate: at 60 fps, dt is about 0.0167,
        // so the factor 1 - e^(-14·0.0167) is about 0.21, and each frame closes about 21% of the
        // remaining gap.
        float crouchLerp = 1f - Mathf.Exp(-14f * deltaTime);
        firstPersonCrouchOffset = Mathf.Lerp(firstPersonCrouchOffset, crouchTarget, crouchLerp);

        Quaternion swayTarget = Quaternion.identity;
        if (swayEnabled)
        {
            // On the first sway frame the previous position is seeded with the current one, so the
            // first movement is zero rather than a jump from an old position.
            if (!firstPersonSwayPositionReady)
            {
                firstPersonSwayPreviousPosition = animationReference;
                firstPersonSwayPositionReady = true;
            }

            // Only horizontal movement drives the sway; vertical motion is dropped.
            var movement = animationReference - firstPersonSwayPreviousPosition;
            movement.y = 0f;
            firstPersonSwayPreviousPosition = animationReference;

            // Speed in units per second; values below 0.05 are treated as standing still, so tiny
            // jitter doesn't start the sway.
            float speed = movement.magnitude / deltaTime;
            if (speed < 0.05f) speed = 0f;
            float speedLerp = 1f - Mathf.Exp(-8f * deltaTime);
            firstPersonSwaySpeed = Mathf.Lerp(firstPersonSwaySpeed, speed, speedLerp);

            // Sway strength grows linearly up to full at speed 4. For example, speed 2 gives 0.5,
            // which makes the pitch amplitude 0.15 and the roll amplitude 0.2 degrees.
            float moveAmount = Mathf.Clamp01(firstPersonSwaySpeed / 4f);
            // The phase advances only while moving, at 4 radians per second plus 0.3 per unit of
            // speed. Standing still freezes the phase, so the sway eases back to rest without
            // jumping.
            if (moveAmount > 0.001f)
                firstPersonSwayPhase += deltaTime * (4f + firstPersonSwaySpeed * 0.3f);

            // Pitch uses twice the phase of roll, so the view bobs twice for each side-to-side
            // roll.
            float pitch = Mathf.Sin(firstPersonSwayPhase * 2f) * (0.3f * moveAmount);
            float roll = Mathf.Cos(firstPersonSwayPhase) * (0.4f * moveAmount);
            swayTarget = Quaternion.Euler(pitch, 0f, roll);
        }
        else
        {
            // Turning sway off clears its state, so turning it back on starts from rest.
            firstPersonSwayPositionReady = false;
            firstPersonSwayPhase = 0f;
            firstPersonSwaySpeed = 0f;
            firstPersonSwayRotation = Quaternion.identity;
        }

        // With sway off the target is identity, so this eases any remaining rotation out at rate
        // 10 per second.
        float swayLerp = 1f - Mathf.Exp(-10f * deltaTime);
        firstPersonSwayRotation = Quaternion.Slerp(firstPersonSwayRotation, swayTarget, swayLerp);

        // Records the camera and frame for the same-frame guard above and for the base-pose
        // restore in RestoreFirstPersonCameraEffects.
        firstPersonEffectsCamera = camera;
        firstPersonEffectsFrame = Time.frameCount;
        ApplyFirstPersonPresentationPose(camera);
        BeginFirstPersonMotionBlurGuard(camera);
    }

    /// <summary>
    /// Tears down all first-person view changes and clears their smoothing state.
    /// </summary>
    private void RestoreFirstPersonCameraEffects()
    {
        if (firstPersonWorldPlayer)
            ResetFirstPersonWorld();
        firstPersonMotionBlur.Reset();
        RestoreFirstPersonNearClip();
        ResetFirstPersonAnimationReference();

        // The base transform is written back only when effects were applied in this frame, because
        // a base pose saved in an earlier frame would be stale.
        if (firstPersonEffectsCamera && firstPersonEffectsFrame == Time.frameCount)
        {
            firstPersonEffectsCamera.transform.position = firstPersonPresentationBasePosition;
            firstPersonEffectsCamera.transform.rotation = firstPersonPresentationBaseRotation;
        }

        RestoreFirstPersonCameraFov();
        firstPersonEffectsCamera = null;
        firstPersonEffectsFrame = -1;
        firstPersonBodycamPoseApplied = false;
        firstPersonPresentationRootOffset = Vector3.zero;
        firstPersonCrouchOffset = 0f;
        firstPersonSwayRotation = Quaternion.identity;
        firstPersonSwayPositionReady = false;
        firstPersonSwayPhase = 0f;
        firstPersonSwaySpeed = 0f;
    }

    /// <summary>
    /// Overrides the camera FOV with the configured first-person value; a missing enable option
    /// counts as enabled here.
    /// </summary>
    private void ApplyFirstPersonCameraFov(Camera camera)
    {
        if (!camera) return;
        if (Plugin.EnableFirstPersonCameraFov != null && !Plugin.EnableFirstPersonCameraFov.Value)
        {
            RestoreFirstPersonCameraFov();
            return;
        }

        RestoreThirdPersonCameraFov();
        // The original FOV is captured only when the override begins or the camera changes, so
        // later calls don't save the overridden value as the original.
        if (!firstPersonFovApplied || firstPersonFovCamera != camera)
        {
            firstPersonFovCamera = camera;
            // Prefers the zoom's saved original FOV while this controller's zoom holds the camera,
            // so a zoomed FOV isn't stored as the original.
            firstPersonOriginalFov = GetStableCameraFovBeforeOverride(camera);
            firstPersonFovApplied = true;
        }

        // The configured FOV is clamped between CameraCollisionDebugRetention and 120; with no
        // option, 80 is used.
        float raw = Plugin.FirstPersonCameraFov != null
            ? Mathf.Clamp(Plugin.FirstPersonCameraFov.Value, CameraCollisionDebugRetention, 120f)
            : 80f;
        // Writes only when the value differs, leaving the camera untouched on frames with no
        // change.
        if (camera.fieldOfView != raw)
            camera.fieldOfView = raw;
    }

    /// <summary>
    /// Third-person counterpart of ApplyFirstPersonCameraFov, with the same clamping, fallback of
    /// 80 and capture of the original FOV.
    /// </summary>
    private void ApplyThirdPersonCameraFov(Camera camera)
    {
        if (!camera) return;
        if (Plugin.EnableThirdPersonCameraFov != null && !Plugin.EnableThirdPersonCameraFov.Value)
        {
            RestoreThirdPersonCameraFov();
            return;
        }

        RestoreFirstPersonCameraFov();
        if (!thirdPersonFovApplied || thirdPersonFovCamera != camera)
        {
            // When the camera changes, the previous camera gets its FOV back before the new
            // camera's original is captured.
            RestoreThirdPersonCameraFov();
            thirdPersonFovCamera = camera;
            thirdPersonOriginalFov = GetStableCameraFovBeforeOverride(camera);
            thirdPersonFovApplied = true;
        }

        float raw = Plugin.ThirdPersonCameraFov != null
            ? Mathf.Clamp(Plugin.ThirdPersonCameraFov.Value, CameraCollisionDebugRetention, 120f)
            : 80f;
        if (camera.fieldOfView != raw)
            camera.fieldOfView = raw;
    }

    /// <summary>
    /// Reapplies the FOV override for the current mode. First-person mode here requires only an
    /// applied first-person distance and the option, not the distance check used by
    /// ApplyFirstPersonCameraEffects.
    /// </summary>
    private void ApplyLiveCameraFovSettings()
    {
        var camera = GetGameplayCamera();
        if (!Plugin.CameraImprovementsEnabled || !camera || !IsGameplayCamera(camera))
        {
            RestoreFirstPersonCameraFov();
            RestoreThirdPersonCameraFov();
            return;
        }

        if (!Application.isBatchMode &&
            firstPersonDistanceApplied &&
            Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value)
        {
            ApplyFirstPersonCameraFov(camera);
        }
        else
        {
            ApplyThirdPersonCameraFov(camera);
        }
    }

    /// <summary>
    /// Restores only while the override is active and its camera still exists. The state is cleared
    /// either way, so repeated calls do nothing further.
    /// </summary>
    private void RestoreFirstPersonCameraFov()
    {
        if (firstPersonFovApplied && firstPersonFovCamera)
            firstPersonFovCamera.fieldOfView = firstPersonOriginalFov;
        firstPersonFovCamera = null;
        firstPersonFovApplied = false;
    }

    private void RestoreThirdPersonCameraFov()
    {
        if (thirdPersonFovApplied && thirdPersonFovCamera)
            thirdPersonFovCamera.fieldOfView = thirdPersonOriginalFov;
        thirdPersonFovCamera = null;
        thirdPersonFovApplied = false;
    }

    /// <summary>
    /// Counts the player as crouching if either the reflected crouch method returns true or the
    /// toggled member reads true. Any exception gives false.
    /// </summary>
    private bool IsPlayerCrouching()
    {
        EnsureReflection();
        var player = GetRuntimeLocalPlayer();
        if (!player) return false;
        try
        {
            bool byMethod = false;
            if (playerIsCrouchingMethod != null && CameraRuntimeAccess.Call(playerIsCrouchingMethod, player) is bool isCrouching)
                byMethod = isCrouching;

            object toggled = ReadMember(playerCrouchToggledMember, player);
            return byMethod || (toggled is bool value && value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Height comes from a CharacterController, then a CapsuleCollider, then 2 units, each scaled
    /// by the absolute world Y scale and floored at CameraCylinderSafetySkin. For example, a
    /// capsule of height 1.8 at scale 1.5 gives 2.7.
    /// </summary>
    private static float GetPlayerHeight(Transform player)
    {
        if (!player) return 2f;
        float scale = Mathf.Abs(player.lossyScale.y);
        var controller = player.GetComponent<CharacterController>();
        if (controller) return Mathf.Max(CameraCylinderSafetySkin, controller.height * scale);
        var capsule = player.GetComponent<CapsuleCollider>();
        if (capsule) return Mathf.Max(CameraCylinderSafetySkin, capsule.height * scale);
        return Mathf.Max(CameraCylinderSafetySkin, 2f * scale);
    }

    /// <summary>
    /// Reads the wheel once per frame through ZInput.GetMouseScrollWheel and caches it, so zoom and
    /// distance callers in one frame see the same value. When zoom isn't held, the value passes
    /// through firstPersonScrollGate with the first-person state and the two-scroll option; while
    /// zoom is held, the gate is reset instead.
    /// </summary>
    private float ReadCameraScroll()
    {
        // Blocked input gives 0 and marks this frame as read, so later calls in the same frame
        // also get 0.
        if (IsCameraInputBlocked())
        {
            firstPersonScrollGate.Reset();
            cameraScrollReadFrame = Time.frameCount;
            cameraScrollReadValue = 0f;
            return 0f;
        }
        if (cameraScrollReadFrame == Time.frameCount)
            return cameraScrollReadValue;

        if (!zInputScrollLookupAttempted)
        {
            zInputScrollLookupAttempted = true;
            try
            {
                var zInputType = AccessTools.TypeByName("ZInput");
                zInputGetMouseScrollWheelMethod = zInputType?.GetMethod("GetMouseScrollWheel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (zInputGetMouseScrollWheelMethod != null)
                    zInputGetMouseScrollWheelDelegate = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), zInputGetMouseScrollWheelMethod);
            }
            catch
            {
                zInputGetMouseScrollWheelMethod = null;
                zInputGetMouseScrollWheelDelegate = null;
            }
        }

        // With no ZInput scroll delegate, there is no other source, and the scroll reads 0.
        if (zInputGetMouseScrollWheelDelegate != null)
        {
            try
            {
                cameraScrollReadValue = zInputGetMouseScrollWheelDelegate();
            }
            catch
            {
                cameraScrollReadValue = 0f;
            }
        }
        else
        {
            cameraScrollReadValue = 0f;
        }

        // While zoom is held, the wheel changes magnification, so the first-person gate is skipped
        // and cleared.
        if (!IsZoomInputHeld())
        {
            cameraScrollReadValue = firstPersonScrollGate.Filter(
                cameraScrollReadValue,
                firstPersonDistanceApplied,
                Plugin.RequireTwoScrollsToExitFirstPerson != null && Plugin.RequireTwoScrollsToExitFirstPerson.Value);
        }
        else
        {
            firstPersonScrollGate.Reset();
        }
        cameraScrollReadFrame = Time.frameCount;
        return cameraScrollReadValue;
    }

    /// <summary>
    /// Scroll handed to the game's own distance handling. It is zero while the building-hammer
    /// block applies or zoom is held, so the wheel then drives only magnification; otherwise it is
    /// rescaled to the configured step.
    /// </summary>
    internal float ReadCameraScrollForVanilla()
    {
        if (Plugin.ShouldBlockCameraDistanceScrollWhileBuildingHammerEquipped || IsZoomInputHeld())
            return 0f;

        return ScaleCameraScrollForConfiguredStep(ReadCameraScroll());
    }

    /// <summary>
    /// Cached per frame and per camera instance. With the step option off it is 0.05; with it on it
    /// is step divided by zoom sensitivity, for example 2 / 10 = 0.2.
    /// </summary>
    internal float GetCameraScrollClampMagnitude()
    {
        if (cameraScrollClampFrame == Time.frameCount && cameraScrollClampInstance == cameraScrollSensitivityInstance)
            return cameraScrollClampCached;

        if (!Plugin.CameraImprovementsEnabled ||
            Plugin.EnableCameraScrollDistanceStep == null ||
            !Plugin.EnableCameraScrollDistanceStep.Value)
        {
            cameraScrollClampCached = 0.05f;
        }
        else
        {
            cameraScrollClampCached = GetCameraScrollStepMeters() / GetCameraZoomSensitivity();
        }
        cameraScrollClampFrame = Time.frameCount;
        cameraScrollClampInstance = cameraScrollSensitivityInstance;
        return cameraScrollClampCached;
    }

    /// <summary>
    /// Uses the advanced step, clamped to 0.05 to 3 with a default of 0.75, only when the advanced
    /// ceiling is active, first person is off, the player isn't on a boat and advanced camera is
    /// enabled. Otherwise it uses the normal step, clamped from CameraCylinderSafetySkin to 10 with
    /// a default of 2. It is cached per frame only.
    /// </summary>
    private float GetCameraScrollStepMeters()
    {
        if (cameraScrollStepFrame == Time.frameCount)
            return cameraScrollStepCached;

        if (advancedCeilingActive &&
            !firstPersonDistanceApplied &&
            !IsLocalPlayerOnBoat() &&
            Plugin.EnableAdvancedCamera != null &&
            Plugin.EnableAdvancedCamera.Value)
        {
            cameraScrollStepCached = Plugin.AdvancedCameraScrollDistanceStepMeters != null
                ? Mathf.Clamp(Plugin.AdvancedCameraScrollDistanceStepMeters.Value, 0.05f, 3f)
                : 0.75f;
        }
        else
        {
            cameraScrollStepCached = Plugin.CameraScrollDistanceStepMeters != null
                ? Mathf.Clamp(Plugin.CameraScrollDistanceStepMeters.Value, CameraCylinderSafetySkin, 10f)
                : 2f;
        }

        cameraScrollStepFrame = Time.frameCount;
        return cameraScrollStepCached;
    }

    /// <summary>
    /// Reads the zoom sensitivity field from cameraScrollSensitivityInstance, returning 1 when
    /// there is no instance. The 0.01 floor keeps callers that divide by it finite.
    /// </summary>
    private float GetCameraZoomSensitivity()
    {
        var cameraInstance = cameraScrollSensitivityInstance;
        if (cameraInstance == null)
            return 1f;

        if (cameraZoomSensitivityFrame == Time.frameCount && cameraZoomSensitivityInstance == cameraInstance)
            return cameraZoomSensitivityCached;

        EnsureGameCameraReflection(cameraInstance.GetType());
        cameraZoomSensitivityCached = Mathf.Max(0.01f, ReadFloatField(gameCameraZoomSensitivityField, cameraInstance, 1f));
        cameraZoomSensitivityInstance = cameraInstance;
        cameraZoomSensitivityFrame = Time.frameCount;
        return cameraZoomSensitivityCached;
    }

    /// <summary>
    /// Rescales scroll so the game's distance change per unit of scroll, 0.05 times sensitivity,
    /// matches the configured step. For example, raw 0.1 with step 2 and sensitivity 10 gives 0.1 ·
    /// 2 / 0.5 = 0.4.
    /// </summary>
    private float ScaleCameraScrollForConfiguredStep(float rawScroll)
    {
        // The cached result is reused only in the same frame and for the same input, within 1e-6.
        if (cameraScrollScaledFrame == Time.frameCount && Mathf.Abs(cameraScrollScaledInput - rawScroll) <= 0.000001f)
            return cameraScrollScaledValue;

        cameraScrollScaledInput = rawScroll;
        // Near-zero input, or the step option off, passes the raw value through unchanged.
        if (Mathf.Abs(rawScroll) <= 0.0001f ||
            !Plugin.CameraImprovementsEnabled ||
            Plugin.EnableCameraScrollDistanceStep == null ||
            !Plugin.EnableCameraScrollDistanceStep.Value)
        {
            cameraScrollScaledValue = rawScroll;
            cameraScrollScaledFrame = Time.frameCount;
            return cameraScrollScaledValue;
        }

        float desiredStep = GetCameraScrollStepMeters();
        float zoomSensitivity = GetCameraZoomSensitivity();
        float vanillaDistanceStepAtUnitScroll = 0.05f * Mathf.Max(0.01f, zoomSensitivity);
        cameraScrollScaledValue = rawScroll * desiredStep / vanillaDistanceStepAtUnitScroll;
        cameraScrollScaledFrame = Time.frameCount;
        return cameraScrollScaledValue;
    }

    /// <summary>
    /// Evaluated once per frame. While camera input is blocked, it keeps the last held state, so
    /// blocking input alone doesn't end an active zoom.
    /// </summary>
    private bool IsZoomInputHeld()
    {
        if (zoomInputFrame == Time.frameCount)
            return zoomInputHeldCached;

        zoomInputFrame = Time.frameCount;
        if (IsCameraInputBlocked())
        {
            zoomInputHeldCached = cameraZoomWasHeld;
            return zoomInputHeldCached;
        }
        // Held only outside batch mode, with improvements and zoom enabled, the zoom input held,
        // and no building hammer equipped.
        zoomInputHeldCached = !Application.isBatchMode &&
            Plugin.CameraImprovementsEnabled &&
            Plugin.EnableCameraZoom != null && Plugin.EnableCameraZoom.Value &&
            IsCameraZoomHeld() &&
            !IsBuildingHammerEquipped();
        return zoomInputHeldCached;
    }

    /// <summary>
    /// Advances zoom once per frame. Releasing resets magnification to 1 and restores the FOV
    /// unless bow zoom owns it. The first held frame starts the target at the default
    /// magnification; scroll then moves the target, and the current magnification eases toward it.
    /// </summary>
    private void UpdateCameraZoom()
    {
        if (cameraZoomStateFrame == Time.frameCount)
            return;
        cameraZoomStateFrame = Time.frameCount;

        bool zoomHeld = IsZoomInputHeld();
        if (!zoomHeld)
        {
            cameraZoomActive = false;
            cameraZoomWasHeld = false;
            cameraZoomMagnification = 1f;
            cameraZoomTargetMagnification = 1f;
            cameraZoomScrollFrame = -1;
            // The FOV restore is skipped while bow zoom owns the camera FOV.
            if (!BetterArcheryCompatibility.BowZoomOwnsCameraFov)
                RestoreCameraZoomFov();
            return;
        }

        float maxMagnification = Plugin.CameraZoomMaxMagnification != null
            ? Mathf.Clamp(Plugin.CameraZoomMaxMagnification.Value, 2f, 40f)
            : 20f;
        if (!cameraZoomWasHeld)
        {
            float defaultMagnification = Plugin.CameraZoomDefaultMagnification != null
                ? Mathf.Clamp(Plugin.CameraZoomDefaultMagnification.Value, 1f, 40f)
                : 2f;
            // The default is clamped to 1 to 40, then to the maximum, which is itself clamped to 2
            // to 40.
            cameraZoomTargetMagnification = Mathf.Clamp(defaultMagnification, 1f, maxMagnification);
            cameraZoomWasHeld = true;
        }

        if (cameraZoomScrollFrame != Time.frameCount)
        {
            cameraZoomScrollFrame = Time.frameCount;
            float scroll = ReadCameraScroll();
            if (Mathf.Abs(scroll) > 0.0001f)
            {
                float magnificationStep = Plugin.CameraZoomMagnificationStep != null
                    ? Mathf.Clamp(Plugin.CameraZoomMagnificationStep.Value, CameraCylinderSafetySkin, 2f)
                    : 0.5f;
                // Dividing by 0.1, one wheel notch, turns scroll into steps. For example, scroll
                // 0.1 with step 0.5 adds 0.5 magnification, clamped to 1 through the maximum.
                cameraZoomTargetMagnification = Mathf.Clamp(
                    cameraZoomTargetMagnification + (scroll / 0.1f) * magnificationStep,
                    1f,
                    maxMagnification);
            }
        }

        float smoothSpeed = Plugin.CameraZoomSmoothSpeed != null
            ? Mathf.Clamp(Plugin.CameraZoomSmoothSpeed.Value, 1f, 40f)
            : 14f;
        // At the default speed of 14 and 60 fps, the factor is about 0.21 per frame. The snap
        // below lets the magnification reach its target exactly instead of approaching it forever.
        float lerp = 1f - Mathf.Exp(-smoothSpeed * Mathf.Max(0.0001f, Time.unscaledDeltaTime));
        cameraZoomMagnification = Mathf.Lerp(cameraZoomMagnification, cameraZoomTargetMagnification, lerp);
        if (Mathf.Abs(cameraZoomMagnification - cameraZoomTargetMagnification) < 0.001f)
            cameraZoomMagnification = cameraZoomTargetMagnification;
        cameraZoomActive = true;
    }

    /// <summary>
    /// Writes the zoomed FOV. It takes the unzoomed FOV, combines this controller's magnification
    /// with any bow magnification through CameraFovComposition.ApplyMagnifications, and caches that
    /// result against its three inputs.
    /// </summary>
    private void ApplyCameraZoom(Camera camera)
    {
        if (!camera || !Plugin.CameraImprovementsEnabled || !cameraZoomActive)
        {
            // Never return while a zoom was applied unless that zoom has been restored.
            if (!camera || !Plugin.CameraImprovementsEnabled)
            {
                RestoreCameraZoomFov();
                return;
            }
        }

        // Bow magnification is read even when this controller's zoom is inactive, so bow zoom
        // alone can still change the FOV.
        float bowZoomMagnification = BetterArcheryCompatibility.TryGetBowZoomMagnification(out float bowMagnification)
            ? bowMagnification
            : 1f;
        float ownMagnification = cameraZoomActive ? cameraZoomMagnification : 1f;
        if (ownMagnification <= 1.001f && bowZoomMagnification <= 1.001f)
        {
            // The unzoomed FOV is read before RestoreCameraZoomFov clears cameraZoomFovCamera,
            // because GetUnzoomedCameraFov still checks that field.
            float restoredFov = GetUnzoomedCameraFov(camera);
            RestoreCameraZoomFov();
            if (Plugin.CameraImprovementsEnabled && camera && Mathf.Abs(camera.fieldOfView - restoredFov) > 0.01f)
                camera.fieldOfView = restoredFov;
            return;
        }

        float unzoomedFov = GetUnzoomedCameraFov(camera);
        // ApplyMagnifications runs again only when the FOV or either magnification has changed.
        if (zoomMathFov != unzoomedFov ||
            zoomMathMagnification != ownMagnification ||
            zoomMathBetterArcheryMagnification != bowZoomMagnification)
        {
            zoomMathFov = unzoomedFov;
            zoomMathMagnification = ownMagnification;
            zoomMathBetterArcheryMagnification = bowZoomMagnification;
            zoomMathResult = CameraFovComposition.ApplyMagnifications(unzoomedFov, ownMagnification, bowZoomMagnification);
        }

        // Both FOVs are stored so RestoreCameraZoomFov can tell whether the camera still shows
        // this zoom.
        cameraZoomOriginalFov = unzoomedFov;
        cameraZoomAppliedFov = zoomMathResult;
        cameraZoomFovCamera = camera;
        if (camera.fieldOfView != cameraZoomAppliedFov)
            camera.fieldOfView = cameraZoomAppliedFov;
    }

    /// <summary>
    /// Picks the FOV before any override in this order: the zoom's saved original when it belongs
    /// to this camera and lies strictly between 1 and 179, then the bow base FOV, then the current
    /// FOV.
    /// </summary>
    private float GetStableCameraFovBeforeOverride(Camera camera)
    {
        if (cameraZoomFovCamera == camera && cameraZoomOriginalFov > 1f && cameraZoomOriginalFov < 179f)
            return cameraZoomOriginalFov;
        if (BetterArcheryCompatibility.TryGetBowZoomBaseFov(out float baseFov))
            return baseFov;
        return camera.fieldOfView;
    }

    /// <summary>
    /// Returns the FOV the camera should have without magnification. That is the configured mode
    /// FOV when its override is enabled, here with a missing option counting as off. Otherwise it
    /// is that override's saved original, then the bow base FOV, then the zoom's saved original,
    /// and last the current FOV.
    /// </summary>
    private float GetUnzoomedCameraFov(Camera camera)
    {
        if (!Application.isBatchMode &&
            firstPersonDistanceApplied &&
            Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value)
        {
            if (Plugin.EnableFirstPersonCameraFov != null && Plugin.EnableFirstPersonCameraFov.Value)
                return Plugin.FirstPersonCameraFov != null ? Mathf.Clamp(Plugin.FirstPersonCameraFov.Value, CameraCollisionDebugRetention, 120f) : 80f;
            if (firstPersonFovApplied && firstPersonFovCamera == camera)
                return firstPersonOriginalFov;
        }
        else
        {
            if (Plugin.EnableThirdPersonCameraFov != null && Plugin.EnableThirdPersonCameraFov.Value)
                return Plugin.ThirdPersonCameraFov != null ? Mathf.Clamp(Plugin.ThirdPersonCameraFov.Value, CameraCollisionDebugRetention, 120f) : 80f;
            if (thirdPersonFovApplied && thirdPersonFovCamera == camera)
                return thirdPersonOriginalFov;
        }
        if (BetterArcheryCompatibility.TryGetBowZoomBaseFov(out float baseFov))
            return baseFov;
        // Only trust the cached original FOV while this controller's zoom owns the camera.
        if (cameraZoomFovCamera == camera && cameraZoomOriginalFov > 1f && cameraZoomOriginalFov < 179f)
            return cameraZoomOriginalFov;
        return camera.fieldOfView;
    }

    /// <summary>
    /// A zoom projection, if applied, is restored first. The FOV is put back only if the camera
    /// still shows the applied zoom FOV within 0.01, so a FOV changed elsewhere in the meantime is
    /// left alone.
    /// </summary>
    private void RestoreCameraZoomFov()
    {
        if (cameraZoomProjectionApplied)
            RestoreCameraZoomProjection();
        if (cameraZoomFovCamera && Mathf.Abs(cameraZoomFovCamera.fieldOfView - cameraZoomAppliedFov) < 0.01f)
            cameraZoomFovCamera.fieldOfView = cameraZoomOriginalFov;
        cameraZoomFovCamera = null;
        cameraZoomHudProjection.Invalidate();
    }

    /// <summary>
    /// Applies the first-person minimum distance first, with or without improvements enabled. With
    /// improvements off, it restores the maximum distances and first-person mode. Otherwise it
    /// captures the original maximum distances once per camera instance, writes the configured land
    /// or boat maximum, and smooths the distance even when limits are off.
    /// </summary>
    internal void ApplyConfiguredCameraLimits(object gameCameraInstance)
    {
        if (gameCameraInstance == null)
            return;

        EnsureGameCameraReflection(gameCameraInstance.GetType());
        bool firstPersonEnabled = !Application.isBatchMode &&
            Plugin.CameraImprovementsEnabled &&
            Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value;
        ApplyFirstPersonMinimumDistance(gameCameraInstance, firstPersonEnabled);
        if (!Plugin.CameraImprovementsEnabled)
        {
            RestoreConfiguredCameraMaximumDistances();
            RestoreFirstPersonCamera();
            return;
        }

        // A missing limits option counts as enabled.
        bool limitsEnabled = Plugin.EnableCameraDistanceLimits == null || Plugin.EnableCameraDistanceLimits.Value;
        if (!limitsEnabled)
        {
            RestoreConfiguredCameraMaximumDistances();
        }
        else if (!cameraDistanceLimitsOverridden || cameraDistanceLimitOverrideInstance != gameCameraInstance)
        {
            // The previous instance gets its original maximums back before this instance's
            // originals are read, with 6 used when a field can't be read.
            RestoreConfiguredCameraMaximumDistances();
            cameraDistanceLimitOverrideInstance = gameCameraInstance;
            originalCameraMaxDistance = ReadFloatField(gameCameraMaxDistanceField, gameCameraInstance, 6f);
            originalCameraMaxDistanceBoat = ReadFloatField(gameCameraMaxDistanceBoatField, gameCameraInstance, 6f);
            cameraDistanceLimitsOverridden = true;
        }

        float landDistance = GetConfiguredCameraDistance(false, true);
        float boatDistance = GetConfiguredCameraDistance(true, true);
        // While on a boat, the land maximum field also receives the boat distance.
        float targetDistance = IsLocalPlayerOnBoat() ? boatDistance : landDistance;
        if (limitsEnabled)
        {
            WriteFloatField(gameCameraMaxDistanceField, gameCameraInstance, targetDistance);
            WriteFloatField(gameCameraMaxDistanceBoatField, gameCameraInstance, boatDistance);
        }

        SmoothConfiguredCameraDistance(gameCameraInstance, targetDistance);
    }
}
