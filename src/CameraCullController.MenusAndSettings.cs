/*
 * Resolves the gameplay camera, the local player, and whether a menu, the inventory, the world map
 * or the ConfigurationManager window is blocking camera input. Most of this uses reflection
 * against game types looked up by name, and the results are cached per frame or throttled by
 * unscaled time. The file also holds small caches used by the camera code: name tokens, hierarchy
 * names, collider filter verdicts, volume geometry inputs, the screen-width factor and the zoom
 * projection, each invalidated by frame count or Plugin.RuntimeSettingsRevision.
 * OnRuntimeSettingChanged moves itself onto the main thread and then switches the render callbacks
 * and the component on or off. WarmRuntimeResources is a coroutine that spreads overlay, texture,
 * reflection and JIT preparation over many frames before the camera or bow is first used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Returns the cached camera while it is alive, enabled and classed as gameplay; otherwise
        /// it tries Camera.main, then scans every camera for the enabled gameplay camera with the
        /// greatest depth. The cache is overwritten with whatever is found, including null, so a
        /// failed search repeats the full scan on the next call.
        /// </summary>
        Camera GetGameplayCamera()
        {
            if (cachedCamera && cachedCamera.enabled && IsGameplayCamera(cachedCamera)) return cachedCamera;
            Camera camera = Camera.main;
            if (camera && IsGameplayCamera(camera))
            {
                cachedCamera = camera;
                return cachedCamera;
            }

            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
            Camera selected = null;
            for (int i = 0; i < cameras.Length; ++i)
            {
                Camera candidate = cameras[i];
                // The depth comparison is strict, so on equal depth the camera seen first keeps
                // its place; with FindObjectsSortMode.None that order is unspecified, so tied
                // cameras have no stable winner.
                if (candidate && candidate.enabled && IsGameplayCamera(candidate) && (!selected || candidate.depth > selected.depth)) selected = candidate;
            }

            cachedCamera = selected;
            return selected;
        }

        static bool IsGameplayCamera(Camera camera) { return CameraRuntimeCameraIdentity.IsGameplay(camera); }

        /// <summary>
        /// Succeeds only when the frame-cached player component exists, is active in the hierarchy
        /// and belongs to a valid scene; any exception during reflection counts as no player. On a
        /// false return caused by an invalid scene, player can still hold the transform.
        /// </summary>
        bool TryGetLocalPlayer(out Transform player)
        {
            player = null;
            EnsureReflection();
            try
            {
                Component localPlayer = GetRuntimeLocalPlayer();
                if (!localPlayer || !localPlayer.gameObject.activeInHierarchy) return false;
                player = localPlayer.transform;
                return player && player.gameObject.scene.IsValid();
            }
            catch { return false; }
        }

        bool IsCameraInputBlocked()
        {
            // Memoized on Time.frameCount, so the four probes run at most once per frame however
            // many camera paths ask.
            if (cameraInputBlockFrame == Time.frameCount) return cameraInputBlocked;
            cameraInputBlockFrame = Time.frameCount;
            // The || short-circuits, so once an earlier probe is true the later ones are skipped;
            // in that case IsGameMenuVisible's own frame cache is not refreshed for this frame.
            cameraInputBlocked = IsConfigurationManagerVisible() || IsGameMenuVisible() || IsInventoryVisible() || IsWorldMapOpen();
            return cameraInputBlocked;
        }

        bool IsWorldMapOpen()
        {
            // The flag is set before the lookups, so resolution happens once per controller and is
            // not retried if the type or members are absent.
            if (!minimapReflectionResolved)
            {
                minimapReflectionResolved = true;
                minimapType = AccessTools.TypeByName("Minimap");
                minimapIsOpenMethod = AccessTools.Method(minimapType, "IsOpen");
                minimapInstanceProperty = AccessTools.Property(minimapType, "instance");
                minimapInstanceField = AccessTools.Field(minimapType, "instance");
                // Two field spellings are tried, and the first that resolves is kept.
                minimapLargeMapField = AccessTools.Field(minimapType, "m_mapLarge") ?? AccessTools.Field(minimapType, "m_largeMap");
            }
            try
            {
                object instance = null;
                // The property is preferred; the field is read only when there is no property or
                // the property yields null.
                if (minimapInstanceProperty != null) instance = minimapInstanceProperty.GetValue(null, null);
                if (instance == null && minimapInstanceField != null) instance = minimapInstanceField.GetValue(null);
                if (minimapIsOpenMethod != null)
                {
                    // IsOpen may be static or instance, so the instance target is passed only for
                    // the instance form; only a boxed true counts as open.
                    object visible = CameraRuntimeAccess.Call(minimapIsOpenMethod, minimapIsOpenMethod.IsStatic ? null : instance);
                    if (visible is bool && (bool)visible) return true;
                }
                // Second signal: the large map object being active. If there is no instance,
                // reading an instance field throws, and the catch reports the map as closed.
                GameObject largeMap = minimapLargeMapField?.GetValue(instance) as GameObject;
                return largeMap && largeMap.activeInHierarchy;
            }
            catch { return false; }
        }

        bool IsInventoryVisible()
        {
            if (!inventoryVisibilityResolved)
            {
                inventoryVisibilityResolved = true;
                Type inventoryType = AccessTools.TypeByName("InventoryGui");
                inventoryIsVisibleMethod = inventoryType?.GetMethod("IsVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                // A typed delegate avoids the cost of a reflective Invoke every frame; if
                // CreateDelegate fails, for example because the return type is not bool, the
                // reflective path below is used instead.
                try { if (inventoryIsVisibleMethod != null) inventoryIsVisible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), inventoryIsVisibleMethod); }
                catch { }
            }
            // Either path yields true only for a real true; a null method or a non-bool result
            // gives false.
            try { return inventoryIsVisible != null ? inventoryIsVisible() : inventoryIsVisibleMethod?.Invoke(null, null) is bool visible && visible; }
            catch { return false; }
        }

        bool IsGameMenuVisible()
        {
            // A frame may consult this in several camera paths; reflection keeps the call cost small while
            // remaining compatible across Valheim menu implementations.
            if (gameMenuVisibilityFrame == Time.frameCount) return gameMenuVisible;
            // The frame is stamped and the result reset to false before probing, so if both probes
            // throw, false is returned for the rest of this frame.
            gameMenuVisibilityFrame = Time.frameCount;
            gameMenuVisible = false;
            EnsureReflection();
            try
            {
                // The IsVisible call is made with a null target and is trusted only when it
                // returns a bool; otherwise the m_root fallback below decides.
                if (menuIsVisibleMethod != null && CameraRuntimeAccess.Call(menuIsVisibleMethod, null) is bool visible) { gameMenuVisible = visible; return gameMenuVisible; }
            }
            catch { }
            try
            {
                // Fallback: the menu counts as visible when its m_root transform is active in the
                // hierarchy.
                Component instance = ReadStaticMember(menuInstanceMember) as Component;
                Transform root = ReadMember(menuRootMember, instance) as Transform;
                gameMenuVisible = root && root.gameObject.activeInHierarchy;
            }
            catch { }
            return gameMenuVisible;
        }

        bool IsConfigurationManagerVisible()
        {
            try
            {
                // The ConfigurationManager companion is optional.  A small retry interval keeps the
                // cost of looking for its type and instance negligible.
                if (configurationManagerType == null && Time.unscaledTime >= nextConfigurationManagerTypeLookupAt)
                {
                    // The next attempt is scheduled before searching, so a missing companion is
                    // looked for at most once every 2 seconds of unscaled time. Unscaled time
                    // still advances while the game's time scale is zero.
                    nextConfigurationManagerTypeLookupAt = Time.unscaledTime + 2f;
                    configurationManagerType = FindLoadedConfigurationManagerType();
                    // The member is resolved only at the moment the type is first found. If that
                    // type has no DisplayingWindow member, the type is not searched again and this
                    // method keeps returning false.
                    if (configurationManagerType != null) configurationManagerDisplayingWindowMember = FindInstanceMember(configurationManagerType, "DisplayingWindow");
                }
                if (configurationManagerType == null || configurationManagerDisplayingWindowMember == null) return false;
                // The Unity null check also catches a destroyed instance, which triggers a
                // throttled re-lookup.
                if (!configurationManagerInstance && Time.unscaledTime >= nextConfigurationManagerLookupAt)
                {
                    nextConfigurationManagerLookupAt = Time.unscaledTime + 2f;
                    configurationManagerInstance = FindAnyObjectByType(configurationManagerType) as Component;
                }
                // Only a boxed true from DisplayingWindow counts as visible.
                return configurationManagerInstance && ReadMember(configurationManagerDisplayingWindowMember, configurationManagerInstance) is bool visible && visible;
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches every loaded assembly for the fully qualified type name, skipping assemblies
        /// whose GetType throws; the first match wins.
        /// </summary>
        static Type FindLoadedConfigurationManagerType()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; ++i)
            {
                try
                {
                    Type type = assemblies[i].GetType("ConfigurationManager.ConfigurationManager", false);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        void EnsureReflection()
        {
            // The Player and Menu groups are keyed on their type being null, so while the game
            // type is missing they are retried on every call. The Hud group uses a flag and runs
            // once.
            if (playerType == null)
            {
                playerType = AccessTools.TypeByName("Player");
                // Names are tried in order, and the first field or property that matches is used.
                localPlayerMember = FindStaticMember(playerType, "m_localPlayer", "instance");
                if (playerType != null)
                {
                    // Each list offers several spellings of the same member; list order sets which
                    // spelling wins when more than one exists.
                    playerBoatMember = FindInstanceMember(playerType, "m_ship", "m_currentShip", "m_shipControl", "m_boat", "m_currentBoat");
                    playerBoatMethod = FindZeroArgumentMethod(playerType, "GetControlledShip");
                    playerIsAttachedToShipMethod = FindZeroArgumentMethod(playerType, "IsAttachedToShip");
                    playerGetAttachPointMethod = FindZeroArgumentMethod(playerType, "GetAttachPoint");
                    playerIsSittingMethod = FindZeroArgumentMethod(playerType, "IsSitting", "IsSittingOnSeat");
                    playerSeatMember = FindInstanceMember(playerType, "m_seat", "m_sitPoint", "m_currentSeat", "m_sitObject");
                    playerSittingMember = FindInstanceMember(playerType, "m_sitting", "m_isSitting");
                    playerAttachedToShipMember = FindInstanceMember(playerType, "m_attachedToShip");
                    playerIsCrouchingMethod = FindZeroArgumentMethod(playerType, "IsCrouching", "IsCrouched", "GetIsCrouching");
                    playerIsSwimmingMethod = FindZeroArgumentMethod(playerType, "IsSwimming");
                    playerEyeMember = FindInstanceMember(playerType, "m_eye");
                    playerMoveDirMember = FindInstanceMember(playerType, "m_moveDir");
                    playerCurrentVelocityMember = FindInstanceMember(playerType, "m_currentVel", "m_bodyVelocityCached");
                    playerRightItemMember = FindInstanceMember(playerType, "m_rightItem");
                    playerLeftItemMember = FindInstanceMember(playerType, "m_leftItem");
                    playerCrouchToggledMember = FindInstanceMember(playerType, "m_crouchToggled", "m_crouching", "m_crouch");
                    // This is read directly with GetField rather than FindInstanceMember, so
                    // private fields declared on base types of Player are not searched.
                    placementGhostMember = playerType.GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            if (menuType == null)
            {
                menuType = AccessTools.TypeByName("Menu");
                menuInstanceMember = FindStaticMember(menuType, "instance", "m_instance");
                menuRootMember = AccessTools.Field(menuType, "m_root");
                menuIsVisibleMethod = AccessTools.Method(menuType, "IsVisible");
            }
            if (!hudReflectionResolved)
            {
                hudType = AccessTools.TypeByName("Hud");
                if (hudType != null)
                {
                    hudInstanceMember = FindStaticMember(hudType, "m_instance", "instance");
                    hudCrosshairMember = FindInstanceMember(hudType, "m_crosshair");
                    hudCrosshairBowMember = FindInstanceMember(hudType, "m_crosshairBow");
                }
                // The flag is set after the lookups, so a missing Hud type is not searched for
                // again.
                hudReflectionResolved = true;
            }
        }

        // Valheim stores several singleton and HUD references in private static fields.
        // Keep their discovery outside the per-frame path so reflection does not allocate
        // search loops or composite error strings on every camera update.
        static MemberInfo FindStaticMember(Type type, params string[] names)
        {
            // For each name a field is tried before a property, so name order outranks member
            // kind. FlattenHierarchy lets public and protected statics on base types match.
            if (type == null) return null;
            for (int i = 0; i < names.Length; ++i)
            {
                FieldInfo field = type.GetField(names[i], BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (field != null && field.IsStatic) return field;
                PropertyInfo property = type.GetProperty(names[i], BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                // A property qualifies only if it has a static getter, public or not.
                if (property != null && property.GetGetMethod(true) != null && property.GetGetMethod(true).IsStatic) return property;
            }
            return null;
        }

        /// <summary>
        /// Walks from the given type up through its base types using DeclaredOnly, which reaches
        /// private members of base classes. The outer loop is over types, so a derived type's match
        /// beats name order: for names ("m_ship", "m_boat"), where the derived type declares m_boat
        /// and the base declares m_ship, m_boat is returned.
        /// </summary>
        static MemberInfo FindInstanceMember(Type type, params string[] names)
        {
            if (type == null) return null;
            for (Type current = type; current != null; current = current.BaseType)
            {
                for (int i = 0; i < names.Length; ++i)
                {
                    FieldInfo field = current.GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (field != null) return field;
                    PropertyInfo property = current.GetProperty(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (property != null && property.GetGetMethod(true) != null) return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches only parameterless instance methods; static methods never match. Without
        /// DeclaredOnly the first pass already sees inherited non-private methods, so walking up
        /// the base types mainly reaches private methods declared higher up.
        /// </summary>
        static MethodInfo FindZeroArgumentMethod(Type type, params string[] names)
        {
            if (type == null) return null;
            for (Type current = type; current != null; current = current.BaseType)
            {
                for (int i = 0; i < names.Length; ++i)
                {
                    MethodInfo method = current.GetMethod(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
                    if (method != null) return method;
                }
            }
            return null;
        }

        static object ReadStaticMember(MemberInfo member) { return CameraRuntimeAccess.Read(member, null); }

        /// <summary>
        /// Each list is re-split only when its source string differs by ordinal comparison from the
        /// one last split. Because the sources are constants, this happens on the first call only.
        /// </summary>
        void EnsureTokenCache()
        {
            const string vegetation = Plugin.VegetationNameTokens;
            if (!string.Equals(tokenSource, vegetation, StringComparison.Ordinal))
            {
                tokenSource = vegetation;
                vegetationTokens = SplitTokens(vegetation);
            }

            const string protectedObjects = Plugin.ProtectedNameTokens;
            if (!string.Equals(protectedTokenSource, protectedObjects, StringComparison.Ordinal))
            {
                protectedTokenSource = protectedObjects;
                protectedTokens = SplitTokens(protectedObjects);
            }
        }

        static string[] SplitTokens(string source)
        {
            // Example: " Bush, ,Tree " splits into " Bush", " " and "Tree "; trimming turns the
            // middle entry into "", which is dropped, giving ["bush", "tree"].
            string[] raw = source.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> tokens = new List<string>(raw.Length);
            for (int i = 0; i < raw.Length; ++i)
            {
                string token = raw[i].Trim().ToLowerInvariant();
                if (token.Length > 0) tokens.Add(token);
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// Matches a case-insensitive substring rather than a whole word. SplitTokens never
        /// produces an empty token, which would otherwise match every name.
        /// </summary>
        static bool ContainsAny(string value, string[] tokens)
        {
            if (string.IsNullOrEmpty(value) || tokens == null) return false;
            for (int i = 0; i < tokens.Length; ++i)
            {
                if (value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Joins names from the transform upward, child first, stopping after 8 levels: Leaf under
        /// Branch under Tree gives "Leaf/Branch/Tree", and any deeper ancestors are left out.
        /// </summary>
        static string HierarchyName(Transform transform)
        {
            string name = string.Empty;
            Transform current = transform;
            for (int depth = 0; depth < 8 && current; ++depth, current = current.parent)
            {
                if (name.Length > 0) name += "/";
                name += current.name;
            }
            return name;
        }

        /// <summary>
        /// Caches the first computed name per transform, so a later rename or reparent is not
        /// reflected in it; a destroyed or null transform yields an empty string.
        /// </summary>
        string GetCachedHierarchyName(Transform transform)
        {
            if (!transform) return string.Empty;
            string name;
            if (hierarchyNameCache.TryGetValue(transform, out name)) return name;
            name = HierarchyName(transform);
            hierarchyNameCache[transform] = name;
            return name;
        }

        static CameraRuntimeOptions RuntimeOptions
        {
            get
            {
                // Publish one option view per startup/configuration revision.
                if (runtimeOptions == null || runtimeOptions.Revision != Plugin.RuntimeSettingsRevision) runtimeOptions = new CameraRuntimeOptions();
                return runtimeOptions;
            }
        }

        void SetRuntimeCameraCallbacks(bool active)
        {
            // The guard makes the call idempotent, so each handler is added at most once and each
            // removal matches one earlier addition.
            if (runtimeCameraCallbacks == active) return;
            runtimeCameraCallbacks = active;
            if (active)
            {
                Camera.onPreCull += OnCameraPreCull;
                Camera.onPreRender += OnCameraPreRender;
                Camera.onPostRender += OnCameraPostRender;
            }
            else
            {
                Camera.onPreCull -= OnCameraPreCull;
                Camera.onPreRender -= OnCameraPreRender;
                Camera.onPostRender -= OnCameraPostRender;
            }
        }

        internal void OnRuntimeSettingChanged()
        {
            // When called off the recorded main thread, the call reposts itself through the
            // captured SynchronizationContext with the controller as state. The posted callback
            // re-checks Unity liveness because the controller may have been destroyed before it
            // runs. Until InitializeRuntimeRenderers records the thread id, which is 0 before
            // then, every call runs inline.
            if (runtimeMainThread != 0 && Thread.CurrentThread.ManagedThreadId != runtimeMainThread && runtimeMainContext != null)
            {
                runtimeMainContext.Post(delegate(object state)
                {
                    CameraCullController controller = (CameraCullController)state;
                    if (controller) controller.OnRuntimeSettingChanged();
                }, this);
                return;
            }

            NativeConstructionColliders.SetEnabled(Plugin.ModEnabled);
            UpdateRuntimeDebugRenderer();
            if (!Plugin.ModEnabled)
            {
                // modResetApplied makes the world reset and the first-person distance restore run
                // once per disable, not on every setting change received while disabled.
                if (!modResetApplied)
                {
                    ResetWorldState();
                    RestoreFirstPersonMinimumDistance();
                    modResetApplied = true;
                }
                SetRuntimeCameraCallbacks(false);
                enabled = false;
                return;
            }

            // Re-enabling clears the reset flag so the next disable resets again. BeginRuntimePass
            // drops the per-frame caches, and clearing the two ready flags forces the center
            // lookup and the overlay to rebuild under the new settings.
            enabled = true;
            modResetApplied = false;
            SetRuntimeCameraCallbacks(true);
            BeginRuntimePass();
            centerLookupReady = false;
            overlayReady = false;
        }

        void InitializeRuntimeRenderers()
        {
            // The thread id and context are captured here so OnRuntimeSettingChanged can detect
            // calls from other threads; this must run on the main thread.
            runtimeMainThread = Thread.CurrentThread.ManagedThreadId;
            runtimeMainContext = SynchronizationContext.Current;
            runtimeDebugRenderer = gameObject.AddComponent<CameraDebugOverlayRenderer>();
            runtimeDebugRenderer.Owner = this;
            UpdateRuntimeDebugRenderer();
        }

        void UpdateRuntimeDebugRenderer()
        {
            // The debug renderer runs only while the mod is enabled and at least one of the three
            // debug toggles is true; a missing config entry counts as off.
            if (runtimeDebugRenderer)
                runtimeDebugRenderer.enabled = Plugin.ModEnabled && (Plugin.ShowOcclusionCylinder?.Value == true || Plugin.ShowCameraCollisionColliders?.Value == true || Plugin.ShowCameraCollisionVolume?.Value == true);
        }

        void BeginRuntimePass()
        {
            CameraRuntimeCameraIdentity.BeginPass();
            // Clearing the resolved flag forces a fresh player read even within the current frame,
            // and the collision verdicts are dropped and stamped with the current frame and
            // revision.
            runtimePlayerResolved = false;
            runtimePlayerFrame = Time.frameCount;
            collisionFilterPass.Clear();
            collisionFilterFrame = Time.frameCount;
            collisionFilterRevision = Plugin.RuntimeSettingsRevision;
        }

        Component GetRuntimeLocalPlayer()
        {
            // Memoized per frame. A null player is cached for the frame too, because only the
            // resolved flag and the frame are checked.
            if (!runtimePlayerResolved || runtimePlayerFrame != Time.frameCount)
            {
                EnsureReflection();
                runtimePlayer = ReadStaticMember(localPlayerMember) as Component;
                runtimePlayerFrame = Time.frameCount;
                runtimePlayerResolved = true;
            }
            return runtimePlayer;
        }

        bool TryCachedCollisionFilter(Collider collider, out bool result)
        {
            // Stored verdicts live for at most one frame and one settings revision. This method
            // only reads from the dictionary and never adds entries.
            if (collisionFilterFrame != Time.frameCount || collisionFilterRevision != Plugin.RuntimeSettingsRevision)
            {
                collisionFilterPass.Clear();
                collisionFilterFrame = Time.frameCount;
                collisionFilterRevision = Plugin.RuntimeSettingsRevision;
            }
            return collisionFilterPass.TryGetValue(collider, out result);
        }

        bool CanReuseVolumeGeometry(Camera camera, Vector3 center)
        {
            // Uses exact Vector3.Equals and float equality with no tolerance, so any camera
            // movement, change of FOV or aspect, or new settings revision forces a rebuild.
            // mainVolumeReady is not set by RememberVolumeGeometry and must also be true.
            bool reuse = volumeGeometryReady && mainVolumeReady && volumeGeometryCenter.Equals(center) &&
                volumeGeometryCamera.Equals(camera.transform.position) && volumeGeometryFov == camera.fieldOfView &&
                volumeGeometryAspect == camera.aspect && volumeGeometryRevision == Plugin.RuntimeSettingsRevision;
            // The reuse and build counters advance only while debug logging is on.
            if (Plugin.DebugLogging?.Value == true) { if (reuse) ++volumeGeometryReuses; else ++volumeGeometryBuilds; }
            return reuse;
        }

        void RememberVolumeGeometry(Camera camera, Vector3 center)
        {
            // Records the inputs that CanReuseVolumeGeometry compares on the next call.
            volumeGeometryCenter = center;
            volumeGeometryCamera = camera.transform.position;
            volumeGeometryFov = camera.fieldOfView;
            volumeGeometryAspect = camera.aspect;
            volumeGeometryRevision = Plugin.RuntimeSettingsRevision;
            volumeGeometryReady = true;
        }

        float CachedWorldScreenWidth(Camera camera, float distance, float percent)
        {
            if (!camera || distance <= 0f || percent <= 0f) return 0f;
            // An aspect of 0.01 or below falls back to 16:9, so a degenerate camera still gives a
            // usable width.
            float aspect = camera.aspect > 0.01f ? camera.aspect : 16f / 9f;
            float fov = camera.fieldOfView;
            if (widthFov != fov || widthAspect != aspect)
            {
                widthFov = fov;
                widthAspect = aspect;
                // 2·tan(fov/2)·aspect is the frustum width per unit of distance. For a 60° FOV at
                // 16:9, tan 30° ≈ 0.577, giving a factor ≈ 2.053; at a distance of 10 and a
                // percent of 5, the result is 10 × 2.053 × 0.05 ≈ 1.03 world units.
                widthFactor = 2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect;
            }
            return distance * widthFactor * (percent / 100f);
        }

        Matrix4x4 GetZoomPerspective(Camera camera)
        {
            float fov = camera.fieldOfView, aspect = camera.aspect, near = camera.nearClipPlane, far = camera.farClipPlane;
            // The projection is rebuilt only when FOV, aspect, near or far has changed; otherwise
            // the cached matrix is returned.
            if (perspectiveFov != fov || perspectiveAspect != aspect || perspectiveNear != near || perspectiveFar != far)
            {
                perspectiveFov = fov; perspectiveAspect = aspect; perspectiveNear = near; perspectiveFar = far;
                cachedZoomPerspective = Matrix4x4.Perspective(fov, aspect, near, far);
            }
            return cachedZoomPerspective;
        }

        void UpdateRetainedOverlay()
        {
            // If the retained overlay failed or never warmed, only the immediate-mode reticle
            // component is toggled with the mod state.
            if (!retainedOverlayReady)
            {
                if (configurationReticle) configurationReticle.enabled = Plugin.ModEnabled;
                return;
            }

            bool configurationActive = crosshairFeatureActive && IsConfigurationManagerVisible();
            // Once the retained overlay is ready, the immediate-mode reticle is enabled only while
            // the crosshair feature is active and the ConfigurationManager window is open.
            if (configurationReticle && configurationReticle.enabled != configurationActive) configurationReticle.enabled = configurationActive;
            // Any blocking condition hides the crosshair and clears overlayReady, so the first
            // visible frame afterwards redraws it.
            if (!Plugin.ModEnabled || !crosshairFeatureActive || !crosshairCamera || configurationActive || IsWorldMapOpen() || IsGameMenuVisible() || !ShouldDrawImmersiveCrosshair())
            {
                retainedOverlay.HideCrosshair();
                overlayReady = false;
            }
            else
            {
                Vector2 point = GetCrosshairScreenPoint(crosshairCamera);
                float precision = crosshairBowDrawAnimationActive ? crosshairBowDrawPrecision : 0f;
                // The retained geometry is rebuilt only when a visible input changed: screen
                // point, settings revision, bow draw precision, category, style or custom texture.
                if (!overlayReady || overlayRevision != Plugin.CrosshairSettingsRevision || !overlayPoint.Equals(point) || overlayPrecision != precision || overlayCategory != crosshairCategory || overlayStyle != activeCrosshairStyle || overlayImage != customCrosshairTexture)
                {
                    // The flag routes DrawReticleTexture into the retained overlay during the
                    // draw. The finally block resets it and closes the batch even if drawing
                    // throws; in that case the snapshot fields below are not updated, so the next
                    // frame tries again.
                    drawingRetainedReticle = true;
                    retainedOverlay.Begin(GetConfiguredCrosshairColor());
                    try { DrawConfiguredCrosshair(); }
                    finally { drawingRetainedReticle = false; retainedOverlay.End(); }
                    overlayPoint = point;
                    overlayRevision = Plugin.CrosshairSettingsRevision;
                    overlayPrecision = precision;
                    overlayCategory = crosshairCategory;
                    overlayStyle = activeCrosshairStyle;
                    overlayImage = customCrosshairTexture;
                    overlayReady = true;
                }
            }

            // The distance HUD is presented only with camera improvements enabled; otherwise its
            // retained element is cleared.
            if (Plugin.CameraImprovementsEnabled) distanceHud.Present(retainedOverlay);
            else retainedOverlay.Distance(null, default(Rect), false);
        }

        internal void DrawConfigurationReticle()
        {
            if (!Plugin.ModEnabled) return;
            // The immediate-mode path also draws the distance HUD when no retained overlay exists.
            // Outside UpdateRetainedOverlay's draw, drawingRetainedReticle is false, so textures
            // go through GUI.DrawTexture.
            if (!retainedOverlayReady && Plugin.CameraImprovementsEnabled) distanceHud.Draw();
            DrawConfiguredCrosshair();
        }

        void InitializeRetainedOverlay()
        {
            // The reticle component starts disabled. It is enabled only as a fallback when warming
            // the retained overlay throws, in which case retainedOverlayReady stays false.
            configurationReticle = gameObject.AddComponent<CameraConfigurationReticle>();
            configurationReticle.Owner = this;
            configurationReticle.enabled = false;
            try
            {
                retainedOverlay.Warm(transform);
                retainedOverlayReady = true;
            }
            catch (Exception exception)
            {
                // The partly built overlay is disposed, the error is reported, and the
                // immediate-mode reticle takes over while the mod is enabled.
                retainedOverlay.Dispose();
                Plugin.Report(exception); configurationReticle.enabled = Plugin.ModEnabled;
            }
        }

        void DrawReticleTexture(Rect rectangle, Texture2D texture, bool fit = false, float angle = 0f)
        {
            // Only the retained path honours angle; the immediate path draws unrotated with alpha
            // blending.
            if (drawingRetainedReticle) retainedOverlay.Texture(rectangle, texture, fit, angle);
            else UnityEngine.GUI.DrawTexture(rectangle, texture, fit ? ScaleMode.ScaleToFit : ScaleMode.StretchToFill, true);
        }

        void HideRetainedOverlay()
        {
            // Hides everything and drops the overlay, volume geometry, player, collision and
            // center-lookup caches, so each is rebuilt on next use.
            retainedOverlay.HideCrosshair();
            if (retainedOverlayReady) retainedOverlay.Distance(null, default(Rect), false);
            if (configurationReticle) configurationReticle.enabled = false;
            overlayReady = false;
            volumeGeometryReady = false;
            runtimePlayerResolved = false;
            collisionFilterPass.Clear();
            centerPlayer = null;
            centerController = null;
            centerCapsule = null;
            centerLookupReady = false;
        }

        IEnumerator WarmRuntimeResources()
        {
            // The first yield defers work by one frame; batch-mode runs stop here.
            yield return null;
            if (Application.isBatchMode) yield break;  // Headless runs have no gameplay renderer.
            InitializeRetainedOverlay();
            BowTrajectoryCompatibility.WarmIdleRenderer();
            EnsureReflection();
            EnsureCrosshairReflection();
            EnsureFirstPersonEquipmentReflection();
            yield return null;
            EnsureCrosshairPixelTexture();
            // Ring textures 1 to 12 are created one per frame so allocation does not land in a
            // single frame.
            for (int i = 1; i <= 12; ++i)
            {
                EnsureCrosshairRingTexture(i);
                yield return null;  // Spread texture allocation across several warm-up frames.
            }
            double _;
            // The ballistic solver runs on fixed sample inputs, one call per frame, and the
            // solution is discarded.
            BowBallistics.TrySolvePitch(5d, 0d, 50d, 9.81, 0d, 0.02, 5d, out _);
            yield return null;
            BowBallistics.TrySolvePitch(5d, 0d, 50d, 9.81, 0.01, 0.02, 5d, out _);

            // Prepare only this mod's first-use methods.  Preparing whole assemblies can
            // spend a perceptible chunk of the render thread compiling unrelated game/UI
            // paths and is therefore avoided.
            string[] methodNames = { "PrepareGameCameraUpdate", "ApplyConfiguredCameraLimits", "ApplyFirstPersonCameraMode", "ConstrainCameraWithCustomCylinder", "FindCameraCylinderSafeDistance", "ComputeCrosshairAimDirectionCore", "TryGetLiveBowProjectilePhysics", "TryAdjustBowTrajectoryPreviewDirection" };
            for (int index = 0; index < methodNames.Length; ++index)
            {
                string targetName = methodNames[index];
                try
                {
                    // Every instance method with the target name is prepared, overloads included;
                    // methods with open generic parameters are skipped because they cannot be
                    // prepared without type arguments. A failure skips only that name, and one
                    // name is handled per frame.
                    foreach (MethodInfo method in typeof(CameraCullController).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (method.Name == targetName && !method.ContainsGenericParameters) RuntimeHelpers.PrepareMethod(method.MethodHandle);
                }
                catch { }
                yield return null;
            }

            Transform _warmPlayer;
            while (!TryGetLocalPlayer(out _warmPlayer) || !GetGameplayCamera()) yield return null;
            EnsureCameraCylinderProbe();
            PrepareCameraContactSphereProbe(GetEffectiveCameraLensRadius());
            yield return null;
            // When the game-camera instance is known, its reflection is resolved first; then every
            // non-public instance field of this controller that holds a MemberInfo is passed to
            // CameraRuntimeAccess.Warm, including fields still null.
            if (cameraScrollSensitivityInstance != null)
            {
                EnsureGameCameraReflection(cameraScrollSensitivityInstance.GetType());
                foreach (FieldInfo field in typeof(CameraCullController).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    if (typeof(MemberInfo).IsAssignableFrom(field.FieldType)) CameraRuntimeAccess.Warm(field.GetValue(this) as MemberInfo);
            }
            Component warmLocalPlayer = GetRuntimeLocalPlayer();
            // Trigger all reflected bow/ammo metadata discovery during this startup
            // transaction instead of in the first claimed shot.
            BowTrajectoryCompatibility.WarmPlayerMetadata(warmLocalPlayer, GetHeldCrosshairItem(warmLocalPlayer));
            Plugin.Debug("Experimental resource warm-up completed before camera/bow interaction.");
        }
    }
}
