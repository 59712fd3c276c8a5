/*
 * Supplies several pieces of camera-controller behaviour. It finds who caused a hit and draws a
 * timed arrow toward that damage. It computes a vertical camera base offset, scaled by camera
 * distance, and moves HUD crosshairs to where the eye ray lands. It pushes camera positions out of
 * collisions and records each frame's final camera state. Some state is stamped with
 * Time.frameCount (the reference distance and the level basis) and is only trusted in the frame
 * that wrote it; otherwise the offset falls back to other distances or recomputes the basis.
 * FinalizeCameraPosition stores the rotation and output that the next frame's vertical-look check
 * and frame-start capture read back.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Tries two routes and reports the winner through resolution, which stays
        /// "attacker-unresolved" when both fail. First it reads the attacker id from hitData, finds
        /// a FindInstance overload on the scene singleton, and invokes it. If that yields no live
        /// object or throws, it calls damageAttackerMethod on hitData instead; when that method is
        /// null the result is simply null.
        /// </summary>
        private Transform ResolveDamageAttackerTransform(object hitData, out string resolution)
        {
            resolution = "attacker-unresolved";

            // Resolve the attacker id stored in HitData.m_attacker through
            // ZNetScene.FindInstance.
            object attackerUserId = ReadMember(damageAttackerIdMember, hitData);
            if (attackerUserId != null)
            {
                Type attackerIdType = attackerUserId.GetType();
                // The reflection lookup is cached per runtime id type, and both cached members are
                // cleared before re-searching, so a method bound to an earlier id type is never
                // invoked with a new one. If the ZNetScene type is not found, both stay null and
                // the scene route is skipped until the id type changes.
                if (cachedDamageAttackerIdType != attackerIdType)
                {
                    cachedDamageAttackerIdType = attackerIdType;
                    zNetSceneInstanceMember = null;
                    zNetSceneFindInstanceByAttackerIdMethod = null;
                    Type zNetScene = AccessTools.TypeByName("ZNetScene");
                    if (zNetScene != null)
                    {
                        zNetSceneInstanceMember = FindStaticMember(
                            zNetScene, "s_instance", "instance");
                        // Takes the first FindInstance whose single parameter type equals the id's
                        // exact runtime type; a parameter declared as a base type or interface
                        // does not match.
                        foreach (MethodInfo method in zNetScene.GetMethods(
                            BindingFlags.Public | BindingFlags.NonPublic |
                            BindingFlags.Instance | BindingFlags.FlattenHierarchy))
                        {
                            if (method.Name != "FindInstance")
                                continue;
                            ParameterInfo[] parameters = method.GetParameters();
                            if (parameters.Length != 1 ||
                                parameters[0].ParameterType != attackerIdType)
                                continue;
                            zNetSceneFindInstanceByAttackerIdMethod = method;
                            break;
                        }
                    }
                }

                // Any exception from reading the scene or invoking FindInstance is swallowed so
                // the GetAttacker route still runs.
                try
                {
                    object scene = ReadStaticMember(zNetSceneInstanceMember);
                    if (scene != null &&
                        zNetSceneFindInstanceByAttackerIdMethod != null)
                    {
                        Transform attackerFromScene = GetDamageAttackerTransform(
                            zNetSceneFindInstanceByAttackerIdMethod.Invoke(
                                scene, new[] { attackerUserId }));
                        // Unity's bool conversion also rejects objects that were destroyed, not
                        // just null references.
                        if (attackerFromScene)
                        {
                            resolution = "HitData.m_attacker via ZNetScene";
                            return attackerFromScene;
                        }
                    }
                }
                catch
                {
                    // Fall back to HitData.GetAttacker below.
                }
            }

            try
            {
                object value = damageAttackerMethod?.Invoke(hitData, null);
                Transform result = GetDamageAttackerTransform(value);
                if (result)
                    resolution = "HitData.GetAttacker";
                return result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Accepts a Transform, any Component or a GameObject, each checked with Unity's liveness
        /// test, so a destroyed object yields null just like an unsupported type.
        /// </summary>
        private static Transform GetDamageAttackerTransform(object value)
        {
            if (value is Transform transform && transform)
                return transform;
            if (value is Component component && component)
                return component.transform;
            if (value is GameObject gameObject && gameObject)
                return gameObject.transform;
            return null;
        }
        /// <summary>
        /// Rejects NaN or infinite components and any vector shorter than 0.05, since 0.05 squared
        /// is 0.0025; for example (0.03, 0.03, 0) has squared length 0.0018 and is refused.
        /// </summary>
        private static bool IsUsableDamageDirection(Vector3 direction)
        {
            return !float.IsNaN(direction.x) && !float.IsNaN(direction.y) &&
                !float.IsNaN(direction.z) && !float.IsInfinity(direction.x) &&
                !float.IsInfinity(direction.y) && !float.IsInfinity(direction.z) &&
                direction.sqrMagnitude >= 0.0025f;
        }
        /// <summary>
        /// Runs per frame: it hides the arrow and clears its state when the feature is off, the
        /// player is missing or the expiry has passed. An expiry of zero or less counts as no
        /// active indicator.
        /// </summary>
        private void UpdateDamageDirectionArrow(Transform localPlayer)
        {
            if (!Plugin.DamageIndicatorEnabled || Plugin.EnableDamageDirectionIndicator == null ||
                !Plugin.EnableDamageDirectionIndicator.Value || !localPlayer)
            {
                DestroyDamageDirectionArrow();
                return;
            }

            // A player switch calls the reset, which sets the expiry to 0, so the check just below
            // also returns and the old indicator ends rather than moving to the new player.
            if (damageDirectionArrowPlayer && damageDirectionArrowPlayer != localPlayer)
                DestroyDamageDirectionArrow();
            if (damageDirectionArrowExpiresAt <= 0f ||
                Time.unscaledTime >= damageDirectionArrowExpiresAt)
            {
                DestroyDamageDirectionArrow();
                return;
            }

            // With point-to-source off, the attacker is dropped and the stored direction stays
            // fixed. With it on, the direction is re-aimed at a live attacker at most once per
            // interval; an attacker within 0.05 of the player keeps the previous direction. A
            // destroyed attacker is replaced by a true null.
            if (Plugin.DamageDirectionIndicatorPointToSource == null ||
                !Plugin.DamageDirectionIndicatorPointToSource.Value)
            {
                damageDirectionArrowAttacker = null;
            }
            else if (damageDirectionArrowAttacker &&
                     Time.unscaledTime >= nextDamageDirectionArrowSourceUpdateAt)
            {
                nextDamageDirectionArrowSourceUpdateAt = Time.unscaledTime +
                    GetDamageDirectionArrowSourceUpdateInterval();
                Vector3 fromSource = damageDirectionArrowAttacker.position - localPlayer.position;
                if (IsUsableDamageDirection(fromSource))
                    damageDirectionArrowDirection = fromSource.normalized;
            }
            else if (!damageDirectionArrowAttacker)
            {
                damageDirectionArrowAttacker = null;
            }

            // If any of the five visual parts is still missing after the ensure call, the frame is
            // skipped without changing the arrow's active state.
            EnsureDamageDirectionArrowVisual();
            if (!damageDirectionArrowObject || !damageDirectionArrowShaft ||
                !damageDirectionArrowOutlineShaft || !damageDirectionArrowHead ||
                !damageDirectionArrowOutlineHead)
                return;

            Transform view = damageDirectionArrowObject.transform;
            // The size comes from the first- or third-person setting, clamped to 0.01..2. Without
            // config it falls back to 0.25 in first person or AdvancedCameraEdgeRadius otherwise.
            ConfigEntry<float> sizeConfig = firstPersonDistanceApplied
                ? Plugin.DamageDirectionIndicatorFirstPersonSize
                : Plugin.DamageDirectionIndicatorThirdPersonSize;
            float size = sizeConfig != null
                ? Mathf.Clamp(sizeConfig.Value, 0.01f, 2f)
                : firstPersonDistanceApplied ? 0.25f : AdvancedCameraEdgeRadius;
            if (view.localScale != Vector3.one * size)
                view.localScale = Vector3.one * size;
            // Only the outline start width is compared, so all four widths are rewritten together.
            // At size 0.5 the outline tapers 0.06 to 0.048 and the shaft 0.0375 to 0.03, keeping
            // the shaft narrower than its outline at both ends.
            if (damageDirectionArrowOutlineShaft.startWidth != 0.12f * size)
            {
                damageDirectionArrowOutlineShaft.startWidth = 0.12f * size;
                damageDirectionArrowOutlineShaft.endWidth = 0.096f * size;
                damageDirectionArrowShaft.startWidth = 0.075f * size;
                damageDirectionArrowShaft.endWidth = 0.06f * size;
            }

            // An unusable stored direction, such as the zero left by a reset, falls back to
            // pointing behind the player.
            Vector3 worldDirection = damageDirectionArrowDirection;
            if (!IsUsableDamageDirection(worldDirection))
                worldDirection = -localPlayer.forward;
            worldDirection.Normalize();

            // In first person the arrow is parented to the gameplay camera at a configured local
            // offset (default 0.24, -0.18, 1.5) and hidden when no camera exists.
            if (firstPersonDistanceApplied)
            {
                Camera cameraForParent = GetGameplayCamera();
                if (!cameraForParent)
                {
                    damageDirectionArrowObject.SetActive(false);
                    return;
                }
                if (view.parent != cameraForParent.transform)
                    view.SetParent(cameraForParent.transform, false);
                view.localPosition = new Vector3(
                    Plugin.DamageDirectionIndicatorFirstPersonPositionX != null
                        ? Plugin.DamageDirectionIndicatorFirstPersonPositionX.Value : 0.24f,
                    Plugin.DamageDirectionIndicatorFirstPersonPositionY != null
                        ? Plugin.DamageDirectionIndicatorFirstPersonPositionY.Value : -0.18f,
                    Plugin.DamageDirectionIndicatorFirstPersonPositionZ != null
                        ? Plugin.DamageDirectionIndicatorFirstPersonPositionZ.Value : 1.5f);
                // Converting the world direction into camera space lets the local rotation, which
                // is relative to the camera parent, still point the world-space way.
                Vector3 cameraDirection = cameraForParent.transform.InverseTransformDirection(
                    worldDirection);
                if (!IsUsableDamageDirection(cameraDirection))
                    cameraDirection = Vector3.forward;
                // The arrow's length axis is local Y; orient it toward the
                // camera-space damage direction.
                view.localRotation = Quaternion.FromToRotation(
                    Vector3.up, cameraDirection.normalized);
            }
            else
            {
                // In third person the arrow hangs off the player (default local offset 0, 1.4, 0),
                // and its world rotation is set directly, so the player's own rotation does not
                // skew the direction.
                if (view.parent != localPlayer)
                    view.SetParent(localPlayer, false);
                view.localPosition = new Vector3(
                    Plugin.DamageDirectionIndicatorWorldPositionX != null
                        ? Plugin.DamageDirectionIndicatorWorldPositionX.Value : 0f,
                    Plugin.DamageDirectionIndicatorWorldPositionY != null
                        ? Plugin.DamageDirectionIndicatorWorldPositionY.Value : 1.4f,
                    Plugin.DamageDirectionIndicatorWorldPositionZ != null
                        ? Plugin.DamageDirectionIndicatorWorldPositionZ.Value : 0f);
                view.rotation = Quaternion.FromToRotation(Vector3.up, worldDirection);
            }

            if (!damageDirectionArrowObject.activeSelf)
                damageDirectionArrowObject.SetActive(true);
        }
        /// <summary>
        /// Deactivates the arrow object rather than destroying it and clears all tracking state.
        /// The zeroed expiry keeps UpdateDamageDirectionArrow returning early until a new expiry is
        /// set.
        /// </summary>
        private void DestroyDamageDirectionArrow()
        {
            if (damageDirectionArrowObject && damageDirectionArrowObject.activeSelf)
                damageDirectionArrowObject.SetActive(false);
            damageDirectionArrowPlayer = null;
            damageDirectionArrowAttacker = null;
            damageDirectionArrowDirection = Vector3.zero;
            damageDirectionArrowExpiresAt = 0f;
            nextDamageDirectionArrowSourceUpdateAt = 0f;
        }
        /// <summary>
        /// The re-aim interval defaults to 0.5 seconds and is clamped between
        /// CameraCylinderSafetySkin and 5 seconds.
        /// </summary>
        private static float GetDamageDirectionArrowSourceUpdateInterval()
        {
            return Plugin.DamageDirectionIndicatorSourceUpdateInterval == null
                ? 0.5f
                : Mathf.Clamp(Plugin.DamageDirectionIndicatorSourceUpdateInterval.Value,
                    CameraCylinderSafetySkin, 5f);
        }
        /// <summary>
        /// Prefers the game camera's offseted eye position method. If that method is missing,
        /// returns a non-Vector3 or throws, it uses the local player's eye transform instead. It
        /// returns false with a zero position when neither source is available.
        /// </summary>
        private bool TryGetCameraPivotEyePosition(object gameCameraInstance, out Vector3 eyePosition)
        {
            eyePosition = Vector3.zero;
            EnsureGameCameraReflection(gameCameraInstance.GetType());
            try
            {
                if (gameCameraGetOffsetedEyePosMethod != null)
                {
                    object value = CameraRuntimeAccess.Call(
                        gameCameraGetOffsetedEyePosMethod, gameCameraInstance);
                    if (value is Vector3 offsetedEyePosition)
                    {
                        eyePosition = offsetedEyePosition;
                        return true;
                    }
                }
            }
            catch
            {
                // Fall back to the player's eye transform below.
            }

            EnsureReflection();
            if (!TryGetLocalPlayer(out Transform player))
                return false;

            object eye = ReadMember(playerEyeMember, player);
            if (!(eye is Transform eyeTransform) || !eyeTransform)
                return false;

            eyePosition = eyeTransform.position;
            return true;
        }
        /// <summary>
        /// Returns the pivot eye shifted by the configured base offset; the vertical-look collision
        /// later subtracts the same offset to get back to the unshifted pivot.
        /// </summary>
        private bool TryGetCameraOffsetEyePosition(object gameCameraInstance, out Vector3 eyePosition)
        {
            if (!TryGetCameraPivotEyePosition(gameCameraInstance, out eyePosition))
                return false;

            eyePosition += GetConfiguredCameraBaseOffset();
            return true;
        }
        /// <summary>
        /// Returns zero while the feature is off, in first person (applied or held by scroll
        /// distance) or without a local player. Otherwise it scales the configured Y by how far the
        /// camera sits beyond 1 unit, reaching full strength at the configured distance. Because
        /// the basis is level (horizontal forward, world up), the pure Y offset stays vertical in
        /// world space.
        /// </summary>
        internal Vector3 GetConfiguredCameraBaseOffset()
        {
            bool scrollPreservedFirstPerson = cameraScrollSensitivityInstance != null &&
                IsAtFirstPersonCameraDistance(cameraScrollSensitivityInstance);
            if (!Plugin.CameraImprovementsEnabled || Plugin.EnableCameraBasePosition == null ||
                !Plugin.EnableCameraBasePosition.Value || firstPersonDistanceApplied ||
                scrollPreservedFirstPerson || !TryGetLocalPlayer(out Transform player))
                return Vector3.zero;

            // Prefer this frame's collision-resolved reference distance;
            // otherwise use the effective camera distance.
            float collisionStableDistance = cameraBasePositionReferenceFrame == Time.frameCount
                ? cameraBasePositionReferenceDistance
                : GetEffectiveCameraDistance();
            // A distance of 0.01 or less, such as the 0 cached when no pivot eye was available,
            // falls back to the configured camera distance.
            if (collisionStableDistance <= 0.01f)
                collisionStableDistance = GetConfiguredCameraDistance(
                    IsLocalPlayerOnBoat(), true);
            // Flooring at 1.01 keeps the denominator below at 0.01 or more, so it never divides by
            // zero; the default full-strength distance is 6.
            float fullStrengthDistance = Plugin.CameraBasePositionFullStrengthDistance != null
                ? Mathf.Max(1.01f, Plugin.CameraBasePositionFullStrengthDistance.Value) : 6f;
            // With full strength at 6 and a distance of 3.5, influence is 2.5 / 5 = 0.5, so a
            // configured Y of 0.4 yields 0.2; distances of 1 or less give 0, and 6 or more give 1.
            float influence = Mathf.Clamp01((collisionStableDistance - 1f) /
                (fullStrengthDistance - 1f));
            Vector3 screenSpaceOffset = new Vector3(
                0f,
                (Plugin.CameraBasePositionY != null ? Plugin.CameraBasePositionY.Value : 0f) *
                    influence, 0f);

            // The basis is rebuilt at most once per frame from the gameplay camera, or from the
            // player when there is no camera. A basis already cached this frame through the
            // internal CacheCameraBasePositionBasis is reused as is.
            if (cameraBasePositionBasisFrame != Time.frameCount)
            {
                Camera basisCamera = GetGameplayCamera();
                Quaternion basisRotation = basisCamera
                    ? basisCamera.transform.rotation
                    : player.rotation;
                CacheCameraBasePositionBasis(basisRotation);
            }
            return cameraBasePositionBasis * screenSpaceOffset;
        }
        /// <summary>
        /// Moves the HUD crosshairs to the screen point hit by the player's eye ray, so they stay
        /// on target while the camera is offset. Every gate here, including Plugin.CrosshairEnabled
        /// being true, restores the stored home positions instead.
        /// </summary>
        private void UpdateAutomaticCrosshairPosition(Camera camera, Transform player)
        {
            if (Plugin.CrosshairEnabled || !camera || !player ||
                firstPersonDistanceApplied || !Plugin.CameraImprovementsEnabled ||
                Plugin.EnableAutomaticCrosshairPosition == null ||
                !Plugin.EnableAutomaticCrosshairPosition.Value ||
                Plugin.EnableCameraBasePosition == null ||
                !Plugin.EnableCameraBasePosition.Value)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            Vector3 baseOffset = GetConfiguredCameraBaseOffset();
            // A squared length of 0.000001 is a 0.001-unit offset, treated as no offset.
            if (baseOffset.sqrMagnitude <= 0.000001f)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            EnsureReflection();
            Component hud;
            try
            {
                hud = ReadStaticMember(hudInstanceMember) as Component;
            }
            catch
            {
                hud = null;
            }

            if (!hud)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            // When the HUD instance changes, the old rects are restored first and then forgotten,
            // so home positions are recaptured from the new HUD.
            if (cachedHudInstance != hud)
            {
                RestoreAutomaticCrosshairPosition();
                cachedHudInstance = hud;
                cachedMainCrosshairRect = null;
                cachedBowCrosshairRect = null;
            }

            try
            {
                // Home positions are captured only when the cached rect reference changes, so a
                // crosshair this method has already moved is never recorded as its own home.
                CacheCrosshairRect(ReadMember(hudCrosshairMember, hud) as Component,
                    ref cachedMainCrosshairRect, ref mainCrosshairHomePosition);
                CacheCrosshairRect(ReadMember(hudCrosshairBowMember, hud) as Component,
                    ref cachedBowCrosshairRect, ref bowCrosshairHomePosition);
            }
            catch
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            // Neither crosshair was found, so there is nothing to move or restore.
            if (!cachedMainCrosshairRect && !cachedBowCrosshairRect)
                return;

            Transform aimOrigin = null;
            try
            {
                Component localPlayer = GetRuntimeLocalPlayer();
                if (localPlayer)
                    aimOrigin = ReadMember(playerEyeMember, localPlayer) as Transform;
            }
            catch
            {
                // Handled as a missing aim origin below.
            }
            if (!aimOrigin)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            Vector3 aimDirection = aimOrigin.forward;
            if (aimDirection.sqrMagnitude <= 0.0001f)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }
            aimDirection.Normalize();

            // The ray starts 3 cm ahead of the eye and, if nothing is hit, aims at a point 1000
            // units out. The mask excludes layer 2 (Unity's Ignore Raycast layer) and triggers are
            // ignored. Hits beyond the preallocated buffer's length are dropped.
            Vector3 aimRayOrigin = aimOrigin.position + aimDirection * 0.03f;
            Vector3 aimPoint = aimOrigin.position + aimDirection * 1000f;
            int hitCount = Physics.RaycastNonAlloc(
                aimRayOrigin, aimDirection, automaticCrosshairAimHits,
                1000f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float nearestAimHit = Mathf.Infinity;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = automaticCrosshairAimHits[i];
                // Non-alloc raycast hits are unordered, so the nearest hit not on the player's own
                // colliders is chosen here; the negated comparison also skips NaN distances.
                if (!hit.collider || IsOwnCollider(hit.collider, player) ||
                    !(hit.distance < nearestAimHit))
                    continue;
                nearestAimHit = hit.distance;
                aimPoint = hit.point;
            }

            Vector3 screenPoint = camera.WorldToScreenPoint(aimPoint);
            // A non-positive depth means the aim point lies behind the camera and has no valid
            // screen position.
            if (screenPoint.z <= 0f)
            {
                RestoreAutomaticCrosshairPosition();
                return;
            }

            Rect pixelRect = camera.pixelRect;
            // Keeps the crosshair at least 8 pixels inside the camera's pixel rect on every side.
            screenPoint.x = Mathf.Clamp(screenPoint.x,
                pixelRect.xMin + 8f, pixelRect.xMax - 8f);
            screenPoint.y = Mathf.Clamp(screenPoint.y,
                pixelRect.yMin + 8f, pixelRect.yMax - 8f);
            ApplyCrosshairScreenPoint(cachedMainCrosshairRect,
                mainCrosshairHomePosition, camera, screenPoint);
            ApplyCrosshairScreenPoint(cachedBowCrosshairRect,
                bowCrosshairHomePosition, camera, screenPoint);
        }
        /// <summary>
        /// Records the rect and its current anchored position only when the rect reference differs
        /// from the cached one. A missing image caches null with a zero home position.
        /// </summary>
        private static void CacheCrosshairRect(Component image,
            ref RectTransform cachedRect, ref Vector2 homePosition)
        {
            RectTransform rect = image
                ? image.transform as RectTransform : null;
            if (rect == cachedRect)
                return;
            cachedRect = rect;
            homePosition = rect ? rect.anchoredPosition : Vector2.zero;
        }
        /// <summary>
        /// Converts both the camera's pixel-rect centre and the target point into the parent's
        /// local space, then offsets the home position by their difference, so home is treated as
        /// screen centre. On an overlay canvas with scale factor 2, a target 100 px right of centre
        /// moves the crosshair by (50, 0). A failed conversion leaves the rect untouched.
        /// </summary>
        private static void ApplyCrosshairScreenPoint(RectTransform rect,
            Vector2 homePosition, Camera camera, Vector3 screenPoint)
        {
            if (!rect || !camera || !(rect.parent is RectTransform parent))
                return;

            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the conversion; other modes use the canvas's
            // world camera, or the gameplay camera when none is set.
            Camera uiCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? (canvas.worldCamera ? canvas.worldCamera : camera)
                : null;
            Vector2 homeScreenPoint = camera.pixelRect.center;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, homeScreenPoint, uiCamera, out Vector2 homeLocal) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, new Vector2(screenPoint.x, screenPoint.y),
                    uiCamera, out Vector2 targetLocal))
                return;

            rect.anchoredPosition = homePosition + (targetLocal - homeLocal);
        }
        /// <summary>
        /// Writes the recorded home positions back to whichever cached crosshair rects are still
        /// alive.
        /// </summary>
        private void RestoreAutomaticCrosshairPosition()
        {
            if (cachedMainCrosshairRect)
                cachedMainCrosshairRect.anchoredPosition = mainCrosshairHomePosition;
            if (cachedBowCrosshairRect)
                cachedBowCrosshairRect.anchoredPosition = bowCrosshairHomePosition;
        }
        /// <summary>
        /// Stores the distance from the pivot eye to this frame's resolved camera position, stamped
        /// with the frame. When no pivot eye is available it stores 0 but still stamps the frame,
        /// so GetConfiguredCameraBaseOffset uses the configured distance this frame instead of the
        /// effective one.
        /// </summary>
        internal void CacheCameraBasePositionReferenceDistance(
            object gameCameraInstance, Vector3 resolvedCameraPosition)
        {
            if (gameCameraInstance == null ||
                !TryGetCameraPivotEyePosition(gameCameraInstance, out Vector3 pivotEye))
            {
                cameraBasePositionReferenceDistance = 0f;
                cameraBasePositionReferenceFrame = Time.frameCount;
                return;
            }

            // Distance from the pivot eye to this frame's collision-resolved
            // camera position.
            cameraBasePositionReferenceDistance = Vector3.Distance(
                pivotEye, resolvedCameraPosition);
            cameraBasePositionReferenceFrame = Time.frameCount;
        }
        /// <summary>
        /// Flattens the camera's right vector and takes Cross(right, up) as a level forward. A
        /// camera yawed 90° right has right (0,0,-1), giving forward (1,0,0). Pitch leaves right
        /// horizontal, so only yaw affects the basis. A near-vertical right vector keeps the
        /// previous basis but still stamps the frame.
        /// </summary>
        internal void CacheCameraBasePositionBasis(Quaternion cameraRotation)
        {
            Vector3 horizontalRight = cameraRotation * Vector3.right;
            horizontalRight.y = 0f;
            if (horizontalRight.sqrMagnitude > 0.0001f)
            {
                horizontalRight.Normalize();
                Vector3 horizontalForward = Vector3.Cross(horizontalRight, Vector3.up);
                if (horizontalForward.sqrMagnitude > 0.0001f)
                    cameraBasePositionBasis = Quaternion.LookRotation(
                        horizontalForward.normalized, Vector3.up);
            }
            cameraBasePositionBasisFrame = Time.frameCount;
        }
        /// <summary>
        /// Maps the state to 0 (no advanced camera), 1 (fixed height) or 2 (height clearance) and
        /// logs only on a change. The last mode is not updated while debug logging is off, so
        /// turning logging on later reports the current mode if it differs.
        /// </summary>
        private void LogCameraModeTransition(bool advancedActive)
        {
            if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
                return;

            bool heightClearance = advancedActive &&
                Plugin.EnableAdvancedCameraHeightClearance != null &&
                Plugin.EnableAdvancedCameraHeightClearance.Value;
            int currentMode = !advancedActive ? 0 : heightClearance ? 2 : 1;
            if (currentMode == lastVerboseCameraMode)
                return;

            lastVerboseCameraMode = currentMode;
            string description = currentMode == 2
                ? "Advanced Camera with Height Clearance"
                : currentMode == 1
                    ? "Advanced Camera with fixed height (Height Clearance disabled)"
                    : "No Advanced Camera (vanilla camera mode)";
            Plugin.Debug("Camera mode changed: " + description + ".");
        }
        /// <summary>
        /// Runs only when a non-negligible base offset is in use, collision is on and cylinder
        /// collision is off. It limits the pivot-to-camera distance by a solid hit, or else by the
        /// reverse-path distance. It then looks for the first candidate whose lens sphere overlaps
        /// nothing and moves the camera there, recording the collision when it moved more than 1
        /// cm.
        /// </summary>
        internal void ConstrainCameraBaseOffsetCollision(
            object gameCameraInstance, ref Vector3 cameraPosition)
        {
            Vector3 baseOffset = GetConfiguredCameraBaseOffset();
            if (firstPersonDistanceApplied || !Plugin.CameraCollisionEnabled ||
                Plugin.CameraCylinderCollisionEnabled || baseOffset.sqrMagnitude <= 0.000001f ||
                gameCameraInstance == null ||
                !TryGetCameraPivotEyePosition(gameCameraInstance, out Vector3 pivotEyePosition))
                return;

            Vector3 directionToCamera = cameraPosition - pivotEyePosition;
            // With the advanced ceiling active, the pivot is raised to the camera's height, so the
            // whole search runs on a horizontal line and the camera height is preserved.
            bool keepCameraHeight = advancedCeilingActive;
            // With the advanced ceiling active, keep the camera's height and
            // constrain it only horizontally.
            if (keepCameraHeight)
            {
                directionToCamera.y = 0f;
                pivotEyePosition.y = cameraPosition.y;
            }
            float cameraDistance = directionToCamera.magnitude;
            if (cameraDistance <= 0.01f)
                return;

            float cameraCylinderRadius = GetEffectiveCameraLensRadius();
            Vector3 cameraDirection = directionToCamera / cameraDistance;
            bool hasSolidHit = GameCameraPatch.TryFindNearestSolid(
                pivotEyePosition, cameraDirection, cameraDistance,
                out float solidDistance, cameraCylinderRadius);
            float reversePathSafeDistance = cameraDistance;
            // The reverse-path query runs only when the forward query found no solid, so it never
            // overrides a forward hit.
            bool hasReversePathSafeDistance = !hasSolidHit && TryGetCameraReversePathSafeDistance(
                pivotEyePosition, cameraDirection, cameraDistance, out reversePathSafeDistance);
            bool hasOverlap = HasCameraCollisionSphereOverlap(
                cameraPosition, cameraCylinderRadius);
            if (!hasSolidHit && !hasReversePathSafeDistance && !hasOverlap)
                return;

            // A solid hit is backed off by the lens skin and clamped to 0..cameraDistance;
            // otherwise the reverse-path distance or the full distance is used.
            float referenceLimitedDistance = hasSolidHit
                ? Mathf.Clamp(solidDistance - CameraLensSkin, 0f, cameraDistance)
                : hasReversePathSafeDistance
                    ? reversePathSafeDistance
                    : cameraDistance;
            Vector3 freeCameraPosition = pivotEyePosition + cameraDirection * referenceLimitedDistance;
            bool hasFreeCameraPosition = false;

            // Keep the best-looking unobstructed camera position, but step back
            // toward the native pivot until the lens cylinder is genuinely free.
            for (int step = 0; step <= 12; step++)
            {
                float candidateDistance = Mathf.Max(0f, referenceLimitedDistance - step * 0.05f);
                Vector3 candidate = pivotEyePosition + cameraDirection * candidateDistance;
                if (keepCameraHeight)
                    candidate.y = cameraPosition.y;
                if (HasCameraCollisionSphereOverlap(candidate, cameraCylinderRadius))
                    continue;

                freeCameraPosition = candidate;
                hasFreeCameraPosition = true;
                break;
            }

            if (!hasFreeCameraPosition && hasOverlap)
            {
                // If the reference path is pinned against a wall, search
                // toward the pivot for a free position.
                for (int step = 1; step <= 32; step++)
                {
                    float candidateDistance = cameraDistance * (1f - step / 32f);
                    Vector3 candidate = pivotEyePosition + cameraDirection * candidateDistance;
                    if (keepCameraHeight)
                        candidate.y = cameraPosition.y;
                    if (HasCameraCollisionSphereOverlap(candidate, cameraCylinderRadius))
                        continue;

                    freeCameraPosition = candidate;
                    hasFreeCameraPosition = true;
                    break;
                }
            }
            // No overlap-free candidate was found, so the camera position is left unchanged.
            if (!hasFreeCameraPosition)
                return;
            if ((cameraPosition - freeCameraPosition).sqrMagnitude > 0.0001f)
                RecordCameraCollision(pivotEyePosition, cameraPosition, freeCameraPosition);
            cameraPosition = freeCameraPosition;
        }
        /// <summary>
        /// Raycasts from the camera end back toward origin over the full distance. Each valid hit
        /// collider contributes its entry distance from origin along the forward direction,
        /// measured with the collider's bounds. The nearest entry is reduced by the lens radius and
        /// skin, floored at 0: an entry of 2.5 with lens radius plus skin of 0.3 gives 2.2.
        /// </summary>
        private bool TryGetCameraReversePathSafeDistance(
            Vector3 origin, Vector3 direction, float distance,
            out float safeDistance)
        {
            safeDistance = distance;
            if (distance <= 0.001f || direction.sqrMagnitude < 0.0001f)
                return false;

            int collisionMask = Plugin.CameraCollisionMask;
            Vector3 normalizedDirection = direction.normalized;
            Vector3 rayEnd = origin + normalizedDirection * distance;
            int hitCount = Physics.RaycastNonAlloc(
                rayEnd, -normalizedDirection, outdoorVerticalCenterlineHits,
                distance, collisionMask,
                QueryTriggerInteraction.Ignore);
            float nearestEntry = Mathf.Infinity;
            Collider nearestCollider = null;
            for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                Collider hitCollider = outdoorVerticalCenterlineHits[hitIndex].collider;
                if (!hitCollider || ShouldIgnoreCameraCollider(hitCollider) ||
                    !TryGetRayBoundsInterval(
                        origin, normalizedDirection, hitCollider.bounds,
                        distance, out float entry, out float _) ||
                    entry >= nearestEntry)
                    continue;

                nearestEntry = entry;
                nearestCollider = hitCollider;
            }
            // No valid hit leaves safeDistance at the full distance and reports false, so the
            // caller ignores it.
            if (float.IsInfinity(nearestEntry))
                return false;

            safeDistance = Mathf.Max(
                0f, nearestEntry - GetEffectiveCameraLensRadius() - CameraLensSkin);
            if (nearestCollider)
                MarkCameraColliderForDebug(
                    nearestCollider, origin + normalizedDirection * nearestEntry);
            return true;
        }
        /// <summary>
        /// Active only while the vertical-look mode is on. It rebuilds the camera at the game's
        /// current distance behind the offset eye along the view, then limits only the horizontal
        /// part of its displacement from the unshifted pivot to the nearest wall. When the result
        /// overlaps nothing it replaces cameraPosition, even with no wall hit; otherwise the input
        /// is kept.
        /// </summary>
        internal void ApplyOutdoorVerticalLookCollision(
            object gameCameraInstance, Quaternion cameraRotation, ref Vector3 cameraPosition)
        {
            if (!Plugin.CameraCollisionEnabled || !Plugin.CameraImprovementsEnabled ||
                Plugin.CameraCylinderCollisionEnabled || advancedCeilingActive ||
                firstPersonDistanceApplied || gameCameraInstance == null)
            {
                outdoorVerticalLookCollisionMode = false;
                return;
            }
            UpdateOutdoorVerticalLookCollisionMode(cameraRotation);
            if (!outdoorVerticalLookCollisionMode ||
                !TryGetCameraOffsetEyePosition(gameCameraInstance, out Vector3 cameraPivotEye))
                return;

            EnsureGameCameraReflection(gameCameraInstance.GetType());
            float configuredDistance = GetConfiguredCameraDistance(
                IsLocalPlayerOnBoat(), true);
            // The game's current distance field is read, falling back to the configured distance,
            // then clamped to 0.5..configured.
            float currentDistance = Mathf.Clamp(ReadFloatField(
                gameCameraDistanceField, gameCameraInstance,
                configuredDistance), 0.5f, configuredDistance);
            Vector3 forward = cameraRotation * Vector3.forward;
            if (forward.sqrMagnitude < 0.0001f)
                return;

            Vector3 pitchedCameraPosition = cameraPivotEye - forward.normalized * currentDistance;
            Vector3 originalPivotEye = cameraPivotEye - GetConfiguredCameraBaseOffset();
            Vector3 correctionDirection = pitchedCameraPosition - originalPivotEye;
            correctionDirection.y = 0f;
            float correctionDistance = correctionDirection.magnitude;
            if (correctionDistance < 0.001f)
                return;

            // The wall cast starts above the unshifted pivot at the pitched camera height and runs
            // horizontally, so the wall limit changes x and z but keeps the pitched height.
            Vector3 lateralClampAxis = new Vector3(
                originalPivotEye.x, pitchedCameraPosition.y, originalPivotEye.z);
            Vector3 constrainedCameraPosition = pitchedCameraPosition;
            if (TryFindNearestCameraWall(
                    lateralClampAxis, correctionDirection, correctionDistance,
                    GetEffectiveCameraLensRadius(), out float wallDistance))
            {
                float safeDistance = Mathf.Max(0f, wallDistance - CameraLensSkin);
                Vector3 lateralOffset = correctionDirection.normalized * safeDistance;
                constrainedCameraPosition = new Vector3(
                    originalPivotEye.x + lateralOffset.x,
                    pitchedCameraPosition.y,
                    originalPivotEye.z + lateralOffset.z);
                RecordCameraCollision(
                    originalPivotEye, pitchedCameraPosition, constrainedCameraPosition);
            }

            if (HasCameraGroundOrRoofOverlap(
                    constrainedCameraPosition, GetEffectiveCameraLensRadius()))
                return;
            if (!HasCameraCollisionSphereOverlap(
                    constrainedCameraPosition, GetEffectiveCameraLensRadius()))
                cameraPosition = constrainedCameraPosition;
        }
        /// <summary>
        /// Compares the previous frame's rotation, stored by FinalizeCameraPosition, to this one.
        /// Any yaw change over 0.2° turns the mode off, and a pitch change over 0.2° turns it on,
        /// recording the starting pitch only on entry. A still camera leaves the mode only once
        /// pitch returns within 0.2° of that start: after pitching from 10° to 20° it stays on
        /// until it is back near 10°.
        /// </summary>
        private void UpdateOutdoorVerticalLookCollisionMode(Quaternion cameraRotation)
        {
            if (!cameraPositionRotationReady)
                return;

            Vector3 previousForward = cameraPositionPreviousRotation * Vector3.forward;
            Vector3 currentForward = cameraRotation * Vector3.forward;
            float previousPitch = Mathf.Asin(Mathf.Clamp(
                previousForward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float currentPitch = Mathf.Asin(Mathf.Clamp(
                currentForward.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector2 previousHorizontalForward = new Vector2(
                previousForward.x, previousForward.z);
            Vector2 currentHorizontalForward = new Vector2(
                currentForward.x, currentForward.z);
            // Yaw is compared only when both horizontal forwards have length, so looking straight
            // up or down cannot register as a turn.
            if (previousHorizontalForward.sqrMagnitude > 0.0001f &&
                currentHorizontalForward.sqrMagnitude > 0.0001f &&
                Vector2.Angle(previousHorizontalForward,
                    currentHorizontalForward) > 0.2f)
            {
                outdoorVerticalLookCollisionMode = false;
                return;
            }

            if (Mathf.Abs(currentPitch - previousPitch) > 0.2f)
            {
                if (!outdoorVerticalLookCollisionMode)
                    outdoorVerticalLookStartPitch = previousPitch;
                outdoorVerticalLookCollisionMode = true;
                return;
            }

            if (outdoorVerticalLookCollisionMode &&
                Mathf.Abs(currentPitch - outdoorVerticalLookStartPitch) < 0.2f)
                outdoorVerticalLookCollisionMode = false;
        }
        /// <summary>
        /// Records where the camera started this frame. It is the previous frame's final output
        /// when history exists for the same game camera, otherwise the live camera transform.
        /// Readiness is cleared first, so a missing camera leaves it false.
        /// </summary>
        internal void CaptureCameraPositionBeforeConstraints(object gameCameraInstance)
        {
            cameraPositionFrameStartReady = false;
            cameraPositionFrameStartFrame = Time.frameCount;
            if (gameCameraInstance == null)
                return;

            // Reuse the previous output when it belongs to this camera.
            if (cameraPositionHistoryReady &&
                cameraPositionSmoothingInstance == gameCameraInstance)
            {
                cameraPositionFrameStart = lastCameraPositionOutput;
                cameraPositionFrameStartReady = true;
                return;
            }

            Camera gameCamera = GetCameraFromGameCamera(gameCameraInstance) ?? GetGameplayCamera();
            if (!gameCamera)
                return;

            cameraPositionFrameStart = gameCamera.transform.position;
            cameraPositionFrameStartReady = true;
        }
        /// <summary>
        /// Closes each frame: it resets smoothing when the mod is off or no game camera is given.
        /// Edge clearance runs only when the requested orbit was stored this frame for this same
        /// instance. The final position and rotation are then stored as history for the next
        /// frame's capture and vertical-look check.
        /// </summary>
        internal void FinalizeCameraPosition(
            object gameCameraInstance, ref Vector3 cameraPosition,
            Quaternion cameraRotation,
            Vector3 vanillaSafeCameraPosition)
        {
            if (!Plugin.ModEnabled || gameCameraInstance == null)
            {
                ResetCameraPositionSmoothing();
                return;
            }
            bool advancedTransition = Plugin.CameraImprovementsEnabled &&
                Plugin.EnableAdvancedCamera != null &&
                Plugin.EnableAdvancedCamera.Value && advancedCeilingActive;
            LogCameraModeTransition(advancedTransition);
            // While the advanced ceiling is active, the outdoor cylinder contact distance is reset
            // every frame.
            if (advancedTransition)
                outdoorCylinderContactDistance.Reset();
            // Corner clearance measures against the orbit ApplyAdvancedCamera requested this
            // frame, the position it left when cylinder collision is on.
            if (advancedCameraRequestedOrbitFrame == Time.frameCount &&
                advancedCameraRequestedOrbitInstance == gameCameraInstance)
                EnforceAdvancedCameraEdgeClearance(gameCameraInstance,
                    vanillaSafeCameraPosition, advancedCameraRequestedOrbitPosition,
                    ref cameraPosition);

            // Store the final position for the next frame.
            cameraPositionSmoothingInstance = gameCameraInstance;
            smoothedCameraPosition = cameraPosition;
            lastCameraPositionOutput = cameraPosition;
            cameraPositionHistoryReady = true;
            cameraPositionPreviousRotation = cameraRotation;
            cameraPositionRotationReady = true;
            cameraPositionFrameStartReady = false;
        }
        /// <summary>
        /// Commits a collision-driven distance cut to the smoothing state when the policy accepts
        /// one. An infinite collision distance, or no distance field, changes nothing. The minimum
        /// is the game's minimum plus 0.2, floored at CollisionDistanceMinimumTargetDistance. The
        /// percent is clamped to 0..100 (default 10) and the absolute reduction to
        /// 0..CameraPositionHistoryResetDistance (default 2).
        /// </summary>
        private void CommitCollisionDistance(object gameCameraInstance, float collisionDistance)
        {
            if (gameCameraDistanceField == null || float.IsInfinity(collisionDistance))
                return;

            float minimumDistance = ReadFloatField(gameCameraMinDistanceField, gameCameraInstance, 0f) + 0.2f;
            minimumDistance = Mathf.Max(minimumDistance, CollisionDistanceMinimumTargetDistance);
            float currentDistance = Mathf.Max(minimumDistance,
                GetConfiguredCameraDistance(IsLocalPlayerOnBoat(), true));
            float effectiveDistance = ReadFloatField(gameCameraDistanceField, gameCameraInstance, currentDistance);
            float minimumPercent = Plugin.CollisionDistanceMinimumPercent != null
                ? Mathf.Clamp(Plugin.CollisionDistanceMinimumPercent.Value, 0f, 100f)
                : 10f;
            float minimumAbsoluteReduction = Plugin.CollisionDistanceMinimumAbsoluteReduction != null
                ? Mathf.Clamp(Plugin.CollisionDistanceMinimumAbsoluteReduction.Value, 0f,
                    CameraPositionHistoryResetDistance)
                : 2f;

            float committedDistance;
            if (!CameraCollisionPolicy.TryChooseCut(
                    effectiveDistance, collisionDistance, minimumDistance,
                    GetConfiguredCameraDistance(IsLocalPlayerOnBoat(), false),
                    minimumPercent, minimumAbsoluteReduction,
                    out committedDistance))
                return;

            // Smoothing restarts from the game's effective distance toward the committed one, tied
            // to this game camera instance.
            cameraDistanceStateInstance = gameCameraInstance;
            cameraDistanceSmoothed = effectiveDistance;
            cameraDistanceTarget = committedDistance;
            cameraDistanceStateReady = true;
        }

    }
}
