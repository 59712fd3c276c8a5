/*
 * Sets up and tears down the camera-cull controller's Unity objects, builds the damage-direction
 * arrow visuals, and draws a world-space debug overlay with GL lines. Awake creates hidden trigger
 * colliders (a capsule plus eight sphere slices) and a line material, and it subscribes to scene
 * and camera callbacks. OnDestroy undoes those steps, destroys every Unity object the controller
 * owns and clears the fields. The Mark methods store the latest camera sweep and the recently
 * touched colliders in fields. DrawRuntimeDebugOverlay reads those fields inside one GL.LINES
 * batch, so every Draw helper only emits vertex pairs and must run between GL.Begin and GL.End.
 * Two static helpers at the end compute a stepped radius profile along a normalized 0..1 distance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// True only while advancedShelterState.Active is set and IsLocalPlayerResting returns
        /// false. Being expression-bodied, it is evaluated again on every read.
        /// </summary>
        private bool advancedCeilingActive => this.advancedShelterState.Active && !this.IsLocalPlayerResting();
        
        /// <summary>
        /// Maps zero and negative radii to 0 and returns positive values unchanged, so callers
        /// never get a negative probe radius: -0.3 gives 0, and 0.4 gives 0.4.
        /// </summary>
        private static float GetEffectiveCameraProbeRadius(float radius)
        {
            if (radius <= 0f)
            {
                return 0f;
            }

            return radius;
        }

        /// <summary>
        /// Applies the same clamp to the constant AdvancedCameraEdgeRadius.
        /// </summary>
        private static float GetEffectiveAdvancedCameraEdgeRadius()
        {
            return CameraCullController.GetEffectiveCameraProbeRadius(CameraCullController.AdvancedCameraEdgeRadius);
        }

        /// <summary>
        /// This property and the two after it read RuntimeOptions on every access, so a changed
        /// option takes effect at the next read without any caching here.
        /// </summary>
        private static float CurrentShapeQueryInterval
        {
            get { return RuntimeOptions.QueryInterval; }
        }

        private static float CurrentCylinderRestoreDelay
        {
            get { return RuntimeOptions.RestoreDelay; }
        }

        private static float CurrentMovementLeavesOnlyActivationDelay
        {
            get { return RuntimeOptions.MovementDelay; }
        }

        private void Awake()
        {
            // The controller survives scene loads, which is why the sceneLoaded and sceneUnloaded
            // handlers below must be removed again in OnDestroy.
            DontDestroyOnLoad(gameObject);

            // Door collision handling is initialised only outside batch mode and only when the
            // config entry exists and is enabled; a null entry counts as off.
            if (!Application.isBatchMode && Plugin.IgnoreMovingDoorCollision != null && Plugin.IgnoreMovingDoorCollision.Value)
            {
                this.doorAnimationCollision.Initialize();
            }
            SetRuntimeCameraCallbacks(true);
            InitializeRuntimeRenderers();
            StartCoroutine(WarmRuntimeResources());
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;

            // Layer 2 is Unity's built-in Ignore Raycast layer. The capsule is a trigger and
            // starts disabled; DrawRuntimeDebugOverlay checks that it is enabled before drawing
            // the cylinder.
            occlusionCylinderObject = new GameObject("ImmersiveCameraEnhancedOcclusionCylinder");
            occlusionCylinderObject.transform.SetParent(transform, false);
            occlusionCylinderObject.layer = 2;
            occlusionCylinderCollider = occlusionCylinderObject.AddComponent<CapsuleCollider>();
            // Direction 1 aligns the capsule's length with its local Y axis.
            occlusionCylinderCollider.direction = 1;
            occlusionCylinderCollider.isTrigger = true;
            occlusionCylinderCollider.enabled = false;

            // The arrays and the loop all use the count 8, so changing one means changing the
            // others. Each slice is parented to the capsule object, follows its transform, and
            // starts as a disabled trigger on layer 2.
            occlusionCylinderSlices = new GameObject[8];
            occlusionCylinderSliceColliders = new SphereCollider[8];
            for (int i = 0; i < 8; i++)
            {
                GameObject slice = new GameObject("ImmersiveCameraEnhancedOcclusionSlice" + i);
                slice.transform.SetParent(occlusionCylinderObject.transform, false);
                slice.layer = 2;

                SphereCollider colliderSlice = slice.AddComponent<SphereCollider>();
                colliderSlice.isTrigger = true;
                colliderSlice.enabled = false;

                occlusionCylinderSlices[i] = slice;
                occlusionCylinderSliceColliders[i] = colliderSlice;
            }

            // If this built-in shader is not found, debugCylinderMaterial stays null, and
            // DrawRuntimeDebugOverlay then returns at its first check, so no debug lines are
            // drawn.
            Shader lineShader = Shader.Find("Hidden/Internal-Colored");
            if (lineShader)
            {
                // HideAndDontSave keeps the material out of the hierarchy, scene saves and
                // unused-asset unloading, so OnDestroy has to destroy it explicitly. The
                // properties set below make lines ignore depth (always pass, no depth write),
                // alpha-blend and show both faces.
                debugCylinderMaterial = new Material(lineShader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                debugCylinderMaterial.SetInt("_ZWrite", 0);
                debugCylinderMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
                debugCylinderMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                debugCylinderMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                debugCylinderMaterial.SetInt("_Cull", (int)CullMode.Off);
            }
        }

        private void OnDestroy()
        {
            // Camera callbacks and scene events are removed before anything is destroyed, so none
            // of them run against objects that are being torn down.
            SetRuntimeCameraCallbacks(false);
            this.retainedOverlay.Dispose();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
            RestoreFirstPersonMinimumDistance();
            ResetWorldState();
            this.caveMapFeature.Dispose();
            this.distanceHud.Dispose();
            this.DisposeConfiguredCrosshair();

            // A Unity object's bool conversion is false for both null and destroyed objects, so
            // each Destroy is skipped for anything already gone. Destroying
            // occlusionCylinderObject also removes its child slices, which is why the slice arrays
            // are only nulled below.
            if (occlusionCylinderObject)
            {
                Destroy(occlusionCylinderObject);
            }

            if (cameraCylinderProbeObject)
            {
                Destroy(cameraCylinderProbeObject);
            }

            if (cameraCylinderProbeMesh)
            {
                Destroy(cameraCylinderProbeMesh);
            }

            if (cameraContactSphereProbeObject)
            {
                Destroy(cameraContactSphereProbeObject);
            }

            if (damageDirectionArrowObject)
            {
                Destroy(damageDirectionArrowObject);
            }

            if (damageDirectionArrowHeadMesh)
            {
                Destroy(damageDirectionArrowHeadMesh);
            }

            if (damageDirectionArrowOutlineMaterial)
            {
                Destroy(damageDirectionArrowOutlineMaterial);
            }

            if (damageDirectionArrowMaterial)
            {
                Destroy(damageDirectionArrowMaterial);
            }

            if (debugCylinderMaterial)
            {
                Destroy(debugCylinderMaterial);
            }

            // Clearing the references and resetting damageDirectionArrowShaderUnavailable means a
            // later call to EnsureDamageDirectionArrowVisual rebuilds from scratch and does not
            // return early.
            occlusionCylinderCollider = null;
            occlusionCylinderObject = null;
            occlusionCylinderSlices = null;
            occlusionCylinderSliceColliders = null;
            cameraCylinderProbeObject = null;
            cameraCylinderProbeCollider = null;
            cameraCylinderProbeMesh = null;
            cameraContactSphereProbeObject = null;
            cameraContactSphereProbe = null;
            debugCylinderMaterial = null;
            debugCylinderReady = false;
            damageDirectionArrowObject = null;
            damageDirectionArrowHeadMesh = null;
            damageDirectionArrowOutlineShaft = null;
            damageDirectionArrowShaft = null;
            damageDirectionArrowOutlineHead = null;
            damageDirectionArrowHead = null;
            damageDirectionArrowOutlineMaterial = null;
            damageDirectionArrowMaterial = null;
            damageDirectionArrowShaderUnavailable = false;
        }

        /// <summary>
        /// Builds the arrow at most once. It returns early if the arrow already exists, or if an
        /// earlier attempt found no shader, so the missing-shader message is logged only once.
        /// </summary>
        private void EnsureDamageDirectionArrowVisual()
        {
            if (damageDirectionArrowObject)
            {
                return;
            }

            if (damageDirectionArrowShaderUnavailable)
            {
                return;
            }

            // Tries three shaders in order and takes the first one found.
            Shader arrowShader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (!arrowShader)
            {
                this.damageDirectionArrowShaderUnavailable = true;
                Plugin.Debug("Damage direction indicator could not find an unlit shader.");
                return;
            }

            // The materials and the mesh are each created only if absent, so parts left over from
            // an earlier incomplete attempt are reused.
            if (!damageDirectionArrowOutlineMaterial)
            {
                // Queue 4000 is Unity's Overlay queue. The main material uses 4001 and so draws
                // after the outline, which puts the thinner main parts on top of the wider dark
                // outline.
                damageDirectionArrowOutlineMaterial = CreateDamageArrowMaterial(arrowShader, GetDamageDirectionArrowOutlineColor(), 4000);
            }

            if (!damageDirectionArrowMaterial)
            {
                damageDirectionArrowMaterial = CreateDamageArrowMaterial(arrowShader, GetDamageDirectionArrowColor(), 4001);
            }

            if (!damageDirectionArrowHeadMesh)
            {
                damageDirectionArrowHeadMesh = CreateDamageArrowHeadMesh();
            }

            // If any resource is still missing, no object is created, and the next call tries
            // again.
            if (!damageDirectionArrowOutlineMaterial || !damageDirectionArrowMaterial || !damageDirectionArrowHeadMesh)
            {
                return;
            }

            // The root starts inactive, and nothing in this method activates it. Its four child
            // parts are built below.
            damageDirectionArrowObject = new GameObject("ImmersiveCameraEnhancedDamageDirectionArrow");
            damageDirectionArrowObject.transform.SetParent(transform, false);
            damageDirectionArrowObject.layer = 2;
            damageDirectionArrowObject.SetActive(false);

            // The outline parts are wider than the main parts (shaft width 0.12 against 0.075, and
            // a larger head scale), so a dark rim shows around the coloured arrow.
            damageDirectionArrowOutlineShaft = CreateDamageArrowShaft("DamageDirectionArrowOutlineShaft", damageDirectionArrowObject.transform, damageDirectionArrowOutlineMaterial, 0.12f);
            damageDirectionArrowShaft = CreateDamageArrowShaft("DamageDirectionArrowShaft", damageDirectionArrowObject.transform, damageDirectionArrowMaterial, 0.075f);
            damageDirectionArrowOutlineHead = CreateDamageArrowHead("DamageDirectionArrowOutlineHead", damageDirectionArrowObject.transform, damageDirectionArrowHeadMesh, damageDirectionArrowOutlineMaterial, new Vector3(0.15f, 0.27f, 0.15f));
            damageDirectionArrowHead = CreateDamageArrowHead("DamageDirectionArrowHead", damageDirectionArrowObject.transform, damageDirectionArrowHeadMesh, damageDirectionArrowMaterial, new Vector3(0.105f, 0.245f, 0.105f));
        }

        /// <summary>
        /// Pushes the current config colours into existing materials without rebuilding anything; a
        /// material that has not been created yet is skipped.
        /// </summary>
        internal void ApplyDamageDirectionArrowColors()
        {
            Color color = GetDamageDirectionArrowColor();
            if (damageDirectionArrowMaterial)
            {
                damageDirectionArrowMaterial.color = color;
            }

            if (damageDirectionArrowOutlineMaterial)
            {
                damageDirectionArrowOutlineMaterial.color = GetDamageDirectionArrowOutlineColor();
            }
        }

        private static Color GetDamageDirectionArrowColor()
        {
            // Each channel is clamped to 0..1, and a null config entry falls back to that
            // channel's default; alpha is always 1. For example, a red value of 1.4 becomes 1.
            float r = Plugin.DamageDirectionIndicatorRed != null ? Mathf.Clamp01(Plugin.DamageDirectionIndicatorRed.Value) : 0.66f;
            float g = Plugin.DamageDirectionIndicatorGreen != null ? Mathf.Clamp01(Plugin.DamageDirectionIndicatorGreen.Value) : 0.25f;
            float b = Plugin.DamageDirectionIndicatorBlue != null ? Mathf.Clamp01(Plugin.DamageDirectionIndicatorBlue.Value) : 0.21f;
            return new Color(r, g, b, 1f);
        }

        private static Color GetDamageDirectionArrowOutlineColor()
        {
            Color outline = new Color(0.015f, 0.010f, 0.010f, 1f);
            // Moves the main colour 76% of the way toward near-black. With the default colour
            // (0.66, 0.25, 0.21), red becomes 0.66 + (0.015 − 0.66) × 0.76 ≈ 0.17, green becomes
            // about 0.068 and blue about 0.058.
            return Color.Lerp(GetDamageDirectionArrowColor(), outline, 0.76f);
        }

        /// <summary>
        /// Every property write is guarded by HasProperty because the shader may be any of the
        /// three fallbacks, and they expose different properties. Unsupported settings are skipped
        /// silently, and where supported the arrow draws over scene geometry with alpha blending
        /// and no culling.
        /// </summary>
        private static Material CreateDamageArrowMaterial(Shader shader, Color color, int renderQueue)
        {
            Material material = new Material(shader)
            {
                name = "ImmersiveCameraEnhancedDamageDirectionMaterial",
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = renderQueue
            };

            if (material.HasProperty("_Color"))
            {
                material.color = color;
            }

            if (material.HasProperty("_ZTest"))
            {
                material.SetInt("_ZTest", (int)CompareFunction.Always);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }

            if (material.HasProperty("_Cull"))
            {
                material.SetInt("_Cull", (int)CullMode.Off);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            }

            return material;
        }

        /// <summary>
        /// The shaft is a line from the local origin to 0.57 units up the parent's Y axis. It
        /// narrows to 80% of its width at the tip, and View alignment turns its flat face toward
        /// the camera.
        /// </summary>
        private static LineRenderer CreateDamageArrowShaft(string objectName, Transform parent, Material material, float width)
        {
            GameObject shaftObject = new GameObject(objectName);
            shaftObject.transform.SetParent(parent, false);
            shaftObject.layer = 2;

            LineRenderer lineRenderer = shaftObject.AddComponent<LineRenderer>();
            lineRenderer.useWorldSpace = false;
            lineRenderer.positionCount = 2;
            lineRenderer.SetPosition(0, Vector3.zero);
            lineRenderer.SetPosition(1, Vector3.up * 0.57f);
            lineRenderer.startWidth = width;
            lineRenderer.endWidth = width * 0.8f;
            lineRenderer.numCapVertices = 3;
            lineRenderer.alignment = LineAlignment.View;
            lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            lineRenderer.sharedMaterial = material;
            lineRenderer.startColor = lineRenderer.endColor = Color.white;
            return lineRenderer;
        }

        /// <summary>
        /// The head sits at 0.53, just below the shaft tip at 0.57, so the end of the shaft
        /// overlaps the base of the cone. The scale stretches the unit cone: x and z set the base
        /// radius and y sets the height.
        /// </summary>
        private MeshRenderer CreateDamageArrowHead(string objectName, Transform parent, Mesh mesh, Material material, Vector3 scale)
        {
            GameObject headObject = new GameObject(objectName);
            headObject.transform.SetParent(parent, false);
            headObject.transform.localPosition = Vector3.up * 0.53f;
            headObject.transform.localScale = scale;
            headObject.layer = 2;
            headObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = headObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return renderer;
        }

        /// <summary>
        /// Builds a unit cone with its apex at (0,1,0), its base centre at the origin and 12 rim
        /// vertices on the unit circle in XZ. That gives 14 vertices and 24 triangles, which is 72
        /// indices.
        /// </summary>
        private static Mesh CreateDamageArrowHeadMesh()
        {
            const int sides = 12;
            Vector3[] vertices = new Vector3[2 + sides];
            int[] triangles = new int[sides * 2 * 3];
            vertices[0] = Vector3.up;
            vertices[1] = Vector3.zero;

            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                vertices[i + 2] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            for (int i = 0; i < sides; i++)
            {
                // The modulo closes the ring: for i = 11, nextIndex is 0, so the last triangle
                // pair reuses rim vertex 2.
                int nextIndex = (i + 1) % sides;
                int outerTriangle = i * 3;
                triangles[outerTriangle] = 0;
                triangles[outerTriangle + 1] = i + 2;
                triangles[outerTriangle + 2] = nextIndex + 2;

                // Base triangles start after the 12 side triangles, at index 36. They fan out from
                // the base centre and list the rim vertices in the reverse order of the sides,
                // which flips which way they face.
                int innerTriangle = sides * 3 + i * 3;
                triangles[innerTriangle] = 1;
                triangles[innerTriangle + 1] = nextIndex + 2;
                triangles[innerTriangle + 2] = i + 2;
            }

            Mesh mesh = new Mesh
            {
                name = "ImmersiveCameraEnhancedDamageArrowHead",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = vertices,
                triangles = triangles
            };
            // Because the rim vertices are shared between side and base triangles,
            // RecalculateNormals averages them into smooth normals.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal void DrawRuntimeDebugOverlay()
        {
            if (!Plugin.ModEnabled || !debugCylinderMaterial)
            {
                return;
            }

            // Camera.current is the camera being rendered at the time of the call, so the overlay
            // draws only for the gameplay camera and is skipped for any other.
            Camera renderCamera = Camera.current;
            if (!IsGameplayCamera(renderCamera))
            {
                return;
            }

            // The cone is drawn only while camera culling is enabled, the option is on, debug data
            // has been prepared and the occlusion capsule is enabled.
            bool drawCylinder = Plugin.ShowOcclusionCylinder != null &&
                                Plugin.CameraCullEnabled &&
                                Plugin.ShowOcclusionCylinder.Value &&
                                debugCylinderReady &&
                                occlusionCylinderCollider &&
                                occlusionCylinderCollider.enabled;
            bool drawCameraColliderBounds = Plugin.ModEnabled && Plugin.ShowCameraCollisionColliders != null && Plugin.ShowCameraCollisionColliders.Value;
            bool drawCameraVolume = Plugin.ModEnabled && Plugin.ShowCameraCollisionVolume != null && Plugin.ShowCameraCollisionVolume.Value;
            // Returns before touching any GL state when none of the three overlays is requested.
            if (!drawCylinder && !drawCameraColliderBounds && !drawCameraVolume)
            {
                return;
            }

            // SetPass has to come before GL.Begin so the depth-ignoring line material is active.
            // Push and pop restore the GL matrix state for later rendering.
            GL.PushMatrix();
            debugCylinderMaterial.SetPass(0);
            GL.Begin(GL.LINES);

            if (drawCylinder)
            {
                // Opacity defaults to 0.2 when the config entry is missing. The camera's right
                // vector is passed to DrawDebugCone.
                float opacity = Plugin.CylinderDebugOpacity != null ? Mathf.Clamp01(Plugin.CylinderDebugOpacity.Value) : 0.2f;
                GL.Color(new Color(CameraCylinderSafetySkin, 1f, 0.25f, opacity));
                DrawDebugCone(debugCylinderStart, debugCylinderEnd, debugCylinderCameraT, debugCylinderCameraRadius, debugCylinderRearRadius, debugCylinderGrowthExponent, renderCamera.transform.right);
            }

            if (drawCameraColliderBounds)
            {
                DrawRecentCameraCollisionColliderBounds();
            }

            if (drawCameraVolume)
            {
                // The filtered ray tests record their sweep in both modes.
                DrawCameraCollisionSweep();
                // Native probes are drawn only when custom cylinder collision is off.
                if (!Plugin.CameraCylinderCollisionEnabled)
                {
                    DrawNativeCameraCollisionProbes();
                }
            }

            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Stores the most recent straight sweep, so each call overwrites the one before it.
        /// Directions shorter than 0.01 (squared length below 0.0001) and non-positive distances
        /// are ignored.
        /// </summary>
        internal void MarkCameraCollisionSweep(Vector3 origin, Vector3 direction, float distance, float radius, bool hit, float safeDistance)
        {
            if (Plugin.ShowCameraCollisionVolume == null || !Plugin.ShowCameraCollisionVolume.Value || direction.sqrMagnitude < 0.0001f || distance <= 0f)
            {
                return;
            }

            Vector3 forward = direction.normalized;
            debugCameraSweepStart = origin;
            debugCameraSweepEnd = origin + forward * distance;
            // The 0.005 floor keeps a zero radius from collapsing the drawn cylinder into a line.
            debugCameraSweepRadius = Mathf.Max(0.005f, radius);
            // On a hit, the safe limit is safeDistance clamped into 0..distance; otherwise it is
            // the sweep end. With distance 4, safeDistance 5 gives a point 4 along, and -1 gives
            // the origin.
            debugCameraSweepSafeLimit = origin + forward * Mathf.Clamp(hit ? safeDistance : distance, 0f, distance);
            debugCameraSweepHitThisFrame = hit;
            debugCameraSweepReady = true;
            // Clearing this flag sends DrawCameraCollisionSweep to the plain cylinder.
            debugCameraSweepUsesCustomCylinder = false;
        }

        /// <summary>
        /// Unlike MarkCameraCollisionSweep, this has no length check and takes the safe position
        /// directly. DrawDebugCustomCameraCylinder turns a zero-length axis into a sphere instead.
        /// </summary>
        private void MarkCustomCameraCylinderDebug(Vector3 start, Vector3 end, Vector3 safeCameraPosition, float radius, bool hit)
        {
            if (Plugin.ShowCameraCollisionVolume == null || !Plugin.ShowCameraCollisionVolume.Value)
            {
                return;
            }

            debugCameraSweepStart = start;
            debugCameraSweepEnd = end;
            debugCameraSweepSafeLimit = safeCameraPosition;
            debugCameraSweepRadius = Mathf.Max(0.005f, radius);
            debugCameraSweepHitThisFrame = hit;
            debugCameraSweepReady = true;
            debugCameraSweepUsesCustomCylinder = true;
        }

        /// <summary>
        /// debugCameraSweepReady is never cleared here, so the last recorded sweep keeps being
        /// drawn until a Mark call replaces it.
        /// </summary>
        private void DrawCameraCollisionSweep()
        {
            if (!debugCameraSweepReady)
            {
                return;
            }

            GL.Color(new Color(1f, 0.02f, 0.68f, 1f));
            if (debugCameraSweepUsesCustomCylinder)
            {
                DrawDebugCustomCameraCylinder(debugCameraSweepStart, debugCameraSweepEnd, debugCameraSweepRadius);
            }
            else
            {
                DrawDebugCylinder(debugCameraSweepStart, debugCameraSweepEnd, debugCameraSweepRadius);
            }

            if (debugCameraSweepHitThisFrame)
            {
                GL.Color(Color.white);
                // The cross marks the safe limit only on a hit. Its half size is the larger of
                // 0.12 and the radius times AdvancedCameraEdgeRadius.
                DrawDebugCross(debugCameraSweepSafeLimit, Mathf.Max(0.12f, debugCameraSweepRadius * CameraCullController.AdvancedCameraEdgeRadius));
            }
        }

        private static void DrawDebugCylinder(Vector3 start, Vector3 end, float radius)
        {
            Vector3 axis = end - start;
            float length = axis.magnitude;
            if (length < 0.0001f)
            {
                return;
            }

            Vector3 along = axis / length;
            // World up is used as the cross-product hint unless the axis is within about 18
            // degrees of vertical (|dot| ≥ 0.95). In that case world right is used, so the cross
            // product never degenerates.
            Vector3 sideHint = Mathf.Abs(Vector3.Dot(along, Vector3.up)) < 0.95f ? Vector3.up : Vector3.right;
            Vector3 sideA = Vector3.Cross(along, sideHint).normalized;
            Vector3 sideB = Vector3.Cross(along, sideA).normalized;

            DrawDebugCircle(start, sideA, sideB, radius, 32);
            DrawDebugCircle(end, sideA, sideB, radius, 32);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector3 sideOffset = sideA * Mathf.Cos(angle) + sideB * Mathf.Sin(angle);
                DrawDebugLine(start + sideOffset * radius, end + sideOffset * radius);
            }
        }

        private void DrawDebugCustomCameraCylinder(Vector3 start, Vector3 end, float radius)
        {
            Vector3 axis = end - start;
            float length = axis.magnitude;
            // A zero-length axis has no orientation, so a wire sphere is drawn instead, aligned to
            // the gameplay camera's forward or to world forward if there is no camera.
            if (length <= 0.0001f)
            {
                Camera gameplayCamera = GetGameplayCamera();
                DrawDebugWireSphere(start, radius, gameplayCamera ? gameplayCamera.transform.forward : Vector3.forward);
                return;
            }

            Vector3 direction = axis / length;
            Camera camera = GetGameplayCamera();
            Quaternion rotation = GetCameraCylinderRotation(direction, camera);
            // A profile of fewer than 3 points cannot form a closed ring, so nothing is drawn.
            List<Vector2> profile = CreateCameraCylinderProfile();
            if (profile.Count < 3)
            {
                return;
            }

            Vector3 center = (start + end) * 0.5f;
            float diameter = radius * 2f;
            Vector3[,] points = new Vector3[7, profile.Count];
            // Builds 7 rings at t = 0, 1/6 … 1, spread evenly from -length/2 to +length/2 around
            // the midpoint. Each ring is the profile scaled by the diameter times
            // GetCameraCylinderWidthAt(t). Profile x maps to local x, profile y maps to local z,
            // and local y runs along the axis.
            for (int segment = 0; segment <= 6; segment++)
            {
                float t = segment / 6f;
                float y = Mathf.Lerp(-length * 0.5f, length * 0.5f, t);
                float widthScale = GetCameraCylinderWidthAt(t);
                for (int vertex = 0; vertex < profile.Count; vertex++)
                {
                    Vector2 section = profile[vertex] * (diameter * widthScale);
                    points[segment, vertex] = center + rotation * new Vector3(section.x, y, section.y);
                }
            }

            for (int segment = 0; segment <= 6; segment++)
            {
                for (int vertex = 0; vertex < profile.Count; vertex++)
                {
                    DrawDebugLine(points[segment, vertex], points[segment, (vertex + 1) % profile.Count]);
                }
            }

            // Draws about eight spokes along the length: 20 profile points give a step of 2 and 10
            // spokes, and 5 points give a step of 1 and 5 spokes.
            int spokeStep = Mathf.Max(1, profile.Count / 8);
            for (int vertex = 0; vertex < profile.Count; vertex += spokeStep)
            {
                for (int segment = 0; segment < 6; segment++)
                {
                    DrawDebugLine(points[segment, vertex], points[segment + 1, vertex]);
                }
            }
        }

        /// <summary>
        /// Draws three 16-segment great circles, one in each plane of an orthonormal frame built
        /// around the axis; a near-zero axis falls back to world up.
        /// </summary>
        private static void DrawDebugWireSphere(Vector3 center, float radius, Vector3 axis)
        {
            Vector3 along = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.up;
            Vector3 sideHint = Mathf.Abs(Vector3.Dot(along, Vector3.up)) < 0.95f ? Vector3.up : Vector3.right;
            Vector3 sideA = Vector3.Cross(along, sideHint).normalized;
            Vector3 sideB = Vector3.Cross(along, sideA).normalized;
            DrawDebugCircle(center, sideA, sideB, radius, 16);
            DrawDebugCircle(center, sideA, along, radius, 16);
            DrawDebugCircle(center, sideB, along, radius, 16);
        }

        /// <summary>
        /// Emits one chord per segment, stepping from angle 0 to a full turn. The final point lands
        /// back on the first and closes the ring, and with segments ≤ 0 no lines are drawn.
        /// </summary>
        private static void DrawDebugCircle(Vector3 center, Vector3 axisX, Vector3 axisY, float radius, int segments)
        {
            Vector3 firstPoint = center + axisX * radius;
            for (int i = 1; i <= segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 nextPoint = center + (axisX * Mathf.Cos(angle) + axisY * Mathf.Sin(angle)) * radius;
                DrawDebugLine(firstPoint, nextPoint);
                firstPoint = nextPoint;
            }
        }

        /// <summary>
        /// Keeps at most one entry per collider: a known collider has its contact point and
        /// timestamp refreshed, and a new collider is appended. Unscaled time keeps the retention
        /// window independent of Time.timeScale.
        /// </summary>
        internal void MarkCameraColliderForDebug(Collider collider, Vector3 contactPoint)
        {
            if (Plugin.ShowCameraCollisionColliders == null || !Plugin.ShowCameraCollisionColliders.Value || !collider)
            {
                return;
            }

            float now = Time.unscaledTime;
            for (int i = this.debugCameraColliderContacts.Count - 1; i >= 0; i--)
            {
                CameraCollisionDebugContact existingContact = this.debugCameraColliderContacts[i];
                if (existingContact.Collider == collider)
                {
                    existingContact.ContactPoint = contactPoint;
                    existingContact.SeenAt = now;
                    return;
                }
            }

            this.debugCameraColliderContacts.Add(new CameraCollisionDebugContact(collider, contactPoint, now));
        }

        private void DrawRecentCameraCollisionColliderBounds()
        {
            float now = Time.unscaledTime;
            // Iterates backwards so RemoveAt does not skip the entry after a removed one.
            // Destroyed colliders and entries older than CameraCollisionDebugRetention are pruned
            // as they are met.
            for (int i = this.debugCameraColliderContacts.Count - 1; i >= 0; i--)
            {
                CameraCollisionDebugContact contact = this.debugCameraColliderContacts[i];
                if (!contact.Collider || (now - contact.SeenAt) > CameraCullController.CameraCollisionDebugRetention)
                {
                    this.debugCameraColliderContacts.RemoveAt(i);
                    continue;
                }

                GL.Color(new Color(1f, 0.04f, 0.72f, 1f));
                DrawDebugColliderScale(
                    contact.Collider,
                    contact.ContactPoint,
                    IsCameraGroundOrRoofCollider(contact.Collider) ? 0f : CameraCullController.GetCameraColliderScaleReductionFraction());
                GL.Color(Color.white);
                DrawDebugCross(contact.ContactPoint, 0.12f);
            }
        }

        private void DrawDebugColliderScale(Collider collider, Vector3 contactPoint, float reductionFraction)
        {
            if (!collider)
            {
                return;
            }

            // The contact offset is measured from the world-space bounds centre, and the helper
            // turns it into a local centre, a per-axis retained scale and a local size.
            GetCameraColliderReductionParameters(
                collider,
                contactPoint - collider.bounds.center,
                reductionFraction,
                out Vector3 localCenter,
                out Vector3 retainedScale,
                out int thicknessAxis,
                out Vector3 localSize);
            Transform colliderTransform = collider.transform;
            // The box is built in the collider's local space and each corner is transformed to
            // world space, so the box follows the collider transform's rotation and scale.
            Vector3 halfSize = Vector3.Scale(localSize, retainedScale) * 0.5f;
            Vector3 bottomLowerLeft = colliderTransform.TransformPoint(localCenter + new Vector3(-halfSize.x, -halfSize.y, -halfSize.z));
            Vector3 bottomLowerRight = colliderTransform.TransformPoint(localCenter + new Vector3(halfSize.x, -halfSize.y, -halfSize.z));
            Vector3 bottomUpperRight = colliderTransform.TransformPoint(localCenter + new Vector3(halfSize.x, -halfSize.y, halfSize.z));
            Vector3 bottomUpperLeft = colliderTransform.TransformPoint(localCenter + new Vector3(-halfSize.x, -halfSize.y, halfSize.z));
            Vector3 topLowerLeft = colliderTransform.TransformPoint(localCenter + new Vector3(-halfSize.x, halfSize.y, -halfSize.z));
            Vector3 topLowerRight = colliderTransform.TransformPoint(localCenter + new Vector3(halfSize.x, halfSize.y, -halfSize.z));
            Vector3 topUpperRight = colliderTransform.TransformPoint(localCenter + new Vector3(halfSize.x, halfSize.y, halfSize.z));
            Vector3 topUpperLeft = colliderTransform.TransformPoint(localCenter + new Vector3(-halfSize.x, halfSize.y, halfSize.z));

            // The first four lines draw the bottom face, the next four the top face, and the last
            // four the vertical edges joining them.
            DrawDebugLine(bottomLowerLeft, bottomLowerRight);
            DrawDebugLine(bottomLowerRight, bottomUpperRight);
            DrawDebugLine(bottomUpperRight, bottomUpperLeft);
            DrawDebugLine(bottomUpperLeft, bottomLowerLeft);
            DrawDebugLine(topLowerLeft, topLowerRight);
            DrawDebugLine(topLowerRight, topUpperRight);
            DrawDebugLine(topUpperRight, topUpperLeft);
            DrawDebugLine(topUpperLeft, topLowerLeft);
            DrawDebugLine(bottomLowerLeft, topLowerLeft);
            DrawDebugLine(bottomLowerRight, topLowerRight);
            DrawDebugLine(bottomUpperRight, topUpperRight);
            DrawDebugLine(bottomUpperLeft, topUpperLeft);
        }

        /// <summary>
        /// Draws three world-axis lines through the point, each 2 × halfSize long.
        /// </summary>
        private static void DrawDebugCross(Vector3 point, float halfSize)
        {
            DrawDebugLine(point - Vector3.right * halfSize, point + Vector3.right * halfSize);
            DrawDebugLine(point - Vector3.up * halfSize, point + Vector3.up * halfSize);
            DrawDebugLine(point - Vector3.forward * halfSize, point + Vector3.forward * halfSize);
        }

        /// <summary>
        /// Adds one segment to the open GL.LINES batch, so it only works between GL.Begin and
        /// GL.End.
        /// </summary>
        private static void DrawDebugLine(Vector3 start, Vector3 end)
        {
            GL.Vertex(start);
            GL.Vertex(end);
        }

        /// <summary>
        /// Gives the radius at normalized distance t, with the camera at cameraT. In front of the
        /// camera the radius grows from 0 to cameraRadius as the stepped local t raised to the
        /// exponent. Behind it, the radius blends from cameraRadius to rearRadius. cameraT is
        /// clamped away from 0 and 1 so neither division can be by zero.
        /// </summary>
        private static float RadiusAtNormalizedDistance(float t, float cameraT, float cameraRadius, float rearRadius, float growthExponent, float totalLength)
        {
            t = Mathf.Clamp01(t);
            cameraT = Mathf.Clamp(cameraT, 0.0001f, 0.9999f);
            float effectiveExponent = Plugin.CylinderExponentInfluencePercent != null
                ? Mathf.Clamp01(Plugin.CylinderExponentInfluencePercent.Value / 100f)
                : 1f;
            // The influence percent blends the exponent between 1 (linear) and growthExponent
            // floored at 1: growthExponent 3 at 50% gives 2. For example, with cameraT 0.5, t
            // 0.25, totalLength 4, 2 slices per metre and cameraRadius 1, local t is 0.5, there
            // are 4 steps, t stays 0.5, and the radius is 0.25.
            float profileExponent = Mathf.Lerp(1f, Mathf.Max(1f, growthExponent), effectiveExponent);
            float quantizedT;
            if (t <= cameraT)
            {
                float localFrontT = t / cameraT;
                quantizedT = QuantizeProfileDistance(localFrontT, totalLength * cameraT);
                return cameraRadius * Mathf.Pow(quantizedT, profileExponent);
            }

            float localBackT = (t - cameraT) / (1f - cameraT);
            quantizedT = QuantizeProfileDistance(localBackT, totalLength * (1f - cameraT));
            return Mathf.Lerp(cameraRadius, rearRadius, Mathf.Pow(quantizedT, profileExponent));
        }

        /// <summary>
        /// Snaps the distance down to steps, where the step count is ceil(segment length × slices
        /// per metre), with at least 1 step and a length of at least 0.01. A length of 1.3 at 2 per
        /// metre gives 3 steps, and 0.7 becomes floor(2.1)/3 ≈ 0.667.
        /// </summary>
        private static float QuantizeProfileDistance(float normalizedDistance, float segmentLength)
        {
            normalizedDistance = Mathf.Clamp01(normalizedDistance);
            // Values at or near 1 return exactly 1, so the profile still reaches its full end
            // radius despite flooring.
            if (normalizedDistance >= 0.9999f) return 1f;
            float slicesPerMeter = Plugin.CylinderSlicesPerMeter != null ? Mathf.Clamp(Plugin.CylinderSlicesPerMeter.Value, 0.5f, 12f) : 2f;
            int segments = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0.01f, segmentLength) * slicesPerMeter));
            return Mathf.Floor(normalizedDistance * segments) / segments;
        }
    }

}
