/*
 * Per-frame camera occlusion handling for a MonoBehaviour. Update checks that the mod is enabled
 * and that a local player and a gameplay camera exist, then runs the camera features, starts a
 * one-time renderer scan, and rebuilds a flared capsule volume. The volume runs from a point near
 * the player, through the camera, to a point past it. UpdateCameraOcclusionVolumes writes the
 * mainVolume* fields, and the Collect* and probe methods read them, so the geometry must be built
 * before any query. The vegetation and house-pillar colliders found inside the volume have their
 * renderers gathered into a set that replaces the current shape occluders. Scene load and unload
 * clear the cached camera, reflection and world state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Emits GL vertices that outline the flared volume as stacked rings joined by lines along
        /// its axis. The radius at each ring comes from RadiusAtNormalizedDistance, the same
        /// profile used for the slice colliders. The caller must already have opened a GL
        /// primitive.
        /// </summary>
        private static void DrawDebugCone(
            Vector3 start,
            Vector3 end,
            float cameraT,
            float cameraRadius,
            float rearRadius,
            float growthExponent,
            Vector3 cameraRight)
        {
            Vector3 rawAxis = end - start;
            float length = rawAxis.magnitude;
            // Volumes shorter than 1 cm are not drawn, which also avoids dividing by a near-zero
            // length on the next line.
            if (length <= 0.01f)
            {
                return;
            }

            Vector3 axis = rawAxis / length;
            Vector3 right = Vector3.Cross(axis, Vector3.up);
            // When the axis is almost vertical, its cross product with world up is near zero (an
            // axis of exactly up gives zero), so the camera's right vector serves as the reference
            // instead.
            if (right.sqrMagnitude <= 0.001f)
            {
                right = Vector3.Cross(axis, cameraRight);
            }

            right.Normalize();
            Vector3 up = Vector3.Cross(axis, right).normalized;
            // Ring count grows with length: a 10 m volume at 2 slices per metre gives ceil(20) =
            // 20. It is kept at 4 or more and capped by MaxYoungTreeProbes. When the setting is
            // absent, 2 per metre is used.
            int slices = Mathf.Clamp(
                Mathf.CeilToInt(length * (Plugin.CylinderSlicesPerMeter != null
                    ? Mathf.Clamp(Plugin.CylinderSlicesPerMeter.Value, 0.5f, 12.0f)
                    : 2.0f)),
                4,
                MaxYoungTreeProbes);
            float slicesPerMeter = Plugin.CylinderSlicesPerMeter != null
                ? Mathf.Clamp(Plugin.CylinderSlicesPerMeter.Value, 0.5f, 12.0f)
                : 2.0f;
            // Sides around each ring use the same length times density product, clamped to 8..64.
            // For example, 10 m at 2 per metre gives 20 sides, and a 2 m volume rises to the
            // minimum of 8.
            int sides = Mathf.Clamp(
                Mathf.CeilToInt(length * slicesPerMeter),
                8,
                64);
            for (int slice = 0; slice < slices; slice++)
            {
                float fromNormalized = (float)slice / slices;
                float toNormalized = (float)(slice + 1) / slices;
                Vector3 from = start + axis * (length * fromNormalized);
                Vector3 to = start + axis * (length * toNormalized);
                // Each slice is drawn between its near and far ring, and the radius is sampled at
                // both normalized positions, so the outline follows the curved profile and not a
                // straight taper.
                float fromRadius = RadiusAtNormalizedDistance(
                    fromNormalized,
                    cameraT,
                    cameraRadius,
                    rearRadius,
                    growthExponent,
                    length);
                float toRadius = RadiusAtNormalizedDistance(
                    toNormalized,
                    cameraT,
                    cameraRadius,
                    rearRadius,
                    growthExponent,
                    length);
                // Four vertices per side: the first pair is a ring edge at the near end of the
                // slice, and the second pair is a line from the near ring to the far ring along
                // the axis.
                for (int side = 0; side < sides; side++)
                {
                    float a = ((float)side / sides) * Mathf.PI * 2.0f;
                    float b = ((float)(side + 1) / sides) * Mathf.PI * 2.0f;
                    Vector3 offsetA = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                    Vector3 offsetB = right * Mathf.Cos(b) + up * Mathf.Sin(b);

                    GL.Vertex(from + FlattenDebugOffset(offsetA * fromRadius, fromRadius, axis));
                    GL.Vertex(from + FlattenDebugOffset(offsetB * fromRadius, fromRadius, axis));
                    GL.Vertex(from + FlattenDebugOffset(offsetA * fromRadius, fromRadius, axis));
                    GL.Vertex(to + FlattenDebugOffset(offsetA * toRadius, toRadius, axis));
                }
            }
        }

        /// <summary>
        /// A new scene invalidates every cached camera object and reflected member. They are nulled
        /// so that they are looked up again against the new scene's camera, and the first-person
        /// and boat flags are cleared so they start fresh.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The restore calls run before the first-person references below are nulled.
            RestoreFirstPersonMinimumDistance();
            RestoreFirstPersonCamera();
            ResetWorldState();
            cachedCamera = null;
            gameCameraReflectionReady = false;
            gameCameraCameraMember = null;
            gameCameraDistanceField = null;
            gameCameraMinDistanceField = null;
            gameCameraMaxDistanceField = null;
            gameCameraMaxDistanceBoatField = null;
            gameCameraZoomSensitivityField = null;
            gameCameraGetOffsetedEyePosMethod = null;
            gameCameraGetCameraOffsetMethod = null;
            gameCameraCurrentBaseOffsetField = null;
            firstPersonCameraInstance = null;
            firstPersonDistanceApplied = false;
            // The scroll gate and the scroll fields are reset together, so no zoom request from
            // the previous scene carries over.
            firstPersonScrollGate.Reset();
            firstPersonScrollRequested = false;
            firstPersonScrollFrame = -1;
            firstPersonScrollStartDistance = 0.0f;
            firstPersonScrollAmount = 0.0f;
            cachedBoatState = false;
            nextBoatStateCheck = 0.0f;
            cachedBoatCollisionBypass = false;
            nextBoatCollisionBypassCheck = 0.0f;
        }

        /// <summary>
        /// Unload restores only the first-person distance and drops the world state and cached
        /// camera. The reflection caches are left for OnSceneLoaded to clear.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            RestoreFirstPersonMinimumDistance();
            ResetWorldState();
            cachedCamera = null;
        }

        /// <summary>
        /// Per-frame driver. The whole body is wrapped so that an exception is reported through
        /// Plugin.Report and does not escape Update. Each early return skips every step below it
        /// for that frame.
        /// </summary>
        private void Update()
        {
            try
            {
                // Runs before the enabled check, so compatibility detection and bow-trajectory
                // installation still happen on the frame the mod is found to be disabled.
                BeginRuntimePass();
                BetterArcheryCompatibility.RefreshDetection();
                Plugin.TryInstallBowTrajectoryCompatibility();
                if (!Plugin.ModEnabled)
                {
                    // modResetApplied makes the world reset happen once per disable, not on every
                    // frame while disabled. It is cleared again on the first enabled frame.
                    if (!modResetApplied)
                    {
                        ResetWorldState();
                        modResetApplied = true;
                    }
                    SetRuntimeCameraCallbacks(false);
                    // Turning the component off stops further Update calls, so this branch ends
                    // per-frame work entirely until something re-enables the behaviour.
                    enabled = false;
                    return;
                }

                modResetApplied = false;
                RecordFramePerformance();

                Transform player;
                // A missing player or camera resets the world only on the first unavailable frame.
                // worldResetWhileUnavailable stays true until a frame finds both, which prevents a
                // reset on every frame of a loading screen.
                if (!TryGetLocalPlayer(out player))
                {
                    if (!worldResetWhileUnavailable)
                    {
                        ResetWorldState();
                    }
                    worldResetWhileUnavailable = true;
                    return;
                }

                ApplyLiveCameraFovSettings();
                UpdateDamageDirectionArrow(player);

                Camera camera = GetGameplayCamera();
                if (!camera)
                {
                    if (!worldResetWhileUnavailable)
                    {
                        ResetWorldState();
                    }
                    worldResetWhileUnavailable = true;
                    return;
                }
                // Cleared only after both the player and the camera are found, so the next loss of
                // either one triggers a fresh reset.
                worldResetWhileUnavailable = false;

                UpdateAdvancedCameraTemporaryDisableInput();
                UpdateCameraZoom();
                ApplyCameraZoom(camera);
                UpdateConfiguredCrosshairState(player, camera);
                UpdateRetainedOverlay();
                caveMapFeature.Tick(player);

                // While the first-person distance is applied, occlusion volumes are skipped and
                // the current shape occluders are cleared, so nothing stays culled in first
                // person.
                if (firstPersonDistanceApplied)
                {
                    if (Plugin.CameraImprovementsEnabled)
                    {
                        firstPersonAnimationParameters.Tick(
                            Time.frameCount,
                            Time.deltaTime);
                    }
                    ClearShapeOccluders();
                    return;
                }

                // renderersDiscovered is set before the coroutine starts, so later frames do not
                // start a second scan while the first is still yielding.
                if (scanRoutine == null && !renderersDiscovered && Plugin.CameraCullEnabled)
                {
                    renderersDiscovered = true;
                    scanRoutine = StartCoroutine(DiscoverRenderers());
                }
                UpdateMovementLeavesOnly(player, camera);
                SyncVisualModeState();
                // Occlusion runs last, after zoom has been applied to the camera this frame, so
                // the volume is built from the camera's final position.
                UpdateCameraOcclusionVolumesTimed(camera, player);
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        /// <summary>
        /// Detects changes to the leaves-only, house-pillar and vegetation-shadow settings between
        /// frames and reacts only when one of them differs from the last recorded value.
        /// </summary>
        private void SyncVisualModeState()
        {
            bool leavesOnly = UsesLeavesOnly();
            bool housePillars = ShouldCullHousePillars();
            bool preserveShadows = Plugin.PreserveVegetationShadows != null
                                   && Plugin.PreserveVegetationShadows.Value;
            // The first call only records a baseline. Nothing is reapplied, because there is no
            // earlier mode to switch away from.
            if (!visualModeInitialized)
            {
                visualModeInitialized = true;
                lastLeavesOnly = leavesOnly;
                lastCullHousePillars = housePillars;
                lastPreserveVegetationShadows = preserveShadows;
                return;
            }

            if (leavesOnly == lastLeavesOnly &&
                housePillars == lastCullHousePillars &&
                preserveShadows == lastPreserveVegetationShadows)
            {
                return;
            }

            // A change to house-pillar culling alone does not reapply the occlusion mode. It only
            // forces the immediate requery below, which adds or drops pillars through the normal
            // collection path.
            if (leavesOnly != lastLeavesOnly ||
                preserveShadows != lastPreserveVegetationShadows)
            {
                ReapplyShapeOcclusionMode();
            }

            lastLeavesOnly = leavesOnly;
            lastCullHousePillars = housePillars;
            lastPreserveVegetationShadows = preserveShadows;
            nextShapeQueryAt = 0.0f; // Re-evaluate the current camera-to-player vector immediately.
        }

        /// <summary>
        /// Coroutine that scans every Renderer once and builds the vegetation and house-pillar
        /// arrays, the young-tree probes and the vegetation spatial grid. It sets scanRoutine back
        /// to null on every exit path, so Update's null check stays accurate.
        /// </summary>
        private IEnumerator DiscoverRenderers()
        {
            // Waits one frame before scanning.
            yield return null;

            Transform player;
            // Rechecks the setting and the player, because either may have changed during the
            // yield.
            if (!Plugin.CameraCullEnabled || !TryGetLocalPlayer(out player))
            {
                scanRoutine = null;
                yield break;
            }

            Renderer[] found;
            try
            {
                // FindObjectsByType with SortMode.None skips sorting. A failure is reported and
                // ends the scan without touching the existing arrays.
                found = Object.FindObjectsByType<Renderer>(
                    FindObjectsSortMode.None);
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
                scanRoutine = null;
                yield break;
            }

            List<Renderer> vegetation = new List<Renderer>();
            List<Renderer> housePillars = new List<Renderer>();
            // These classification caches are cleared before the loop so that the checks below
            // classify against the current scene.
            hierarchyNameCache.Clear();
            nativeSwampTree2Cullability.Clear();
            waterRendererClassification.Clear();
            for (int index = 0; index < found.Length; index++)
            {
                // Masking with 0xff is zero at indexes 0, 256, 512 and so on, so the scan yields a
                // frame before every block of 256 renderers and spreads the cost.
                if ((index & 0xff) == 0)
                {
                    yield return null;
                }

                Renderer renderer = found[index];
                // Small vegetation is excluded unless it is a young tree. Every accepted renderer,
                // whether vegetation or house pillar, must also pass IsSafeCameraOccluder against
                // the player.
                if (IsVegetationRenderer(renderer)
                    && (!IsSmallVegetation(renderer) || IsYoungTreeRenderer(renderer))
                    && IsSafeCameraOccluder(renderer, player))
                {
                    vegetation.Add(renderer);
                }
                else if (IsHousePillarRenderer(renderer) &&
                         IsSafeCameraOccluder(renderer, player))
                {
                    housePillars.Add(renderer);
                }
            }

            // The arrays are swapped in only after the scan finishes, so frames during the scan
            // keep using the previous arrays.
            vegetationRenderers = vegetation.ToArray();
            housePillarRenderers = housePillars.ToArray();
            // Caches filled as a side effect of classification during the scan are dropped here,
            // so the runtime lookups start empty for the new arrays.
            colliderRendererCache.Clear();
            treeRendererCache.Clear();
            vegetationRootCache.Clear();
            mobRendererClassification.Clear();
            hierarchyNameCache.Clear();
            // Young-tree probes are rebuilt from the new vegetation array before the spatial
            // index, using the player captured at scan start.
            RebuildYoungTreeProbes(vegetationRenderers, player);

            vegetationClassification.Clear();
            smallVegetationClassification.Clear();
            vegetationSpatialGrid.Clear();
            // Only vegetation renderers that still exist are marked as vegetation and placed in
            // spatial grid cells. Destroyed entries are skipped.
            for (int i = 0; i < vegetationRenderers.Length; i++)
            {
                Renderer renderer = vegetationRenderers[i];
                if (!renderer)
                {
                    continue;
                }

                vegetationClassification[renderer] = true;
                IndexVegetationRenderer(renderer);
            }
            scanRoutine = null;
        }

        /// <summary>
        /// Builds the flared capsule and, on a throttled interval, collects the colliders inside
        /// it. The geometry can be rebuilt on any frame, but the physics query and the occluder
        /// replacement run only when nextShapeQueryAt has passed.
        /// </summary>
        private void UpdateCameraOcclusionVolumes(Camera camera, Transform player)
        {
            // nextShapeOccluders is a reused scratch set, so it is emptied on every call before
            // anything is added.
            HashSet<Renderer> visibleOccluders = nextShapeOccluders;
            visibleOccluders.Clear();

            // Any disabling condition tears everything down: the volume flags, the capsule and
            // slice colliders, the debug outline and the current occluders.
            if (
                firstPersonDistanceApplied ||
                !Plugin.CameraCullEnabled ||
                Plugin.EnableCylinderOcclusion == null ||
                !Plugin.EnableCylinderOcclusion.Value ||
                !camera ||
                !player ||
                !occlusionCylinderCollider)
            {
                mainVolumeReady = volumeGeometryReady = false;
                if (occlusionCylinderCollider)
                {
                    occlusionCylinderCollider.enabled = false;
                }
                DisableCylinderSlices();
                shapeColliders.Clear();
                debugCylinderReady = false;
                ClearShapeOccluders();
                return;
            }

            Vector3 characterCenter = GetPlayerCenter(player);
            // CanReuseVolumeGeometry decides whether the camera and the character centre are close
            // enough to the remembered state to keep the previous capsule.
            if (!CanReuseVolumeGeometry(camera, characterCenter))
            {
                mainVolumeReady = false;

                Vector3 cameraPosition = camera.transform.position;
                mainVolumeCharacterCenter = characterCenter;
                Vector3 toCamera = cameraPosition - characterCenter;
                float totalDistance = toCamera.magnitude;
                // A camera inside the safety skin of the character centre has no usable axis, so
                // the volume is torn down.
                if (totalDistance <= CameraCylinderSafetySkin)
                {
                    occlusionCylinderCollider.enabled = false;
                    DisableCylinderSlices();
                    shapeColliders.Clear();
                    debugCylinderReady = false;
                    ClearShapeOccluders();
                    return;
                }

                // The apex sits ApexDistance from the character centre along the centre-to-camera
                // direction. For example, centre (0,0,0), camera (0,0,-10) and apex distance 1
                // give apex (0,0,-1).
                Vector3 cameraAxis = toCamera / totalDistance;
                float apexDistance = RuntimeOptions.ApexDistance;
                Vector3 apex = characterCenter + cameraAxis * apexDistance;

                // The rear end continues past the camera by RearLength along the apex-to-camera
                // direction. In the example, rearDistance is 9, and a rear length of 2 gives
                // rearEnd (0,0,-12) and length 11.
                Vector3 toRear = cameraPosition - apex;
                float rearDistance = toRear.magnitude;
                if (rearDistance <= CameraCylinderSafetySkin)
                {
                    occlusionCylinderCollider.enabled = false;
                    DisableCylinderSlices();
                    shapeColliders.Clear();
                    debugCylinderReady = false;
                    ClearShapeOccluders();
                    return;
                }

                Vector3 rearDirection = toRear / rearDistance;
                float rearLength = RuntimeOptions.RearLength;
                Vector3 rearEnd = cameraPosition + rearDirection * rearLength;
                Vector3 rawAxis = rearEnd - apex;
                float length = rawAxis.magnitude;
                if (length <= CameraCylinderSafetySkin)
                {
                    occlusionCylinderCollider.enabled = false;
                    DisableCylinderSlices();
                    shapeColliders.Clear();
                    debugCylinderReady = false;
                    ClearShapeOccluders();
                    return;
                }

                // Radius at the camera is half the world-space width that WidthPercent of the
                // horizontal view covers at the apex-to-camera distance, clamped to 1 cm..8 m.
                float widthPercent = RuntimeOptions.WidthPercent;
                float cameraRadius = CachedWorldScreenWidth(
                    camera,
                    rearDistance,
                    widthPercent) * 0.5f;
                cameraRadius = Mathf.Clamp(cameraRadius, 0.01f, 8.0f);
                float rearMultiplier = RuntimeOptions.RearMultiplier;
                // The rear radius is never below the camera radius and never above
                // VegetationGridCellSize, so the grid search in CollectVolumeRenderers stays
                // bounded by the cell size.
                float rearRadius = Mathf.Clamp(
                    cameraRadius * rearMultiplier,
                    cameraRadius,
                    VegetationGridCellSize);
                float growthExponent = RuntimeOptions.GrowthExponent;
                // cameraT is the fraction of the axis where the camera sits. In the example, 9 /
                // 11 ≈ 0.818, which RadiusAtNormalizedDistance uses to place the camera radius.
                float cameraT = Mathf.Clamp01(rearDistance / length);

                // The capsule's local up axis is rotated onto the apex-to-rear direction around
                // the midpoint. Its radius is the largest one, so it bounds the whole flared
                // shape.
                Vector3 midpoint = apex + rawAxis * 0.5f;
                occlusionCylinderObject.transform.position = midpoint;
                occlusionCylinderObject.transform.rotation =
                    Quaternion.FromToRotation(Vector3.up, rawAxis.normalized);

                occlusionCylinderCollider.center = Vector3.zero;
                occlusionCylinderCollider.radius = Mathf.Max(0.01f, rearRadius);
                // The extra 2 cm of height makes the capsule span slightly past both endpoints.
                occlusionCylinderCollider.height = length + 0.02f;
                occlusionCylinderCollider.enabled = true;
                UpdateCylinderSlices(
                    apex,
                    rearEnd,
                    length,
                    cameraT,
                    cameraRadius,
                    rearRadius,
                    growthExponent);

                // The debug fields and the main-volume fields receive the same values. The
                // Collect* queries read the mainVolume* fields, and mainVolumeReady is set only
                // after all of them are written.
                debugCylinderStart = apex;
                debugCylinderEnd = rearEnd;
                debugCylinderCameraT = cameraT;
                debugCylinderCameraRadius = cameraRadius;
                debugCylinderRearRadius = rearRadius;
                debugCylinderGrowthExponent = growthExponent;
                debugCylinderReady = true;
                mainVolumeStart = apex;
                mainVolumeEnd = rearEnd;
                mainVolumeCameraT = cameraT;
                mainVolumeCameraRadius = cameraRadius;
                mainVolumeRearRadius = rearRadius;
                mainVolumeGrowthExponent = growthExponent;
                mainVolumeReady = true;
                RememberVolumeGeometry(camera, characterCenter);
            }

            // Geometry above has already been updated for this frame. Only the collision query is
            // throttled, and the timer is pushed forward before querying.
            if (Time.unscaledTime < nextShapeQueryAt)
            {
                return;
            }
            nextShapeQueryAt = Time.unscaledTime + CurrentShapeQueryInterval;

            // Wall-clock milliseconds and Stopwatch ticks are read only when debug logging is on,
            // so normal frames skip the timestamp calls.
            bool measurePhysicsQueries = Plugin.DebugLogging != null &&
                                         Plugin.DebugLogging.Value;
            float queryStopwatchStart = measurePhysicsQueries
                ? Time.realtimeSinceStartup
                : 0.0f;
            long queryTickStart = measurePhysicsQueries
                ? Stopwatch.GetTimestamp()
                : 0L;
            // The collider set is rebuilt from scratch on each query, and the renderers are taken
            // only from colliders found in this pass.
            shapeColliders.Clear();
            spatialQueryCandidates.Clear();
            CollectVolumeColliders(shapeColliders);

            foreach (Collider collider in shapeColliders)
            {
                AddColliderRenderers(collider, player, visibleOccluders);
            }
            // The freshly gathered set replaces the current occluders as a whole, so renderers
            // that have left the volume drop out on the same query.
            ReplaceShapeOccluders(visibleOccluders);

            if (measurePhysicsQueries)
            {
                long queryTicks = Stopwatch.GetTimestamp() - queryTickStart;
                RecordShapeQueryMetrics(
                    (Time.realtimeSinceStartup - queryStopwatchStart) * 1000.0f,
                    queryTicks);
            }
            EmitVerboseStatus(camera);
        }

        /// <summary>
        /// Wraps the volume update with optional timing. The last value and the running peak are
        /// updated only when debug logging is on, and differences are clamped at zero.
        /// </summary>
        private void UpdateCameraOcclusionVolumesTimed(
            Camera camera,
            Transform player)
        {
            bool shouldMeasure = Plugin.DebugLogging != null &&
                                 Plugin.DebugLogging.Value;
            float stopwatchStart = shouldMeasure
                ? Time.realtimeSinceStartup
                : 0.0f;
            long tickStart = shouldMeasure
                ? Stopwatch.GetTimestamp()
                : 0L;
            UpdateCameraOcclusionVolumes(camera, player);
            if (!shouldMeasure)
            {
                return;
            }
            lastVolumeUpdateMs = Mathf.Max(
                0.0f,
                (Time.realtimeSinceStartup - stopwatchStart) * 1000.0f);
            lastVolumeUpdateTicks = Math.Max(
                0L,
                Stopwatch.GetTimestamp() - tickStart);
            // The peaks only ever grow, so they hold the slowest update measured so far.
            peakVolumeUpdateMs = Mathf.Max(peakVolumeUpdateMs, lastVolumeUpdateMs);
            peakVolumeUpdateTicks = Math.Max(peakVolumeUpdateTicks, lastVolumeUpdateTicks);
        }

        /// <summary>
        /// Positions the sphere colliders under the cylinder object along the capsule axis so they
        /// show the flared profile. They are enabled only while ShowOcclusionCylinder is on, and
        /// are disabled otherwise.
        /// </summary>
        private void UpdateCylinderSlices(
            Vector3 start,
            Vector3 end,
            float length,
            float cameraT,
            float cameraRadius,
            float rearRadius,
            float growthExponent)
        {
            if (occlusionCylinderSlices == null ||
                occlusionCylinderSliceColliders == null ||
                !occlusionCylinderObject)
            {
                return;
            }

            if (Plugin.ShowOcclusionCylinder == null ||
                !Plugin.ShowOcclusionCylinder.Value)
            {
                DisableCylinderSlices();
                return;
            }

            int sliceCount = occlusionCylinderSliceColliders.Length;
            Vector3 rawAxis = end - start;
            // A near-zero length falls back to world up as the axis, so the rotation below never
            // receives a zero vector.
            Vector3 axis = length > 0.001f ? rawAxis / length : Vector3.up;
            Vector3 midpoint = start + rawAxis * 0.5f;
            occlusionCylinderObject.transform.position = midpoint;
            occlusionCylinderObject.transform.rotation =
                Quaternion.FromToRotation(Vector3.up, axis);

            for (int slice = 0; slice < sliceCount; slice++)
            {
                // Spheres are spread evenly from the start to the end. With 5 slices and length
                // 10, normalized is 0, 0.25, 0.5, 0.75 and 1, and localY is -5, -2.5, 0, 2.5 and
                // 5. A single slice sits at the start.
                float normalized = sliceCount <= 1
                    ? 0.0f
                    : (float)slice / (sliceCount - 1);
                float localY = (normalized - 0.5f) * length;
                float radius = RadiusAtNormalizedDistance(
                    normalized,
                    cameraT,
                    cameraRadius,
                    rearRadius,
                    growthExponent,
                    length);
                GameObject sliceObject = occlusionCylinderSlices[slice];
                SphereCollider sliceCollider = occlusionCylinderSliceColliders[slice];
                if (!sliceObject || !sliceCollider)
                {
                    continue;
                }

                sliceObject.transform.localPosition = new Vector3(0.0f, localY, 0.0f);
                sliceObject.transform.localRotation = Quaternion.identity;
                sliceCollider.center = Vector3.zero;
                sliceCollider.radius = Mathf.Max(0.01f, radius);
                sliceCollider.enabled = true;
            }
        }

        /// <summary>
        /// Turns off every slice collider that still exists and is enabled. A null slice array is a
        /// no-op.
        /// </summary>
        private void DisableCylinderSlices()
        {
            if (occlusionCylinderSliceColliders == null)
            {
                return;
            }

            for (int index = 0; index < occlusionCylinderSliceColliders.Length; index++)
            {
                if (occlusionCylinderSliceColliders[index] &&
                    occlusionCylinderSliceColliders[index].enabled)
                {
                    occlusionCylinderSliceColliders[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Width in world units that screenPercent of the horizontal view spans at the given
        /// distance. A missing camera or a non-positive input gives 0.
        /// </summary>
        private static float GetWorldScreenWidth(
            Camera camera,
            float distance,
            float screenPercent)
        {
            if (
                !camera ||
                distance <= 0.0f ||
                screenPercent <= 0.0f)
            {
                return 0.0f;
            }

            // The vertical FOV is converted to horizontal through the aspect ratio, with 16:9 used
            // when the aspect is degenerate. For a 60° FOV at 16:9, tan 30° × 1.778 ≈ 1.026, so
            // the width at 9 m is 2 × 9 × 1.026 ≈ 18.5 m, and 10% of it is about 1.85 m.
            float aspect = camera.aspect > 0.01f ? camera.aspect : 16.0f / 9.0f;
            float verticalFov = camera.fieldOfView * Mathf.Deg2Rad;
            float horizontalFov = 2.0f * Mathf.Atan(Mathf.Tan(verticalFov * 0.5f) * aspect);
            return 2.0f *
                   distance *
                   Mathf.Tan(horizontalFov * 0.5f) *
                   (screenPercent / 100.0f);
        }

        /// <summary>
        /// Broad-phase capsule overlap along the main volume, followed by per-collider filtering
        /// and a precise touch test. Results are added to the caller's set, and the young-tree pass
        /// adds any that the capsule missed.
        /// </summary>
        private void CollectVolumeColliders(HashSet<Collider> result)
        {
            if (
                result == null ||
                !mainVolumeReady)
            {
                return;
            }

            // The capsule uses the rear radius, the widest point, so the narrower near end is
            // refined later by the touch tests. The count is limited to the size of
            // shapeColliderBuffer.
            float primaryRadius = Mathf.Max(0.01f, mainVolumeRearRadius);
            int count = Physics.OverlapCapsuleNonAlloc(
                mainVolumeStart,
                mainVolumeEnd,
                primaryRadius,
                shapeColliderBuffer,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            CapsuleCollider ownCollider = occlusionCylinderCollider;
            Transform localPlayer;
            TryGetLocalPlayer(out localPlayer);
            for (int index = 0; index < count; index++)
            {
                Collider collider = shapeColliderBuffer[index];
                // Skips the volume's own capsule and the slice spheres under it (IsChildOf is also
                // true for the object itself), water, entities, boats and anything under the local
                // player.
                if (
                    !collider ||
                    collider == ownCollider ||
                    (occlusionCylinderObject &&
                     collider.transform.IsChildOf(occlusionCylinderObject.transform)) ||
                    IsWaterSurfaceCollider(collider) ||
                    IsEntityCollider(collider) ||
                    IsBoatObject(collider.transform) ||
                    (localPlayer &&
                     collider.transform.IsChildOf(localPlayer)))
                {
                    continue;
                }

                // Non-vegetation is kept only when pillar culling is on and the collider is a
                // house pillar. The assignment inside the condition records the pillar result.
                bool vegetation = IsVegetationCollider(collider);
                bool housePillar = false;
                if (!vegetation &&
                    (!ShouldCullHousePillars() ||
                     !(housePillar = IsHousePillarCollider(collider))))
                {
                    continue;
                }
                // Pillars are tested by their bounds, and vegetation by its root transform, to
                // decide which side of the player they are on.
                if (!vegetation && !IsObjectOnCameraSide(collider.bounds))
                {
                    continue;
                }
                if (vegetation &&
                    !IsVegetationRootOnCameraSide(collider.transform))
                {
                    continue;
                }
                // Young trees use their probe points for the touch test, and every other collider
                // is tested against the active volume directly.
                bool touchesVolume = vegetation && IsYoungTreeCollider(collider)
                    ? YoungTreeProbeTouchesActiveVolume(collider)
                    : ColliderTouchesActiveVolume(collider);
                if (
                    touchesVolume &&
                    (vegetation || housePillar))
                {
                    result.Add(collider);
                }
            }

            CollectYoungTreeVolumeColliders(result, primaryRadius);
        }

        /// <summary>
        /// Box overlap that covers both volume endpoints, dropped 6 m down and padded, to catch
        /// young trees the capsule misses. Each hit must pass the same exclusions plus the
        /// young-tree, vegetation, camera-side and probe checks, and colliders already in the
        /// result are skipped.
        /// </summary>
        private void CollectYoungTreeVolumeColliders(
            HashSet<Collider> result,
            float broadRadius)
        {
            if (
                result == null ||
                !mainVolumeReady)
            {
                return;
            }

            // Cover the two cylinder endpoints explicitly, including terrain
            // lower than the grounded player's collider bottom.
            Vector3 lowDrop = Vector3.down * 6.0f;
            Bounds bounds = new Bounds(
                mainVolumeStart,
                Vector3.zero);
            bounds.Encapsulate(mainVolumeEnd);
            bounds.Encapsulate(mainVolumeStart + lowDrop);
            bounds.Encapsulate(mainVolumeEnd + lowDrop);
            // Expand grows the box size, so each side moves out by half the amount. A broad radius
            // of 1 gives an amount of 10, or 5 m per side. The 0.02 floor keeps a minimum padding.
            bounds.Expand(Mathf.Max(0.02f, (broadRadius + 4.0f) * 2.0f));
            // The hit count is limited to the size of youngTreeColliderBuffer.
            int count = Physics.OverlapBoxNonAlloc(
                bounds.center,
                bounds.extents,
                youngTreeColliderBuffer,
                Quaternion.identity,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            for (int index = 0; index < count; index++)
            {
                Collider collider = youngTreeColliderBuffer[index];
                if (
                    collider &&
                    !result.Contains(collider) &&
                    !IsWaterSurfaceCollider(collider) &&
                    !IsBoatObject(collider.transform) &&
                    !IsEntityCollider(collider) &&
                    IsYoungTreeCollider(collider) &&
                    IsVegetationCollider(collider) &&
                    IsVegetationRootOnCameraSide(collider.transform) &&
                    YoungTreeProbeTouchesActiveVolume(collider))
                {
                    result.Add(collider);
                }
            }
        }

        /// <summary>
        /// Gathers grid vegetation near the volume and the house pillars touching it. The whole
        /// method, including the vegetation grid part, runs only when house-pillar culling is on.
        /// </summary>
        private void CollectVolumeRenderers(
            HashSet<Renderer> result,
            Transform player)
        {
            if (result == null ||
                !mainVolumeReady ||
                !ShouldCullHousePillars())
            {
                return;
            }

            spatialQueryCandidates.Clear();
            float queryRadius = Mathf.Max(0.01f, mainVolumeRearRadius);
            // Cell indexes cover the XZ rectangle around both endpoints, widened by the query
            // radius. FloorToInt maps negative coordinates down, so -0.5 of a cell falls in cell
            // -1, not 0.
            int minCellX = Mathf.FloorToInt(
                (Mathf.Min(mainVolumeStart.x, mainVolumeEnd.x) - queryRadius) /
                VegetationGridCellSize);
            int maxCellX = Mathf.FloorToInt(
                (Mathf.Max(mainVolumeStart.x, mainVolumeEnd.x) + queryRadius) /
                VegetationGridCellSize);
            int minCellZ = Mathf.FloorToInt(
                (Mathf.Min(mainVolumeStart.z, mainVolumeEnd.z) - queryRadius) /
                VegetationGridCellSize);
            int maxCellZ = Mathf.FloorToInt(
                (Mathf.Max(mainVolumeStart.z, mainVolumeEnd.z) + queryRadius) /
                VegetationGridCellSize);
            // Missing cells are skipped, and destroyed renderers in a cell are not added as
            // candidates.
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
                {
                    List<Renderer> cell;
                    if (!vegetationSpatialGrid.TryGetValue(
                            new Vector2Int(cellX, cellZ),
                            out cell))
                    {
                        continue;
                    }
                    for (int index = 0; index < cell.Count; index++)
                    {
                        if (cell[index])
                        {
                            spatialQueryCandidates.Add(cell[index]);
                        }
                    }
                }
            }
            ProbeSpatialRenderers(result, player);

            // Each pillar on the camera side that touches the volume seeds a flood fill, so the
            // connected pieces of the same structure are added even when they lie outside the
            // volume.
            if (ShouldCullHousePillars() &&
                housePillarRenderers != null)
            {
                for (int index = 0; index < housePillarRenderers.Length; index++)
                {
                    Renderer renderer = housePillarRenderers[index];
                    if (
                        renderer &&
                        !result.Contains(renderer) &&
                        IsObjectOnCameraSide(renderer.bounds) &&
                        RendererTouchesActiveVolume(renderer))
                    {
                        AddConnectedPillarGroup(
                            renderer,
                            player,
                            result);
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first flood over housePillarRenderers from the seed, linking pillars whose
        /// bounds touch. Each reached pillar is rechecked as a pillar, a safe occluder and on the
        /// camera side before it is added.
        /// </summary>
        private void AddConnectedPillarGroup(
            Renderer seed,
            Transform player,
            HashSet<Renderer> result)
        {
            if (
                !seed ||
                result == null ||
                housePillarRenderers == null)
            {
                return;
            }

            Queue<Renderer> pending = new Queue<Renderer>();
            HashSet<Renderer> visited = new HashSet<Renderer>();
            pending.Enqueue(seed);
            // The visited cap of 128 bounds the work. Each visited pillar scans the full pillar
            // array, so the cost is up to 128 times the array length.
            while (pending.Count > 0 && visited.Count < 128)
            {
                Renderer current = pending.Dequeue();
                // visited.Add fails on duplicates, so a pillar queued twice by different
                // neighbours is processed only once.
                if (
                    !current ||
                    !visited.Add(current) ||
                    !IsHousePillarRenderer(current) ||
                    !IsSafeCameraOccluder(current, player) ||
                    !IsObjectOnCameraSide(current.bounds))
                {
                    continue;
                }

                result.Add(current);
                for (int index = 0; index < housePillarRenderers.Length; index++)
                {
                    Renderer candidate = housePillarRenderers[index];
                    if (
                        candidate &&
                        !visited.Contains(candidate) &&
                        IsHousePillarRenderer(candidate) &&
                        PillarBoundsConnected(
                            current.bounds,
                            candidate.bounds))
                    {
                        pending.Enqueue(candidate);
                    }
                }
            }
        }

        /// <summary>
        /// Two bounds count as connected when their XZ footprints overlap or come within 0.30 m,
        /// and their vertical gap is at most 0.30 m.
        /// </summary>
        private static bool PillarBoundsConnected(
            Bounds left,
            Bounds right)
        {
            const float horizontalContact = 0.30f;
            const float verticalContact = 0.30f;
            bool horizontal =
                left.min.x <= right.max.x + horizontalContact &&
                left.max.x + horizontalContact >= right.min.x &&
                left.min.z <= right.max.z + horizontalContact &&
                left.max.z + horizontalContact >= right.min.z;
            if (!horizontal)
            {
                return false;
            }
            // The gap is zero when the ranges overlap. For example, left max.y 2.0 and right min.y
            // 2.2 give a gap of 0.2, which counts as connected.
            float verticalGap = Mathf.Max(
                0f,
                Mathf.Max(
                    left.min.y - right.max.y,
                    right.min.y - left.max.y));
            return verticalGap <= verticalContact;
        }

        /// <summary>
        /// Probes the spatial candidates starting at spatialQueryCursor and wraps around to the
        /// front. Because the cap equals total, every candidate is probed once per call.
        /// </summary>
        private void ProbeSpatialRenderers(
            HashSet<Renderer> result,
            Transform player)
        {
            int total = spatialQueryCandidates.Count;
            if (total == 0)
            {
                return;
            }

            int probesPerFrame = Mathf.Min(
                int.MaxValue,
                total);
            if (probesPerFrame <= 0)
            {
                return;
            }

            // The start index is reduced modulo the current count in case the candidate set shrank
            // since the last call.
            int start = spatialQueryCursor % total;
            int probed = 0;
            int sourceIndex = 0;
            // Enumeration order is used as the index: the first loop covers start..end, and the
            // second covers 0..start-1.
            foreach (Renderer candidate in spatialQueryCandidates)
            {
                if (sourceIndex++ < start)
                {
                    continue;
                }
                ProbeSpatialRenderer(candidate, player, result);
                if (++probed >= probesPerFrame)
                {
                    break;
                }
            }

            if (probed < probesPerFrame)
            {
                sourceIndex = 0;
                foreach (Renderer candidate in spatialQueryCandidates)
                {
                    if (sourceIndex++ >= start)
                    {
                        break;
                    }
                    ProbeSpatialRenderer(candidate, player, result);
                    if (++probed >= probesPerFrame)
                    {
                        break;
                    }
                }
            }

            // With every candidate probed, (start + total) % total equals start, so the cursor
            // keeps its position.
            spatialQueryCursor = (start + probed) % total;
        }

        /// <summary>
        /// Checks one candidate and, if it qualifies, adds its whole tree visual group through
        /// AddTreeVisualGroup. Renderers already in the result are skipped, so a group is not
        /// expanded twice.
        /// </summary>
        private void ProbeSpatialRenderer(
            Renderer renderer,
            Transform player,
            HashSet<Renderer> result)
        {
            if (!renderer || result.Contains(renderer))
            {
                return;
            }

            bool vegetation = IsVegetationRenderer(renderer);
            // The same side test as for colliders: bounds for non-vegetation, the root transform
            // for vegetation. ShouldCullConeRenderer must also allow the renderer.
            if (
                (!vegetation &&
                 !IsObjectOnCameraSide(renderer.bounds)) ||
                (vegetation &&
                 !IsVegetationRootOnCameraSide(renderer.transform)) ||
                !ShouldCullConeRenderer(renderer))
            {
                return;
            }

            if (RendererTouchesActiveVolume(renderer))
            {
                AddTreeVisualGroup(
                    renderer,
                    player,
                    result);
            }
        }
    }
}
