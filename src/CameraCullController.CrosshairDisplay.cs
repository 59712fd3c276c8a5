/*
 * Works out where and how large the immersive crosshair appears, draws it in one of several
 * styles, keeps an optional custom PNG reticle loaded, bounds bow aim directions against the
 * camera's facing, and logs timing diagnostics. The screen point comes from per-weapon-category
 * percent settings plus a mouse offset, clamped by a margin computed from the same size, thickness
 * and gap formulas the drawing code uses. That margin math also drives a fit scale that shrinks
 * the reticle in small viewports. Drawing goes through immediate GUI calls or a retained overlay,
 * chosen by drawingRetainedReticle. Diagnostic counters are reported and zeroed every two unscaled
 * seconds.
 */
using BepInEx.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Returns a unit aim direction adjusted against the camera's horizontal forward. The
        /// helper gets the components by ref and edits direction in place; only the forward's x and
        /// z are passed because the forward is flattened onto the ground plane first.
        /// </summary>
        private Vector3 LimitAimDirectionToCameraForwardHemisphere(Vector3 direction)
        {
            // With no player, or a direction shorter than 0.01, the limit is skipped and the
            // direction is only normalized.
            if (!crosshairPlayer || direction.sqrMagnitude < 0.0001f)
            {
                return direction.normalized;
            }

            direction.Normalize();
            // Prefers the camera's forward; without a camera the player's facing is used.
            Vector3 cameraForward = crosshairCamera
                ? crosshairCamera.transform.forward
                : crosshairPlayer.transform.forward;
            // Flattening removes pitch. Looking straight up or down leaves a near-zero vector,
            // handled next.
            cameraForward.y = 0f;
            if (cameraForward.sqrMagnitude < 0.0001f && crosshairCamera)
            {
                // Right crossed with world up gives the horizontal forward even at ±90° pitch;
                // e.g. right (1,0,0) × up (0,1,0) = (0,0,1).
                cameraForward = Vector3.Cross(crosshairCamera.transform.right, Vector3.up);
                cameraForward.y = 0f;
            }
            // Still degenerate (no camera and a player facing vertically): the normalized
            // direction is returned unlimited.
            if (cameraForward.sqrMagnitude < 0.0001f)
            {
                return direction;
            }

            cameraForward.Normalize();
            BowAimDirectionMath.LimitToCameraForwardHemisphere(
                ref direction.x,
                ref direction.y,
                ref direction.z,
                cameraForward.x,
                cameraForward.z);
            return direction;
        }

        /// <summary>
        /// The null check covers a config entry that has not been bound.
        /// </summary>
        private static bool IsCrosshairDiagnosticsEnabled()
        {
            return Plugin.DebugLogging != null && Plugin.DebugLogging.Value;
        }

        /// <summary>
        /// Throttles a debug log of crosshair state and counters to once every two unscaled
        /// seconds, then zeroes every counter and tick sum so each report covers one window.
        /// </summary>
        private void ReportCrosshairDiagnosticsIfDue()
        {
            if (!crosshairFeatureActive || !IsCrosshairDiagnosticsEnabled())
            {
                // Zero means "not armed"; turning the feature or logging off disarms, so turning
                // it back on waits a full window before the first report.
                crosshairDiagnosticsNextReportAt = 0f;
                return;
            }

            float now = Time.unscaledTime;
            // The first call after arming only schedules the first report two seconds out.
            if (crosshairDiagnosticsNextReportAt <= 0f)
            {
                crosshairDiagnosticsNextReportAt = now + 2f;
                return;
            }
            if (now < crosshairDiagnosticsNextReportAt)
            {
                return;
            }
            // Scheduling from now, not from the old deadline, means a long frame delays later
            // reports instead of causing catch-up reports.
            crosshairDiagnosticsNextReportAt = now + 2f;

            double aimAverageMs = ToDiagnosticMilliseconds(crosshairDiagnosticsAimTicks, crosshairDiagnosticsAimCalculations);
            double rayAverageMs = ToDiagnosticMilliseconds(crosshairDiagnosticsRayTicks, crosshairDiagnosticsRaycasts);
            // Ballistic ticks cover both fresh solves and cache hits, so the average divides by
            // their sum.
            double ballisticAverageMs = ToDiagnosticMilliseconds(
                crosshairDiagnosticsBallisticTicks,
                crosshairDiagnosticsBallisticSolves + crosshairDiagnosticsBallisticCacheHits);
            double physicsAverageMs = ToDiagnosticMilliseconds(crosshairDiagnosticsPhysicsTicks, crosshairDiagnosticsPhysicsReads);
            double pitchAverageMs = ToDiagnosticMilliseconds(crosshairDiagnosticsPitchTicks, crosshairDiagnosticsPitchSolves);
            // Peaks are single-sample tick values, so a count of 1 converts them without
            // averaging.
            double aimPeakMs = ToDiagnosticMilliseconds(crosshairDiagnosticsAimPeakTicks, 1);
            double rayPeakMs = ToDiagnosticMilliseconds(crosshairDiagnosticsRayPeakTicks, 1);
            double ballisticPeakMs = ToDiagnosticMilliseconds(crosshairDiagnosticsBallisticPeakTicks, 1);
            double physicsPeakMs = ToDiagnosticMilliseconds(crosshairDiagnosticsPhysicsPeakTicks, 1);
            double pitchPeakMs = ToDiagnosticMilliseconds(crosshairDiagnosticsPitchPeakTicks, 1);
            float cameraFov = crosshairCamera ? crosshairCamera.fieldOfView : 0f;
            float aimFov = GetEffectiveCrosshairAimFov(crosshairCamera);
            bool bowZoomOwnsFov = BetterArcheryCompatibility.BowZoomOwnsCameraFov;
            Plugin.Debug(
                $"Crosshair sample/2s: category={crosshairCategory}, " +
                $"BAZoom={bowZoomOwnsFov}, cameraFov={cameraFov:F2}, aimFov={aimFov:F2}, " +
                $"AltHeld={crosshairAimAltHeldThisFrame}, latched={crosshairBowAimLatchedForDraw}, " +
                $"aimActive={crosshairAimMouseActive}, draw={crosshairDrawProgress:F2}, " +
                $"shotReleased={crosshairAimShotReleasedThisFrame}, pendingShot={crosshairPendingShotAimPointValid}, " +
                $"mouseSamples={crosshairDiagnosticsMouseSamples}, lastDelta=({crosshairDiagnosticsLastMouseDelta.x:F2},{crosshairDiagnosticsLastMouseDelta.y:F2}), " +
                $"offset=({crosshairMouseOffset.x:F1},{crosshairMouseOffset.y:F1}), " +
                $"aimQueries={crosshairDiagnosticsAimQueries}, recomputes={crosshairDiagnosticsAimCalculations}, " +
                $"aimAvg/peakMs={aimAverageMs:F3}/{aimPeakMs:F3}, " +
                $"raycasts={crosshairDiagnosticsRaycasts}, hits={crosshairDiagnosticsRayHits}, " +
                $"rayAvg/peakMs={rayAverageMs:F3}/{rayPeakMs:F3}, " +
                $"ballisticSolves={crosshairDiagnosticsBallisticSolves}, success={crosshairDiagnosticsBallisticSuccesses}, " +
                $"ballisticAvg/peakMs={ballisticAverageMs:F3}/{ballisticPeakMs:F3}, " +
                $"trajectoryPreviewUpdates={crosshairDiagnosticsPreviewDirectionUpdates}, " +
                $"physicsAvg/peakMs={physicsAverageMs:F3}/{physicsPeakMs:F3}, " +
                $"pitchAvg/peakMs={pitchAverageMs:F3}/{pitchPeakMs:F3}, " +
                $"shotOverrides={crosshairDiagnosticsProjectileOverrides}, target={crosshairDiagnosticsLastTarget}, " +
                $"aimPoint=({crosshairDiagnosticsLastAimPoint.x:F1},{crosshairDiagnosticsLastAimPoint.y:F1},{crosshairDiagnosticsLastAimPoint.z:F1}), " +
                $"aimDir=({crosshairDiagnosticsLastAimDirection.x:F3},{crosshairDiagnosticsLastAimDirection.y:F3},{crosshairDiagnosticsLastAimDirection.z:F3}), " +
                $"shotDir=({crosshairDiagnosticsLastShotDirection.x:F3},{crosshairDiagnosticsLastShotDirection.y:F3},{crosshairDiagnosticsLastShotDirection.z:F3}).");

            // Counts and tick sums are reset together; resetting only some would mix two windows
            // in the averages.
            crosshairDiagnosticsAimQueries = 0;
            crosshairDiagnosticsAimCalculations = 0;
            crosshairDiagnosticsRaycasts = 0;
            crosshairDiagnosticsRayHits = 0;
            crosshairDiagnosticsBallisticSolves = 0;
            crosshairDiagnosticsBallisticCacheHits = 0;
            crosshairDiagnosticsBallisticSuccesses = 0;
            crosshairDiagnosticsPreviewDirectionUpdates = 0;
            crosshairDiagnosticsPhysicsReads = 0;
            crosshairDiagnosticsPitchSolves = 0;
            crosshairDiagnosticsMouseSamples = 0;
            crosshairDiagnosticsProjectileOverrides = 0;
            crosshairDiagnosticsAimTicks = 0L;
            crosshairDiagnosticsAimPeakTicks = 0L;
            crosshairDiagnosticsRayTicks = 0L;
            crosshairDiagnosticsRayPeakTicks = 0L;
            crosshairDiagnosticsBallisticTicks = 0L;
            crosshairDiagnosticsBallisticPeakTicks = 0L;
            crosshairDiagnosticsPhysicsTicks = 0L;
            crosshairDiagnosticsPhysicsPeakTicks = 0L;
            crosshairDiagnosticsPitchTicks = 0L;
            crosshairDiagnosticsPitchPeakTicks = 0L;
        }

        /// <summary>
        /// Converts Stopwatch ticks to average milliseconds per sample: ticks × 1000 / frequency /
        /// count. E.g. 30,000 ticks at 10,000,000 Hz over 3 samples is 1 ms. A non-positive count
        /// or frequency returns 0 rather than dividing by zero.
        /// </summary>
        private static double ToDiagnosticMilliseconds(long ticks, int count)
        {
            if (count <= 0 || Stopwatch.Frequency <= 0L)
            {
                return 0d;
            }

            return ticks * 1000d / Stopwatch.Frequency / count;
        }

        /// <summary>
        /// Returns the crosshair center in screen pixels with a bottom-left origin, as
        /// camera.pixelRect uses. The point is cached and reused while viewport, settings revision,
        /// weapon category, style, bow precision, animation flag, custom-image readiness and mouse
        /// offset all match, since each of these changes either the base point or the clamp margin.
        /// </summary>
        private Vector2 GetCrosshairScreenPoint(Camera camera)
        {
            // Runs ahead of the cache check, so it happens on every call, cached or not.
            ExpireCrosshairAimMouseResumeDelay();
            // Without a camera the whole screen is the viewport.
            Rect viewport = camera
                ? camera.pixelRect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            // Migration runs before the percent is read so pixel-based settings are converted
            // first.
            if (Plugin.MigrateCrosshairPositionXFromPixels || Plugin.MigrateCrosshairPositionYFromPixels)
            {
                Plugin.MigrateLegacyCrosshairPosition(camera);
            }
            // Whether the custom texture loaded changes the CustomImage margin, so it belongs in
            // the cache key.
            bool imageReady = customCrosshairTexture != null;
            if (crosshairScreenPointCached
                && viewport == crosshairCachedViewport
                && crosshairCachedSettingsRevision == Plugin.CrosshairSettingsRevision
                && crosshairCachedPointCategory == crosshairCategory
                && crosshairCachedPointStyle == activeCrosshairStyle
                && crosshairCachedPointPrecision == crosshairBowDrawPrecision
                && crosshairCachedPointAnimation == crosshairBowDrawAnimationActive
                && crosshairCachedPointImageReady == imageReady
                && crosshairCachedPointOffset == crosshairMouseOffset)
            {
                return crosshairCachedScreenPoint;
            }

            Vector2 positionPercent = GetConfiguredCrosshairPositionPercent();
            // Percent is of the full viewport size, measured from its center: 1920×1080 with (10,
            // -5)% and no mouse offset gives (960+192, 540-54) = (1152, 486).
            Vector2 point = viewport.center + new Vector2(
                viewport.width * positionPercent.x * 0.01f,
                viewport.height * positionPercent.y * 0.01f)
                + crosshairMouseOffset;
            float margin = GetCrosshairViewportMargin(camera);
            // The margin is capped at half the shorter viewport side, so the lower clamp bound
            // never passes the upper one.
            point.x = Mathf.Clamp(point.x, viewport.xMin + margin, viewport.xMax - margin);
            point.y = Mathf.Clamp(point.y, viewport.yMin + margin, viewport.yMax - margin);
            crosshairScreenPointCached = true;
            crosshairCachedViewport = viewport;
            crosshairCachedSettingsRevision = Plugin.CrosshairSettingsRevision;
            crosshairCachedPointCategory = crosshairCategory;
            crosshairCachedPointStyle = activeCrosshairStyle;
            crosshairCachedPointPrecision = crosshairBowDrawPrecision;
            crosshairCachedPointAnimation = crosshairBowDrawAnimationActive;
            crosshairCachedPointImageReady = imageReady;
            crosshairCachedPointOffset = crosshairMouseOffset;
            crosshairCachedScreenPoint = point;
            return point;
        }

        /// <summary>
        /// Picks the X/Y percent entries for the current weapon category; other categories use the
        /// general pair. Values are clamped to ±50%, so the base point stays within the viewport
        /// edges, and a missing entry means 0, the center.
        /// </summary>
        private Vector2 GetConfiguredCrosshairPositionPercent()
        {
            ConfigEntry<float> xEntry;
            ConfigEntry<float> yEntry;
            switch (crosshairCategory)
            {
                case CrosshairWeaponCategory.Melee:
                    xEntry = Plugin.CrosshairPositionMeleeXPercent;
                    yEntry = Plugin.CrosshairPositionMeleeYPercent;
                    break;
                case CrosshairWeaponCategory.Bow:
                    xEntry = Plugin.CrosshairPositionBowXPercent;
                    yEntry = Plugin.CrosshairPositionBowYPercent;
                    break;
                case CrosshairWeaponCategory.Magic:
                    xEntry = Plugin.CrosshairPositionMagicXPercent;
                    yEntry = Plugin.CrosshairPositionMagicYPercent;
                    break;
                case CrosshairWeaponCategory.Tools:
                    xEntry = Plugin.CrosshairPositionToolsXPercent;
                    yEntry = Plugin.CrosshairPositionToolsYPercent;
                    break;
                default:
                    xEntry = Plugin.CrosshairPositionXPercent;
                    yEntry = Plugin.CrosshairPositionYPercent;
                    break;
            }

            return new Vector2(
                xEntry != null ? Mathf.Clamp(xEntry.Value, -50f, 50f) : 0f,
                yEntry != null ? Mathf.Clamp(yEntry.Value, -50f, 50f) : 0f);
        }

        /// <summary>
        /// Clamps a mouse offset in place: base point plus offset is clamped inside the margin,
        /// then the offset that yields the clamped point is written back. E.g. width 1000, 0%
        /// position, margin 20, offset x 600: the point 1100 clamps to 980 and the offset becomes
        /// 480.
        /// </summary>
        private void ClampCrosshairPoint(Camera camera, ref Vector2 mouseOffset)
        {
            Rect viewport = camera
                ? camera.pixelRect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            Plugin.MigrateLegacyCrosshairPosition(camera);
            Vector2 percent = GetConfiguredCrosshairPositionPercent();
            Vector2 center = new(viewport.width * percent.x * 0.01f, viewport.height * percent.y * 0.01f);
            float margin = GetCrosshairViewportMargin(camera);
            Vector2 point = viewport.center + center + mouseOffset;
            point.x = Mathf.Clamp(point.x, viewport.xMin + margin, viewport.xMax - margin);
            point.y = Mathf.Clamp(point.y, viewport.yMin + margin, viewport.yMax - margin);
            mouseOffset = point - viewport.center - center;
        }

        /// <summary>
        /// Per-category size in pixels, clamped to 4–100; with no entry the bow uses 36 and every
        /// other category 18.
        /// </summary>
        private float GetConfiguredCrosshairSize()
        {
            ConfigEntry<float> sizeEntry = crosshairCategory switch
            {
                CrosshairWeaponCategory.Melee => Plugin.CrosshairSizeMelee,
                CrosshairWeaponCategory.Bow => Plugin.CrosshairSizeBow,
                CrosshairWeaponCategory.Magic => Plugin.CrosshairSizeMagic,
                CrosshairWeaponCategory.Tools => Plugin.CrosshairSizeTools,
                _ => Plugin.CrosshairSizeDefault
            };
            float fallback = crosshairCategory == CrosshairWeaponCategory.Bow
                ? 36f
                : 18f;
            return sizeEntry == null ? fallback : Mathf.Clamp(sizeEntry.Value, 4f, 100f);
        }

        /// <summary>
        /// While the bow draw animation runs, the reticle shrinks with precision: 0 gives 1.0, 0.5
        /// gives 0.75, 1 gives 0.5. Otherwise the scale is 1.
        /// </summary>
        private float GetCrosshairDrawScale()
        {
            return crosshairBowDrawAnimationActive
                ? Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(crosshairBowDrawPrecision))
                : 1f;
        }

        /// <summary>
        /// Distance the crosshair center must keep from each viewport edge: the reticle's radius at
        /// its effective scale (draw scale × fit scale), capped at half the shorter viewport side
        /// so callers' clamp ranges are never inverted.
        /// </summary>
        private float GetCrosshairViewportMargin(Camera camera)
        {
            Rect viewport = camera
                ? camera.pixelRect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            float drawScale = GetCrosshairDrawScale() * GetCrosshairViewportFitScale(camera);
            // E.g. a 1280×720 viewport caps the margin at 360.
            float availableHalfSpace = Mathf.Max(0f, Mathf.Min(viewport.width, viewport.height) * 0.5f);
            return Mathf.Min(CalculateCrosshairViewportMargin(drawScale), availableHalfSpace);
        }

        /// <summary>
        /// Returns a factor in [0,1] that shrinks the reticle until its margin fits within half the
        /// shorter viewport side less 2 px. If the unscaled margin already fits, 1 is returned;
        /// otherwise a 10-step bisection narrows the factor to within 1/1024.
        /// </summary>
        private float GetCrosshairViewportFitScale(Camera camera)
        {
            Rect viewport = camera
                ? camera.pixelRect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            float availableHalfSpace = Mathf.Max(
                0f,
                Mathf.Min(viewport.width, viewport.height) * 0.5f - 2f);
            float drawScale = GetCrosshairDrawScale();
            if (CalculateCrosshairViewportMargin(drawScale) <= availableHalfSpace)
            {
                return 1f;
            }
            // low always holds a factor that fits (or 0) and high one that does not, so returning
            // low keeps the reticle inside. Because the margin never drops below 4, a half-space
            // under 4 px leaves low at 0.
            float low = 0f;
            float high = 1f;
            for (int i = 0; i < 10; i++)
            {
                float candidate = (low + high) * 0.5f;
                if (CalculateCrosshairViewportMargin(drawScale * candidate) <= availableHalfSpace)
                {
                    low = candidate;
                }
                else
                {
                    high = candidate;
                }
            }
            return low;
        }

        /// <summary>
        /// Estimates the reticle's screen radius at a scale, plus 2 px of padding with a 4 px
        /// floor. Size, thickness and gap are derived as DrawConfiguredCrosshair derives them, and
        /// each style branch follows that style's outermost drawn shape, so a change to a drawing
        /// case needs the matching change here.
        /// </summary>
        private float CalculateCrosshairViewportMargin(float scale)
        {
            float size = Mathf.Max(3f, GetConfiguredCrosshairSize() * scale);
            float thickness = Plugin.CrosshairThickness == null
                ? 2f
                : Mathf.Clamp(Plugin.CrosshairThickness.Value, 1f, 12f);
            // Thickness shrinks only partly with scale: Lerp(1, 0.5, 0.4) is 0.8, so thickness 2
            // at scale 0.5 becomes 1.6, floored at 1.
            thickness = Mathf.Max(1f, thickness * Mathf.Lerp(1f, scale, 0.4f));
            float gap = Plugin.CrosshairGap == null
                ? 5f * scale
                : Mathf.Clamp(Plugin.CrosshairGap.Value, 0f, CameraCollisionDebugRetention) * scale;
            // Example for a style in the default branch, such as Cross, at scale 1 with size 18,
            // thickness 2, gap 5: max(9, 5) + 1 = 10, so the margin is 12.
            float radius = activeCrosshairStyle switch
            {
                CrosshairStyle.Dot => thickness,
                CrosshairStyle.Circle or CrosshairStyle.Brackets or CrosshairStyle.Holographic => size * 0.5f + thickness * 0.5f,
                CrosshairStyle.CustomImage => customCrosshairTexture ? size * 0.5f + thickness * 0.5f : Mathf.Max(size * 0.5f, gap) + thickness * 0.5f,
                CrosshairStyle.Precision => Mathf.Max(size * 0.5f, gap + size * 0.32f) + thickness * 0.5f,
                CrosshairStyle.Bow => Mathf.Max(size * 0.375f, gap + size * 0.38f) + thickness * 0.5f,
                CrosshairStyle.Diamond => Mathf.Max(size * 0.5f, gap + size * 0.35f) + thickness,
                CrosshairStyle.Chevron => size * 0.4f + thickness,
                _ => Mathf.Max(size * 0.5f, gap) + thickness * 0.5f
            };
            return Mathf.Max(4f, radius + 2f);
        }

        /// <summary>
        /// Draws the reticle at the computed screen point using the active style's shapes. In
        /// immediate mode it skips every GUI event except Repaint, so layout and input passes draw
        /// nothing; in retained mode the same shape calls go to the retained overlay and GUI color
        /// and depth are left untouched.
        /// </summary>
        private void DrawConfiguredCrosshair()
        {
            if (!crosshairFeatureActive
                || !crosshairCamera
                || !ShouldDrawImmersiveCrosshair()
                || (!drawingRetainedReticle
                    && Event.current != null
                    && Event.current.type != EventType.Repaint))
            {
                return;
            }
            // Nothing is drawn while the world map is open.
            if (IsWorldMapOpen())
            {
                return;
            }
            // The game menu hides the reticle unless the configuration manager is also showing, in
            // which case it is still drawn.
            if (!IsConfigurationManagerVisible() && IsGameMenuVisible())
            {
                return;
            }

            Vector2 screenCenter = GetCrosshairScreenPoint(crosshairCamera);
            // GUI space has a top-left origin, so y is flipped against Screen.height: y 486 on a
            // 1080-high screen becomes 594.
            Vector2 gui = new(screenCenter.x, Screen.height - screenCenter.y);
            // Uses the same effective scale and derived sizes as CalculateCrosshairViewportMargin,
            // so what is drawn matches the margin that clamped its position.
            float drawScale = GetCrosshairDrawScale() * GetCrosshairViewportFitScale(crosshairCamera);
            float size = Mathf.Max(3f, GetConfiguredCrosshairSize() * drawScale);
            float thickness = Plugin.CrosshairThickness == null
                ? 2f
                : Mathf.Clamp(Plugin.CrosshairThickness.Value, 1f, 12f);
            thickness = Mathf.Max(1f, thickness * Mathf.Lerp(1f, drawScale, 0.4f));
            float gap = Plugin.CrosshairGap == null
                ? 5f
                : Mathf.Clamp(Plugin.CrosshairGap.Value, 0f, CameraCollisionDebugRetention);
            gap *= drawScale;
            Color color = GetConfiguredCrosshairColor();
            // Previous color and depth are captured only for immediate mode; the retained-mode
            // placeholders are never restored.
            Color previousColor = drawingRetainedReticle ? Color.white : GUI.color;
            int previousDepth = drawingRetainedReticle ? 0 : GUI.depth;
            try
            {
                if (!drawingRetainedReticle)
                {
                    // Negative depth places this above other OnGUI content, and the color tints
                    // every shape drawn below. The finally block restores both even if a draw
                    // throws.
                    GUI.depth = -1000;
                    GUI.color = color;
                }
                switch (activeCrosshairStyle)
                {
                    // Dot is a square of side 2 × thickness centered on the point, matching the
                    // Dot radius in the margin math.
                    case CrosshairStyle.Dot:
                        DrawCrosshairRect(gui.x - thickness, gui.y - thickness, thickness * 2f, thickness * 2f);
                        break;
                    case CrosshairStyle.Cross:
                        DrawCrosshairArms(gui, size, gap, thickness);
                        break;
                    case CrosshairStyle.Circle:
                        DrawCrosshairRing(gui, size, thickness);
                        break;
                    case CrosshairStyle.Precision:
                        DrawCrosshairRing(gui, size, thickness);
                        // Precision adds arms pushed out past the gap by 32% of size and a 1.5 ×
                        // thickness center square inside the ring.
                        DrawCrosshairArms(gui, size * 0.65f, gap + size * 0.32f, thickness);
                        DrawCrosshairRect(
                            gui.x - thickness * 0.75f,
                            gui.y - thickness * 0.75f,
                            thickness * 1.5f,
                            thickness * 1.5f);
                        break;
                    case CrosshairStyle.Bow:
                        // The ring is 75% of size, matching the 0.375 × size radius used for Bow
                        // in the margin math.
                        DrawCrosshairRing(gui, size * 0.75f, thickness);
                        DrawCrosshairArms(gui, size * 0.5f, gap + size * 0.38f, thickness);
                        break;
                    case CrosshairStyle.Diamond:
                        DrawCrosshairDiamond(gui, size * 0.65f, thickness);
                        DrawCrosshairArms(gui, size * 0.3f, gap + size * 0.35f, thickness);
                        break;
                    case CrosshairStyle.Chevron:
                        DrawCrosshairChevron(gui, size, thickness);
                        DrawCrosshairRect(gui.x - thickness * 0.5f, gui.y - thickness * 0.5f, thickness, thickness);
                        break;
                    case CrosshairStyle.Brackets:
                        DrawCrosshairBrackets(gui, size, thickness);
                        DrawCrosshairRect(gui.x - thickness * 0.5f, gui.y - thickness * 0.5f, thickness, thickness);
                        break;
                    case CrosshairStyle.Holographic:
                        DrawCrosshairRing(gui, size, thickness);
                        // Holographic ignores the configured gap; its arms start at 28% of size.
                        DrawCrosshairRing(gui, size * 0.48f, thickness * 0.75f);
                        DrawCrosshairArms(gui, size * 0.5f, size * 0.28f, thickness);
                        break;
                    case CrosshairStyle.Starburst:
                        DrawCrosshairArms(gui, size, gap, thickness);
                        DrawCrosshairRotatedLine(gui, size * 0.65f, thickness, 45f);
                        DrawCrosshairRotatedLine(gui, size * 0.65f, thickness, -45f);
                        DrawCrosshairRect(
                            gui.x - thickness * 0.75f,
                            gui.y - thickness * 0.75f,
                            thickness * 1.5f,
                            thickness * 1.5f);
                        break;
                    case CrosshairStyle.CustomImage:
                        // With no texture loaded this falls back to a ring plus arms, which is why
                        // texture readiness is part of the screen-point cache key.
                        if (customCrosshairTexture)
                        {
                            DrawReticleTexture(
                                new Rect(gui.x - size * 0.5f, gui.y - size * 0.5f, size, size),
                                customCrosshairTexture,
                                true,
                                0f);
                        }
                        else
                        {
                            DrawCrosshairRing(gui, size * 0.75f, thickness);
                            DrawCrosshairArms(gui, size, gap, thickness);
                        }
                        break;
                    case CrosshairStyle.Classic:
                        DrawCrosshairRing(gui, size * 0.5f, thickness);
                        DrawCrosshairRect(
                            gui.x - thickness * DefaultShapeQueryInterval,
                            gui.y - thickness * DefaultShapeQueryInterval,
                            thickness * 1.2f,
                            thickness * 1.2f);
                        break;
                    default:
                        DrawCrosshairArms(gui, size, gap, thickness);
                        DrawCrosshairRect(gui.x - thickness * 0.75f, gui.y - thickness * 0.75f, thickness * 1.5f, thickness * 1.5f);
                        break;
                }
            }
            finally
            {
                if (!drawingRetainedReticle)
                {
                    GUI.color = previousColor;
                    GUI.depth = previousDepth;
                }
            }
        }

        /// <summary>
        /// Draws a bar of the given length and thickness centered on center and rotated by angle
        /// degrees. Retained mode passes the rotation to the overlay along with the shared pixel
        /// texture, ensured first. Immediate mode rotates GUI.matrix around center and restores it,
        /// so later shapes are not rotated.
        /// </summary>
        private void DrawCrosshairRotatedLine(Vector2 center, float length, float thickness, float angle)
        {
            if (drawingRetainedReticle)
            {
                EnsureCrosshairPixelTexture();
                retainedOverlay.Texture(
                    new Rect(
                        center.x - length * 0.5f,
                        center.y - thickness * 0.5f,
                        length,
                        thickness),
                    crosshairPixelTexture,
                    false,
                    angle);
                return;
            }

            Matrix4x4 previousMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, center);
            DrawCrosshairRect(
                center.x - length * 0.5f,
                center.y - thickness * 0.5f,
                length,
                thickness);
            GUI.matrix = previousMatrix;
        }

        /// <summary>
        /// Four diagonal segments form a diamond with corners size/2 from center on each axis: each
        /// segment is centered a quarter of size out on both axes and is size × 0.7071 long, the
        /// distance between adjacent corners. E.g. size 20: corners at ±10, segment centers at (±5,
        /// ±5), length about 14.1.
        /// </summary>
        private void DrawCrosshairDiamond(Vector2 center, float size, float thickness)
        {
            float half = size * 0.5f;
            float diagonal = size * 0.70710677f;
            DrawCrosshairRotatedLine(new Vector2(center.x - half * 0.5f, center.y - half * 0.5f), diagonal, thickness, -45f);
            DrawCrosshairRotatedLine(new Vector2(center.x + half * 0.5f, center.y - half * 0.5f), diagonal, thickness, 45f);
            DrawCrosshairRotatedLine(new Vector2(center.x - half * 0.5f, center.y + half * 0.5f), diagonal, thickness, 45f);
            DrawCrosshairRotatedLine(new Vector2(center.x + half * 0.5f, center.y + half * 0.5f), diagonal, thickness, -45f);
            DrawCrosshairArms(center, size * 0.25f, size * 0.75f, thickness);
        }

        /// <summary>
        /// Two strokes at +45° and -45°, centered 0.2 × size left and right and 0.15 × size below
        /// center (GUI y grows downward), plus a bar 0.7 × size wide at 0.38 × size below.
        /// </summary>
        private void DrawCrosshairChevron(Vector2 center, float size, float thickness)
        {
            DrawCrosshairRotatedLine(new Vector2(center.x - size * 0.2f, center.y + size * 0.15f), size * 0.55f, thickness, 45f);
            DrawCrosshairRotatedLine(new Vector2(center.x + size * 0.2f, center.y + size * 0.15f), size * 0.55f, thickness, -45f);
            DrawCrosshairRect(center.x - size * 0.35f, center.y + size * 0.38f, size * 0.7f, thickness);
        }

        /// <summary>
        /// Eight rects make four L-shaped corners of a size × size square centered on center. Each
        /// L has one horizontal and one vertical arm 22% of size long, and right and bottom arms
        /// are inset by thickness so they stay inside the square.
        /// </summary>
        private void DrawCrosshairBrackets(Vector2 center, float size, float thickness)
        {
            const float bracketArm = 0.22f;
            float half = size * 0.5f;
            float arm = size * bracketArm;
            DrawCrosshairRect(center.x - half, center.y - half, arm, thickness);
            DrawCrosshairRect(center.x - half, center.y - half, thickness, arm);
            DrawCrosshairRect(center.x + half - arm, center.y - half, arm, thickness);
            DrawCrosshairRect(center.x + half - thickness, center.y - half, thickness, arm);
            DrawCrosshairRect(center.x - half, center.y + half - thickness, arm, thickness);
            DrawCrosshairRect(center.x - half, center.y + half - arm, thickness, arm);
            DrawCrosshairRect(center.x + half - arm, center.y + half - thickness, arm, thickness);
            DrawCrosshairRect(center.x + half - thickness, center.y + half - arm, thickness, arm);
        }

        /// <summary>
        /// Keeps customCrosshairTexture matching the configured PNG. The setting is re-read only
        /// when the settings revision changes, the disk is checked at most once per unscaled
        /// second, and the texture is rebuilt only when the resolved path or its last-write time
        /// differs from the remembered pair.
        /// </summary>
        private void RefreshCustomCrosshairImage()
        {
            if (customCrosshairConfigRevision != Plugin.CrosshairSettingsRevision)
            {
                customCrosshairConfigRevision = Plugin.CrosshairSettingsRevision;
                string configured = Plugin.CustomCrosshairImage?.Value?.Trim();
                // A blank or missing setting falls back to crosshair.png.
                customCrosshairConfiguredValue = string.IsNullOrWhiteSpace(configured)
                    ? "crosshair.png"
                    : configured;
            }
            string configuredFile = customCrosshairConfiguredValue;
            if (!string.Equals(
                    configuredFile,
                    customCrosshairConfiguredFile,
                    StringComparison.OrdinalIgnoreCase))
            {
                // A new file name clears the remembered path, sets a write time no file matches
                // (so even a missing file drops the old texture) and resets the check timer. The
                // next lines then probe the disk immediately.
                customCrosshairConfiguredFile = configuredFile;
                customCrosshairResolvedPath = null;
                customCrosshairLastWriteUtc = DateTime.MaxValue;
                customCrosshairNextFileCheck = 0f;
            }
            // Between checks nothing touches the disk.
            if (Time.unscaledTime < customCrosshairNextFileCheck)
            {
                return;
            }
            customCrosshairNextFileCheck = Time.unscaledTime + 1f;

            string path = ResolveCustomCrosshairPath(configuredFile);
            // MinValue stands for "no file"; it differs from the MaxValue set on a name change, so
            // a missing file still counts as one change.
            DateTime writeTimeUtc = DateTime.MinValue;
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    writeTimeUtc = File.GetLastWriteTimeUtc(path);
                }
            }
            catch
            {
                // An exception while reading the write time is treated as no file.
                path = null;
            }
            if (string.Equals(path, customCrosshairResolvedPath, StringComparison.OrdinalIgnoreCase)
                && writeTimeUtc == customCrosshairLastWriteUtc)
            {
                return;
            }

            // Path and time are recorded before loading, so a file rejected below is not retried
            // until its write time or the configured name changes.
            customCrosshairResolvedPath = path;
            customCrosshairLastWriteUtc = writeTimeUtc;
            // The old texture is destroyed before any load; Unity does not unload HideAndDontSave
            // objects by itself, so every replaced one must be destroyed here.
            if (customCrosshairTexture)
            {
                UnityEngine.Object.Destroy(customCrosshairTexture);
            }
            customCrosshairTexture = null;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                FileInfo info = new(path);
                // Files must be between 1 and 2,097,152 bytes.
                if (info.Length <= 0L || info.Length > 2097152L)
                {
                    return;
                }
                byte[] bytes = File.ReadAllBytes(path);
                // PNG keeps width and height as big-endian 32-bit values at bytes 16 and 20, so
                // both are checked against 1024 before decoding; fewer than 24 bytes cannot hold
                // them.
                if (bytes.Length < 24
                    || ReadPngDimension(bytes, 16) > 1024u
                    || ReadPngDimension(bytes, 20) > 1024u)
                {
                    return;
                }
                // The 2×2 starting size is replaced by LoadImage; the texture has no mipmaps.
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "ImmersiveCameraEnhancedCustomCrosshair",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // The last argument marks the texture non-readable after upload, dropping its CPU
                // copy. On failure the unused texture is destroyed and the field stays null.
                if (!ImageConversion.LoadImage(texture, bytes, true))
                {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                customCrosshairTexture = texture;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value: 00 00 04 00 gives 1024. The caller must
        /// make sure offset + 3 is inside the array.
        /// </summary>
        private static uint ReadPngDimension(byte[] bytes, int offset)
        {
            return ((uint)bytes[offset] << 24)
                | ((uint)bytes[offset + 1] << 16)
                | ((uint)bytes[offset + 2] << 8)
                | bytes[offset + 3];
        }

        /// <summary>
        /// Returns a full path to an existing .png, or null. A rooted setting is used as given if
        /// the file exists and ends in .png. Any other value is cut to its file name and searched
        /// in order in the plugin folder, its Crosshairs subfolder, the BepInEx config folder, then
        /// a nested Crosshairs folder under it; the first existing file wins. Any exception yields
        /// null.
        /// </summary>
        private static string ResolveCustomCrosshairPath(string configured)
        {
            try
            {
                if (Path.IsPathRooted(configured))
                {
                    return File.Exists(configured)
                        && string.Equals(
                            Path.GetExtension(configured),
                            ".png",
                            StringComparison.OrdinalIgnoreCase)
                        ? Path.GetFullPath(configured)
                        : null;
                }

                // Dropping directory parts means a relative value such as "sub/x.png" is only
                // looked up as "x.png" in the search folders.
                string fileName = Path.GetFileName(configured);
                if (string.IsNullOrWhiteSpace(fileName)
                    || !string.Equals(
                        Path.GetExtension(fileName),
                        ".png",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Without a plugin instance the two plugin-folder candidates are null and skipped.
                string pluginDirectory = Plugin.Instance != null
                    ? Path.GetDirectoryName(Plugin.Instance.Info.Location)
                    : null;
                string[] candidates =
                {
                    string.IsNullOrEmpty(pluginDirectory) ? null : Path.Combine(pluginDirectory, fileName),
                    string.IsNullOrEmpty(pluginDirectory) ? null : Path.Combine(pluginDirectory, "Crosshairs", fileName),
                    Path.Combine(BepInEx.Paths.ConfigPath, fileName),
                    Path.Combine(BepInEx.Paths.ConfigPath, "ImmersiveCameraEnhanced", "Crosshairs", fileName)
                };
                foreach (string candidate in candidates)
                {
                    if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                    {
                        return Path.GetFullPath(candidate);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Picks the RGB entries for the current weapon category, each clamped to 0–1 and white
        /// when an entry is missing; alpha is fixed at 0.95.
        /// </summary>
        private Color GetConfiguredCrosshairColor()
        {
            ConfigEntry<float> redEntry;
            ConfigEntry<float> greenEntry;
            ConfigEntry<float> blueEntry;
            switch (crosshairCategory)
            {
                case CrosshairWeaponCategory.Melee:
                    redEntry = Plugin.CrosshairColorMeleeRed;
                    greenEntry = Plugin.CrosshairColorMeleeGreen;
                    blueEntry = Plugin.CrosshairColorMeleeBlue;
                    break;
                case CrosshairWeaponCategory.Bow:
                    redEntry = Plugin.CrosshairColorBowRed;
                    greenEntry = Plugin.CrosshairColorBowGreen;
                    blueEntry = Plugin.CrosshairColorBowBlue;
                    break;
                case CrosshairWeaponCategory.Magic:
                    redEntry = Plugin.CrosshairColorMagicRed;
                    greenEntry = Plugin.CrosshairColorMagicGreen;
                    blueEntry = Plugin.CrosshairColorMagicBlue;
                    break;
                case CrosshairWeaponCategory.Tools:
                    redEntry = Plugin.CrosshairColorToolsRed;
                    greenEntry = Plugin.CrosshairColorToolsGreen;
                    blueEntry = Plugin.CrosshairColorToolsBlue;
                    break;
                default:
                    redEntry = Plugin.CrosshairColorRed;
                    greenEntry = Plugin.CrosshairColorGreen;
                    blueEntry = Plugin.CrosshairColorBlue;
                    break;
            }

            return new Color(
                redEntry != null ? Mathf.Clamp01(redEntry.Value) : 1f,
                greenEntry != null ? Mathf.Clamp01(greenEntry.Value) : 1f,
                blueEntry != null ? Mathf.Clamp01(blueEntry.Value) : 1f,
                0.95f);
        }
    }
}
