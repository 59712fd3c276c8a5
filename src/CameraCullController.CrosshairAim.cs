/*
 * Draws a configurable crosshair from cached white textures, hides or restores the HUD's own
 * crosshair objects, and answers queries for an aim direction, aim point, head direction and
 * adjusted projectile direction toward that crosshair. Aim queries share a cache:
 * ComputeCrosshairAimDirection runs again only when the frame, camera, effective field of view or
 * zoom differs from the last run. The HUD crosshair flags are captured once per HUD and written
 * back by RestoreVanillaCrosshairVisibility, which the reset and dispose paths call. The
 * first-person part resolves game members once through reflection and emitted delegates, then uses
 * them to track held equipment, body renderers and the player's animator.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Draws four bars (left, right, down, up) by stretching the one-pixel white texture
        /// through DrawCrosshairRect, so every bar is a plain rectangle centered on its axis.
        /// </summary>
        private void DrawCrosshairArms(Vector2 center, float size, float gap, float thickness)
        {
            EnsureCrosshairPixelTexture();
            // Each bar spans the distances gap and size/2 from the center, the nearer one first.
            // With size 20, gap 4 and thickness 2, each arm is 6 long: the left one spans
            // center.x-10 to center.x-4. A gap past size/2 puts the bar between size/2 and gap, as
            // the viewport margin counts it.
            float inner = Mathf.Min(gap, size * 0.5f);
            float arm = Mathf.Max(gap, size * 0.5f);
            // The left bar starts arm pixels left of center and runs arm - inner toward it;
            // subtracting half the thickness centers the bar on center.y.
            DrawCrosshairRect(center.x - arm, center.y - thickness * 0.5f, arm - inner, thickness);
            DrawCrosshairRect(center.x + inner, center.y - thickness * 0.5f, arm - inner, thickness);
            // The vertical bars mirror the horizontal ones with width and height swapped; this one
            // lies on the lower-y side of the center.
            DrawCrosshairRect(center.x - thickness * 0.5f, center.y - arm, thickness, arm - inner);
            DrawCrosshairRect(center.x - thickness * 0.5f, center.y + inner, thickness, arm - inner);
        }

        /// <summary>
        /// Draws the ring as a square of side diameter centered on center; the texture's
        /// transparent corners and soft edge leave only the circle visible.
        /// </summary>
        private void DrawCrosshairRing(Vector2 center, float diameter, float thickness)
        {
            EnsureCrosshairRingTexture(thickness);
            if (!crosshairRingTexture)
            {
                return;
            }

            DrawReticleTexture(
                new Rect(center.x - diameter * 0.5f, center.y - diameter * 0.5f, diameter, diameter),
                crosshairRingTexture,
                false,
                0f);
        }

        /// <summary>
        /// Draws one solid rectangle by stretching the one-pixel white texture over it.
        /// </summary>
        private void DrawCrosshairRect(float x, float y, float width, float height)
        {
            // Zero sizes come from arms whose gap equals half their size. They draw nothing.
            if (width <= 0f || height <= 0f)
            {
                return;
            }

            // Checked here as well, so a rectangle drawn on its own still finds its texture.
            EnsureCrosshairPixelTexture();
            if (crosshairPixelTexture)
            {
                DrawReticleTexture(new Rect(x, y, width, height), crosshairPixelTexture, false, 0f);
            }
        }

        /// <summary>
        /// Lazily creates the one-pixel white texture that every bar stretches. Unity's bool check
        /// treats a destroyed texture as missing, so one destroyed elsewhere is rebuilt on the next
        /// draw.
        /// </summary>
        private void EnsureCrosshairPixelTexture()
        {
            if (crosshairPixelTexture)
            {
                return;
            }

            crosshairPixelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            crosshairPixelTexture.name = "ImmersiveCameraEnhancedCrosshairPixel";
            // HideAndDontSave keeps the texture out of the hierarchy and scene saves and away from
            // unused-asset unloading, so DisposeConfiguredCrosshair must destroy it explicitly.
            crosshairPixelTexture.hideFlags = HideFlags.HideAndDontSave;
            crosshairPixelTexture.SetPixel(0, 0, Color.white);
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy; the pixel
            // must be set before this call.
            crosshairPixelTexture.Apply(false, true);
        }

        /// <summary>
        /// Selects the ring texture for the rounded thickness and leaves it in
        /// crosshairRingTexture, building it on first use. Each of the 12 slots holds one 64x64
        /// texture.
        /// </summary>
        private void EnsureCrosshairRingTexture(float thickness)
        {
            // Thickness 2.6 rounds to 3, giving slot 2; 0.2 rounds to 0 and clamps to 1, slot 0;
            // 40 clamps to 12, slot 11.
            int pixelSlot = Mathf.Clamp(Mathf.RoundToInt(thickness), 1, 12) - 1;
            crosshairRingTexture = crosshairRingTextures[pixelSlot];
            if (crosshairRingTexture)
            {
                return;
            }

            const int size = 64;
            // Texel centers run from 0 to 63, so 31.5 is the exact middle of the texture.
            const float half = (size - 1) * 0.5f;
            // Half-width of the drawn line in texels: slot 2 gives 3 × 0.75 = 2.25. From slot 5
            // up, 6 × 0.75 = 4.5 already clamps to 4, so slots 5 to 11 build the same ring.
            float pixels = Mathf.Clamp((pixelSlot + 1) * 0.75f, 0.75f, 4f);
            // Keeps the line and a one-texel margin inside the texture: with pixels 2.25, radius
            // is 31.5 - 2.25 - 1 = 28.25, and alpha reaches zero at 28.25 + 2.75 = 31, inside
            // 31.5.
            float radius = half - pixels - 1f;
            var pixelsData = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance of this texel from the ring's centerline circle, zero on the circle
                    // itself.
                    float distance = Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(half, half)) - radius);
                    // Alpha is 1 up to pixels - 0.5 from the centerline and falls linearly to 0 at
                    // pixels + 0.5, which smooths the edge. With pixels 2.25, distance 1.5 gives
                    // 1, distance 2 gives 0.75 and distance 2.75 gives 0.
                    pixelsData[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(pixels + 0.5f - distance));
                }
            }

            // Unlike the pixel texture this one has mipmaps; Apply(true, true) builds them and
            // drops the CPU copy, so the ring still filters smoothly when drawn much smaller than
            // 64 pixels.
            crosshairRingTexture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            crosshairRingTexture.name = "ImmersiveCameraEnhancedCrosshairRing";
            crosshairRingTexture.hideFlags = HideFlags.HideAndDontSave;
            crosshairRingTexture.SetPixels(pixelsData);
            crosshairRingTexture.Apply(true, true);
            // Stored in its slot so later calls with the same rounded thickness reuse it.
            crosshairRingTextures[pixelSlot] = crosshairRingTexture;
        }

        /// <summary>
        /// Releases everything the crosshair built: the reset hands the HUD crosshair its captured
        /// state back, then every cached texture is destroyed and the player and camera references
        /// are cleared, so the next use rebuilds textures lazily.
        /// </summary>
        private void DisposeConfiguredCrosshair()
        {
            ResetConfiguredCrosshairState();
            if (crosshairPixelTexture)
            {
                UnityEngine.Object.Destroy(crosshairPixelTexture);
            }

            if (customCrosshairTexture)
            {
                UnityEngine.Object.Destroy(customCrosshairTexture);
            }

            for (int i = 0; i < crosshairRingTextures.Length; i++)
            {
                if (crosshairRingTextures[i])
                {
                    UnityEngine.Object.Destroy(crosshairRingTextures[i]);
                }
            }

            crosshairPixelTexture = null;
            customCrosshairTexture = null;
            crosshairRingTexture = null;
            // Emptying the slots drops references to the destroyed textures;
            // EnsureCrosshairRingTexture rebuilds each one on demand.
            Array.Clear(crosshairRingTextures, 0, crosshairRingTextures.Length);
            crosshairPlayer = null;
            crosshairCamera = null;
            crosshairFeatureActive = false;
            crosshairAimDirectionValid = false;
        }

        /// <summary>
        /// Returns the per-frame caches, aim-mouse flags and bow tracking to their idle values
        /// without freeing textures, so the crosshair can be switched off and on without rebuilding
        /// them.
        /// </summary>
        private void ResetConfiguredCrosshairState()
        {
            crosshairScreenPointCached = false;
            // A frame marker of -1 never equals Time.frameCount, which is never negative, so the
            // next read or query recomputes.
            crosshairAimMouseStateFrame = -1;
            crosshairBowDrawingReadFrame = -1;
            crosshairBowDrawReadFrame = -1;
            // Gives the HUD crosshair objects their captured enabled flags back and drops the HUD
            // references.
            RestoreVanillaCrosshairVisibility();
            crosshairFeatureActive = false;
            crosshairAimMouseActive = false;
            crosshairWasAimMouseActive = false;
            ResetCrosshairBowAimTracking();
            crosshairAimMouseResumeAt = 0f;
            crosshairMouseOffset = Vector2.zero;
            crosshairAimDirectionValid = false;
            crosshairAimDirectionFrame = -1;
            crosshairMouseProcessedFrame = -1;
            ResetBowTrajectoryPreviewSmoothing();
        }

        /// <summary>
        /// Decides whether the HUD's main crosshair shows as an interaction hint and keeps the
        /// HUD's bow crosshair off, but only while the policy says this controller manages them.
        /// Any exception is swallowed, so a failing reflection read leaves the flags as they were.
        /// </summary>
        private void UpdateVanillaInteractionCrosshair()
        {
            try
            {
                // When the policy declines management, the HUD objects get their captured flags
                // back and this controller stops touching them.
                if (!BetterArcheryCrosshairPolicy.ManageNativeCrosshair(
                    BetterArcheryCompatibility.IsDetected,
                    BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim,
                    crosshairCategory == CrosshairWeaponCategory.Bow,
                    IsImmersiveBowAltAimActive))
                {
                    RestoreVanillaCrosshairVisibility();
                    return;
                }

                // HUD references are read once per HUD instance; a destroyed HUD tests false and
                // triggers a fresh capture from the current one.
                if (!crosshairHud)
                {
                    Component currentHud = ReadStaticMember(hudInstanceMember) as Component;
                    if (!currentHud)
                    {
                        RestoreVanillaCrosshairVisibility();
                        return;
                    }

                    // Restoring first hands any previously held HUD back its own flags and clears
                    // stale references before the new HUD's flags are captured.
                    RestoreVanillaCrosshairVisibility();
                    crosshairHud = currentHud;
                    vanillaMainCrosshair = ReadMember(hudCrosshairMember, currentHud) as Behaviour;
                    vanillaBowCrosshair = ReadMember(hudCrosshairBowMember, currentHud) as Behaviour;
                    // These captured flags are the baseline: the main crosshair can show later
                    // only if it was enabled at capture, and restore writes both back.
                    vanillaMainCrosshairWasEnabled = vanillaMainCrosshair && vanillaMainCrosshair.enabled;
                    vanillaBowCrosshairWasEnabled = vanillaBowCrosshair && vanillaBowCrosshair.enabled;
                    vanillaCrosshairStateCaptured = true;
                }

                bool shouldShowInteractionCrosshair = false;
                if (crosshairCamera && Plugin.ShowVanillaInteractionCrosshair != null && Plugin.ShowVanillaInteractionCrosshair.Value)
                {
                    // The hint is allowed when no game menu is open, or when the configuration
                    // manager is open even with a menu.
                    if (!IsGameMenuVisible() || IsConfigurationManagerVisible())
                    {
                        // x and y combine the configured percent of the viewport size with the
                        // mouse offset, and the hint needs their length to exceed 1. With a
                        // 1920-pixel-wide viewport, percent (10, 0) and no offset, x is 192 and
                        // the hint shows; with percent and offset both zero it stays off.
                        Vector2 percent = GetConfiguredCrosshairPositionPercent();
                        Rect viewport = crosshairCamera.pixelRect;
                        float x = viewport.width * percent.x * 0.01f + crosshairMouseOffset.x;
                        float y = viewport.height * percent.y * 0.01f + crosshairMouseOffset.y;
                        shouldShowInteractionCrosshair = x * x + y * y > 1f;
                    }
                }

                bool main = shouldShowInteractionCrosshair && vanillaMainCrosshairWasEnabled;
                // Stored so ReapplyBetterArcheryCrosshairVisibility can impose the same value
                // again without repeating this computation.
                vanillaInteractionCrosshairTargetEnabled = main;

                if (vanillaMainCrosshair && vanillaMainCrosshair.enabled != main)
                {
                    vanillaMainCrosshair.enabled = main;
                }
                // While managed, the bow crosshair is forced off every time; restore brings back
                // its captured flag.
                if (vanillaBowCrosshair && vanillaBowCrosshair.enabled)
                {
                    vanillaBowCrosshair.enabled = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Imposes the last computed main-crosshair state again and hides the bow crosshair,
        /// without recomputing the hint.
        /// </summary>
        internal void ReapplyBetterArcheryCrosshairVisibility()
        {
            if (!BetterArcheryCrosshairPolicy.ManageNativeCrosshair(
                BetterArcheryCompatibility.IsDetected,
                BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim,
                crosshairCategory == CrosshairWeaponCategory.Bow,
                IsImmersiveBowAltAimActive))
            {
                return;
            }

            // No captured HUD yet, or the main crosshair was destroyed: the full update captures
            // or restores as needed.
            if (!vanillaCrosshairStateCaptured || !vanillaMainCrosshair)
            {
                UpdateVanillaInteractionCrosshair();
                return;
            }

            if (vanillaMainCrosshair.enabled != vanillaInteractionCrosshairTargetEnabled)
            {
                vanillaMainCrosshair.enabled = vanillaInteractionCrosshairTargetEnabled;
            }

            if (vanillaBowCrosshair && vanillaBowCrosshair.enabled)
            {
                vanillaBowCrosshair.enabled = false;
            }
        }

        /// <summary>
        /// Writes back the flags captured with the HUD, if any, then forgets the HUD and both
        /// crosshair objects. A repeat call with nothing captured only clears fields, and the next
        /// UpdateVanillaInteractionCrosshair captures again.
        /// </summary>
        private void RestoreVanillaCrosshairVisibility()
        {
            if (vanillaCrosshairStateCaptured)
            {
                if (vanillaMainCrosshair)
                {
                    vanillaMainCrosshair.enabled = vanillaMainCrosshairWasEnabled;
                }
                if (vanillaBowCrosshair)
                {
                    vanillaBowCrosshair.enabled = vanillaBowCrosshairWasEnabled;
                }
            }

            vanillaCrosshairStateCaptured = false;
            vanillaInteractionCrosshairTargetEnabled = false;
            vanillaMainCrosshair = null;
            vanillaBowCrosshair = null;
            crosshairHud = null;
        }

        /// <summary>
        /// True when the bow reticle should steer the aim: the feature is active with a bow and
        /// mouse aim enabled, and either aim-mouse is active or a pending shot aim point is valid
        /// during its release frame or before the resume time. The state refresh and delay expiry
        /// run first, so calling this also updates those fields.
        /// </summary>
        private bool IsCrosshairReticleAimOverrideActive()
        {
            if (!crosshairFeatureActive
                || !crosshairPlayer
                || crosshairCategory != CrosshairWeaponCategory.Bow
                || !Plugin.BowCrosshairMouseAimEnabled)
            {
                return false;
            }

            RefreshCrosshairAimMouseState(crosshairPlayer);
            ExpireCrosshairAimMouseResumeDelay();
            return crosshairAimMouseActive
                || (crosshairPendingShotAimPointValid
                    && (crosshairAimShotReleasedThisFrame || Time.unscaledTime < crosshairAimMouseResumeAt));
        }

        /// <summary>
        /// Aim-direction entry for the tracked player only; it works out whether the bow reticle
        /// override is active and passes that on as altAimActive.
        /// </summary>
        internal bool TryGetConfiguredAimDirection(object instance, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (!crosshairFeatureActive || !crosshairPlayer || !crosshairCamera || !(instance is Component component) || component != crosshairPlayer)
            {
                return false;
            }

            bool bowReticleAimOverrideActive = crosshairCategory == CrosshairWeaponCategory.Bow
                && IsCrosshairReticleAimOverrideActive();
            return TryGetConfiguredAimDirection(instance, bowReticleAimOverrideActive, out direction);
        }

        /// <summary>
        /// Returns the cached aim direction, recomputing it only when the cache key is stale; any
        /// other instance or a missing camera yields false with a zero direction.
        /// </summary>
        internal bool TryGetConfiguredAimDirection(object instance, bool altAimActive, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (!crosshairFeatureActive || !crosshairPlayer || !crosshairCamera || !(instance is Component component) || component != crosshairPlayer)
            {
                return false;
            }

            // When ShouldUseImmersiveAimMethod declines for this altAimActive value, the direction
            // stays zero and no override is reported.
            if (!ShouldUseImmersiveAimMethod(altAimActive))
            {
                return false;
            }

            if (IsCrosshairDiagnosticsEnabled())
            {
                crosshairDiagnosticsAimQueries++;
            }

            // Expired before the cache check, so the resume state is current for any recomputation
            // below.
            ExpireCrosshairAimMouseResumeDelay();

            // Zoom counts as 1 while zoom is off, so switching zoom on with any other
            // magnification changes the key and forces a recompute.
            float zoomMagnification = cameraZoomActive ? cameraZoomMagnification : 1f;
            if (IsCrosshairAimCacheStale(zoomMagnification))
            {
                // The result is cached whether it succeeded or not, so a failed computation is not
                // retried until the cache goes stale.
                crosshairAimDirectionValid = ComputeCrosshairAimDirection();
            }
            if (!crosshairAimDirectionValid)
            {
                return false;
            }

            direction = crosshairAimDirection;
            return true;
        }

        /// <summary>
        /// Maps an attack object to its attacker through the reflected attack-character member and
        /// answers only when that attacker is the tracked player; reflection failures yield false.
        /// </summary>
        internal bool TryGetProjectileAimDirection(object attackInstance, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (!crosshairFeatureActive || !crosshairPlayer || attackInstance == null || crosshairAttackCharacterMember == null)
            {
                return false;
            }

            try
            {
                if (!(ReadMember(crosshairAttackCharacterMember, attackInstance) is Component attacker)
                    || attacker != crosshairPlayer)
                {
                    return false;
                }

                return TryGetConfiguredAimDirection(attacker, out direction);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Offers the aim direction as a head direction only when the head-look-at-camera option
        /// exists and is switched off.
        /// </summary>
        internal bool TryGetCharacterHeadDirection(object instance, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (Plugin.EnableHeadLookAtCameraDirection == null || Plugin.EnableHeadLookAtCameraDirection.Value)
            {
                return false;
            }

            return TryGetConfiguredAimDirection(instance, out direction);
        }

        /// <summary>
        /// Rewrites a projectile's launch direction and returns whether it did. In compatibility
        /// mode without the reticle override, the committed aim direction is used; inside a
        /// projectile burst with the override active, the aim runs from the spawn point to the
        /// camera target, preferring a ballistic solution for bows. spawnPoint is read but never
        /// changed here.
        /// </summary>
        internal bool TryAdjustProjectileSpawnDirection(object attackInstance, ref Vector3 spawnPoint, ref Vector3 direction)
        {
            bool isBowAttack = crosshairCategory == CrosshairWeaponCategory.Bow;
            bool betterArcheryActive = BetterArcheryCompatibility.IsDetected && isBowAttack
                && BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim;
            // Outside both compatibility mode and a projectile burst, nothing is adjusted.
            if (!betterArcheryActive && !GameCameraPatch.IsInsideProjectileBurst)
            {
                return false;
            }

            bool reticleAimOverrideActive = IsCrosshairReticleAimOverrideActive();
            if (betterArcheryActive && !reticleAimOverrideActive)
            {
                // A near-zero direction (squared length at most 0.0001, length 0.01) is rejected
                // rather than normalized.
                if (!TryGetProjectileAimDirection(attackInstance, out Vector3 committedArcheryDirection)
                    || committedArcheryDirection.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }

                direction = committedArcheryDirection.normalized;
                return true;
            }

            // From here the override must be active inside a burst; compatibility mode with the
            // override active also lands here.
            if (!GameCameraPatch.IsInsideProjectileBurst || !reticleAimOverrideActive)
            {
                return false;
            }

            if (!TryGetProjectileAimDirection(attackInstance, out Vector3 aimDirection))
            {
                return false;
            }

            // Kept only for the log, to compare the incoming direction with the chosen one.
            Vector3 requestedDirection = direction;
            Component aimAttacker = ReadMember(crosshairAttackCharacterMember, attackInstance) as Component;
            if (isBowAttack)
            {
                // A pending shot aim point is used as the target when bow aim was not engaged;
                // otherwise the live crosshair aim point is queried.
                bool useCommittedTarget = crosshairPendingShotAimPointValid && !crosshairBowAimWasEngaged;
                Vector3 cameraTarget = Vector3.zero;
                bool hasCameraTarget = false;
                if (useCommittedTarget)
                {
                    cameraTarget = crosshairPendingShotAimPoint;
                    hasCameraTarget = true;
                }
                else
                {
                    hasCameraTarget = TryGetConfiguredAimPoint(aimAttacker, out cameraTarget);
                }

                if (hasCameraTarget)
                {
                    // Aiming from the actual spawn point rather than the camera keeps the
                    // projectile on the line to the target despite the offset between them.
                    Vector3 spawnToTarget = cameraTarget - spawnPoint;
                    if (spawnToTarget.sqrMagnitude > 0.0001f)
                    {
                        // Straight-line direction limited to the camera's forward hemisphere; it
                        // stays in use when no ballistic solution is found.
                        aimDirection = LimitAimDirectionToCameraForwardHemisphere(spawnToTarget);
                        Vector3 ballisticDirection;
                        if (TryGetBallisticAimDirection(
                            attackInstance,
                            spawnPoint,
                            cameraTarget,
                            true,
                            false,
                            out ballisticDirection))
                        {
                            aimDirection = ballisticDirection;
                        }
                    }
                }

                // Without a target, aimDirection is still the camera aim direction from
                // TryGetProjectileAimDirection.
                if (aimDirection.sqrMagnitude > 0.0001f)
                {
                    direction = aimDirection.normalized;
                    LogCommittedBowAim(
                        requestedDirection,
                        direction,
                        cameraTarget,
                        hasCameraTarget && useCommittedTarget);
                }

                // True even when the direction was near zero and left unchanged, so the bow case
                // always counts as handled.
                return true;
            }

            // The non-bow case takes the camera aim direction as returned, without spawn-point
            // correction or normalizing.
            direction = aimDirection;
            return true;
        }

        /// <summary>
        /// Aim-point counterpart of the aim-direction entry; unlike it, no camera is checked here.
        /// </summary>
        private bool TryGetConfiguredAimPoint(object instance, out Vector3 point)
        {
            point = Vector3.zero;
            if (!crosshairFeatureActive || !crosshairPlayer || !(instance is Component component) || component != crosshairPlayer)
            {
                return false;
            }

            bool bowReticleAimOverrideActive = crosshairCategory == CrosshairWeaponCategory.Bow
                && IsCrosshairReticleAimOverrideActive();
            return TryGetConfiguredAimPoint(instance, bowReticleAimOverrideActive, out point);
        }

        /// <summary>
        /// A world point is given only during alt aim. A committed pending shot point takes
        /// precedence; the live point needs both direction and point valid from the same
        /// computation.
        /// </summary>
        private bool TryGetConfiguredAimPoint(object instance, bool altAimActive, out Vector3 point)
        {
            point = Vector3.zero;
            if (!crosshairFeatureActive || !crosshairPlayer || !(instance is Component component) || component != crosshairPlayer)
            {
                return false;
            }

            if (!altAimActive)
            {
                return false;
            }

            if (crosshairPendingShotAimPointValid && !crosshairBowAimWasEngaged)
            {
                point = crosshairPendingShotAimPoint;
                return true;
            }

            ExpireCrosshairAimMouseResumeDelay();

            float zoomMagnification = cameraZoomActive ? cameraZoomMagnification : 1f;
            if (IsCrosshairAimCacheStale(zoomMagnification))
            {
                crosshairAimDirectionValid = ComputeCrosshairAimDirection();
            }
            if (!crosshairAimDirectionValid || !crosshairAimPointValid)
            {
                return false;
            }

            point = crosshairAimPoint;
            return true;
        }

        /// <summary>
        /// Stale when any key of the last computation differs: frame, camera, effective field of
        /// view or zoom. Field of view and zoom use approximate equality so float noise alone does
        /// not force a recompute.
        /// </summary>
        private bool IsCrosshairAimCacheStale(float zoomMagnification)
        {
            return crosshairAimDirectionFrame != Time.frameCount
                || crosshairAimComputedCamera != crosshairCamera
                || !Mathf.Approximately(crosshairAimComputedFov, GetEffectiveCrosshairAimFov(crosshairCamera))
                || !Mathf.Approximately(crosshairAimComputedZoom, zoomMagnification);
        }

        /// <summary>
        /// Resolves game members once by name and compiles small delegates for the ones used often.
        /// The ready flag is set first, so a member that is not found stays null and is never
        /// looked up again. Each emitted method skips visibility checks (last argument true) so it
        /// can reach non-public members.
        /// </summary>
        private void EnsureFirstPersonEquipmentReflection()
        {
            if (firstPersonEquipmentReflectionReady)
            {
                return;
            }

            firstPersonEquipmentReflectionReady = true;
            EnsureReflection();
            Type humanoidType = AccessTools.TypeByName("Humanoid");
            Type visEquipmentType = AccessTools.TypeByName("VisEquipment");
            Type characterType = AccessTools.TypeByName("Character");
            // The field type is checked so the emitted ldfld yields a Quaternion that matches the
            // delegate's return type.
            if (FindInstanceMember(characterType, "m_lookYaw") is FieldInfo lookYawField
                && lookYawField.FieldType == typeof(Quaternion))
            {
                DynamicMethod readLookYaw = new DynamicMethod(
                    "FirstPersonReadLookYaw", typeof(Quaternion), new Type[] { typeof(object) },
                    typeof(CameraCullController), true);
                ILGenerator il = readLookYaw.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // Castclass turns the object argument into the declaring type; an instance of
                // another type throws InvalidCastException when the delegate runs.
                il.Emit(OpCodes.Castclass, lookYawField.DeclaringType);
                il.Emit(OpCodes.Ldfld, lookYawField);
                il.Emit(OpCodes.Ret);
                firstPersonReadLookYaw = (Func<object, Quaternion>)readLookYaw.CreateDelegate(typeof(Func<object, Quaternion>));
            }
            MethodInfo isAttached = FindZeroArgumentMethod(characterType, "IsAttached");
            if (isAttached != null && isAttached.ReturnType == typeof(bool))
            {
                DynamicMethod queryIsAttached = new DynamicMethod(
                    "FirstPersonIsAttached", typeof(bool), new Type[] { typeof(object) },
                    typeof(CameraCullController), true);
                ILGenerator il = queryIsAttached.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, isAttached.DeclaringType);
                // callvirt dispatches to overrides and throws on a null instance.
                il.Emit(OpCodes.Callvirt, isAttached);
                il.Emit(OpCodes.Ret);
                firstPersonIsAttached = (Func<object, bool>)queryIsAttached.CreateDelegate(typeof(Func<object, bool>));
            }
            firstPersonVisEquipmentMember = FindInstanceMember(humanoidType, "m_visEquipment");
            firstPersonRightVisualMember = FindInstanceMember(visEquipmentType, "m_rightItemInstance");
            firstPersonLeftVisualMember = FindInstanceMember(visEquipmentType, "m_leftItemInstance");
            firstPersonRightHandMember = FindInstanceMember(visEquipmentType, "m_rightHand");
            firstPersonLeftHandMember = FindInstanceMember(visEquipmentType, "m_leftHand");
            firstPersonBodyMember = FindInstanceMember(visEquipmentType, "m_bodyModel");
            firstPersonHelmetMember = FindInstanceMember(visEquipmentType, "m_helmetItemInstance");
            firstPersonHairMember = FindInstanceMember(visEquipmentType, "m_hairItemInstance");
            firstPersonBeardMember = FindInstanceMember(visEquipmentType, "m_beardItemInstance");
            firstPersonCharacterLodMember = FindInstanceMember(characterType, "m_lodGroup");
            firstPersonAnimatorMember = FindInstanceMember(characterType, "m_animator");
            // The null-conditional leaves setVisible null when the Character type was not found.
            MethodInfo setVisible = characterType?.GetMethod("SetVisible",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(bool) }, null);
            if (setVisible != null)
            {
                DynamicMethod setCharacterVisible = new DynamicMethod(
                    "FirstPersonSetCharacterVisible", typeof(void),
                    new Type[] { typeof(object), typeof(bool) }, typeof(CameraCullController), true);
                ILGenerator il = setCharacterVisible.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, setVisible.DeclaringType);
                il.Emit(OpCodes.Ldarg_1);
                // call invokes exactly this method, with no virtual dispatch.
                il.Emit(OpCodes.Call, setVisible);
                il.Emit(OpCodes.Ret);
                firstPersonSetVisible = (Action<object, bool>)setCharacterVisible.CreateDelegate(typeof(Action<object, bool>));
            }
            MethodInfo standingShip = FindZeroArgumentMethod(characterType, "GetStandingOnShip");
            // Requiring a Component return type lets the emitted method return the value as
            // Component without conversion.
            if (standingShip != null && typeof(Component).IsAssignableFrom(standingShip.ReturnType))
            {
                DynamicMethod queryStandingShip = new DynamicMethod(
                    "FirstPersonStandingShip", typeof(Component), new Type[] { typeof(object) },
                    typeof(CameraCullController), true);
                ILGenerator il = queryStandingShip.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, standingShip.DeclaringType);
                il.Emit(OpCodes.Call, standingShip);
                il.Emit(OpCodes.Ret);
                firstPersonStandingShip = (Func<object, Component>)queryStandingShip.CreateDelegate(typeof(Func<object, Component>));
            }
        }

        /// <summary>
        /// Accepts a GameObject or a Component and returns its transform, or null for null,
        /// destroyed or other objects.
        /// </summary>
        private static Transform FirstPersonVisualTransform(object instance)
        {
            if (instance is GameObject gameObject)
            {
                return gameObject ? gameObject.transform : null;
            }
            return instance is Component component && component ? component.transform : null;
        }

        /// <summary>
        /// Reads held items, hands, body, head pieces, eye and animator from the player at most
        /// once per frame and keeps the body and bodycam helpers in step. Only when something
        /// changed does it replace the cached references, schedule a renderer refresh and make the
        /// character visible.
        /// </summary>
        private void RefreshFirstPersonEquipment(Component player)
        {
            // A second call in the same frame returns at once.
            if (firstPersonEquipmentReadFrame == Time.frameCount)
            {
                return;
            }
            firstPersonEquipmentReadFrame = Time.frameCount;
            EnsureFirstPersonEquipmentReflection();
            Component equipment = ReadMember(firstPersonVisEquipmentMember, player) as Component;
            Transform nativeRight = equipment ? FirstPersonVisualTransform(ReadMember(firstPersonRightVisualMember, equipment)) : null;
            Transform nativeLeft = equipment ? FirstPersonVisualTransform(ReadMember(firstPersonLeftVisualMember, equipment)) : null;
            Transform rightHand = equipment ? ReadMember(firstPersonRightHandMember, equipment) as Transform : null;
            Transform leftHand = equipment ? ReadMember(firstPersonLeftHandMember, equipment) as Transform : null;
            // The null-conditional with == true makes a missing config entry count as off.
            bool showEquipped = Plugin.ShowFirstPersonWeaponsAndTools?.Value == true;
            bool showBody = Plugin.ShowFirstPersonBody?.Value == true;
            bool bodycamEnabled = Plugin.EnableFirstPersonBodycam?.Value == true;
            bool needsBodyRenderer = showBody || bodycamEnabled;
            // The body renderer is read whenever body display or the bodycam needs it, the head
            // pieces only for body display.
            SkinnedMeshRenderer body = equipment && needsBodyRenderer
                ? ReadMember(firstPersonBodyMember, equipment) as SkinnedMeshRenderer : null;
            Transform helmet = equipment && showBody
                ? FirstPersonVisualTransform(ReadMember(firstPersonHelmetMember, equipment))
                : null;
            Transform hair = equipment && showBody
                ? FirstPersonVisualTransform(ReadMember(firstPersonHairMember, equipment))
                : null;
            Transform beard = equipment && showBody
                ? FirstPersonVisualTransform(ReadMember(firstPersonBeardMember, equipment))
                : null;
            // Refresh reports whether visibility changed; showing requires the renderer to be part
            // of this player's hierarchy.
            bool bodyVisibilityChanged = firstPersonBody.Refresh(body,
                showBody && body && body.transform.IsChildOf(player.transform));
            Transform eye = needsBodyRenderer ? ReadMember(playerEyeMember, player) as Transform : null;
            Animator bodyAnimator = needsBodyRenderer
                ? ReadMember(firstPersonAnimatorMember, player) as Animator : null;
            // The bodycam gets firstPersonBody.OriginalMesh while the body is shown, otherwise the
            // renderer's current shared mesh.
            if (bodycamEnabled || firstPersonBody.Visible)
            {
                firstPersonBodycam.Configure(
                    player.transform, body,
                    firstPersonBody.Visible ? firstPersonBody.OriginalMesh : (body ? body.sharedMesh : null),
                    eye, bodyAnimator ? bodyAnimator.transform : null);
            }
            else
            {
                firstPersonBodycam.Reset();
            }
            // All cached references and flags equal, with no body visibility change, means nothing
            // below needs redoing.
            if (equipment == firstPersonVisEquipment && nativeRight == firstPersonRightVisual && nativeLeft == firstPersonLeftVisual
                && rightHand == firstPersonRightHand && leftHand == firstPersonLeftHand && showEquipped == firstPersonShowEquipped
                && !bodyVisibilityChanged && bodycamEnabled == firstPersonBodycamEnabled
                && helmet == firstPersonHelmet && hair == firstPersonHair && beard == firstPersonBeard)
            {
                return;
            }

            firstPersonVisEquipment = equipment;
            firstPersonRightVisual = nativeRight;
            firstPersonLeftVisual = nativeLeft;
            firstPersonRightHand = rightHand;
            firstPersonLeftHand = leftHand;
            firstPersonShowEquipped = showEquipped;
            firstPersonBodycamEnabled = bodycamEnabled;
            firstPersonHelmet = helmet;
            firstPersonHair = hair;
            firstPersonBeard = beard;
            // Zero makes the next renderer refresh due at the earliest time check.
            nextFirstPersonRendererRefreshAt = 0f;
            LODGroup lodGroup = ReadMember(firstPersonCharacterLodMember, player) as LODGroup;
            // Only an LOD group on the player or inside its hierarchy counts as owned.
            firstPersonOwnedLod = lodGroup
                && (lodGroup.transform == player.transform || lodGroup.transform.IsChildOf(player.transform));
            // SetVisible(true) is forced only when something first-person is shown and the LOD
            // group belongs to the player.
            if ((showEquipped || firstPersonBody.Visible || bodycamEnabled) && firstPersonOwnedLod && firstPersonSetVisible != null)
            {
                firstPersonSetVisible(player, true);
            }
        }

        /// <summary>
        /// Takes over the player's animator while held geometry, body or bodycam is active: it
        /// stores the culling and update modes, forces AlwaysAnimate, and switches AnimatePhysics
        /// to Normal unless root motion is applied. A different or absent candidate first restores
        /// the previous animator.
        /// </summary>
        private void UpdateFirstPersonEquipmentAnimator(Component player)
        {
            Animator candidate = firstPersonHasHeldGeometry || firstPersonBody.Visible || firstPersonBodycamEnabled
                ? ReadMember(firstPersonAnimatorMember, player) as Animator
                : null;
            if (candidate == firstPersonEquipmentAnimator)
            {
                return;
            }

            RestoreFirstPersonEquipmentAnimator();
            // Animators outside the player's hierarchy are left alone.
            if (!candidate || !candidate.transform.IsChildOf(player.transform))
            {
                return;
            }

            firstPersonEquipmentAnimator = candidate;
            firstPersonOriginalAnimatorCulling = candidate.cullingMode;
            firstPersonOriginalAnimatorUpdate = candidate.updateMode;
            // AlwaysAnimate keeps the animator updating even when its renderers are culled.
            candidate.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Flagged only when the mode actually changes, so restore touches only update modes
            // this code switched; with root motion the physics update mode is kept.
            firstPersonAnimatorUpdateChanged = candidate.updateMode == AnimatorUpdateMode.AnimatePhysics
                                               && !candidate.applyRootMotion;
            if (firstPersonAnimatorUpdateChanged)
            {
                candidate.updateMode = AnimatorUpdateMode.Normal;
            }
            firstPersonAnimationParameters.Bind(candidate);
            Plugin.Debug("First-person animator: " + firstPersonOriginalAnimatorUpdate +
                " -> " + candidate.updateMode + ", rootMotion=" + candidate.applyRootMotion + ".");
        }

        /// <summary>
        /// Resets the heading and parameter helpers and gives the animator back its original
        /// culling mode, plus its original update mode only if this code changed it and it is still
        /// Normal.
        /// </summary>
        private void RestoreFirstPersonEquipmentAnimator()
        {
            firstPersonRenderHeading.Reset();
            firstPersonAnimationParameters.Reset();
            if (firstPersonEquipmentAnimator)
            {
                firstPersonEquipmentAnimator.cullingMode = firstPersonOriginalAnimatorCulling;
                if (firstPersonAnimatorUpdateChanged
                    && firstPersonEquipmentAnimator.updateMode == AnimatorUpdateMode.Normal)
                {
                    firstPersonEquipmentAnimator.updateMode = firstPersonOriginalAnimatorUpdate;
                }
            }

            firstPersonEquipmentAnimator = null;
            firstPersonAnimatorUpdateChanged = false;
        }
    }
}
