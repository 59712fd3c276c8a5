/*
 * Detects another BepInEx plugin by its GUID and, once it is loaded, coordinates with it through
 * reflection and Harmony. RefreshDetection is polled against unscaled time. It rescans every
 * second until the plugin appears, then retries the zoom-state reader resolution and both patch
 * installs every five seconds until each succeeds, using the Harmony instance stored by Install.
 * Delegates built by TryResolveZoomStateReader read the plugin's static zoom fields for the FOV
 * queries, and an exception from a reader call clears one or more of them. A transpiler routes the
 * plugin's bow-zoom setting reads through ShouldRunBetterArcheryBowZoom, and a Hud.UpdateCrosshair
 * postfix asks the controller to reapply crosshair visibility.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CameraCull
{
    internal static class BetterArcheryCompatibility
    {
        internal static bool IsDetected
        {
            get { return detected; }
        }

        /// <summary>
        /// True only when all of these hold: the plugin is detected, the bow-zoom compatibility
        /// setting exists and is on, and IsBowZoomActive reports a zooming state. Both FOV queries
        /// below return false otherwise.
        /// </summary>
        internal static bool BowZoomOwnsCameraFov
        {
            get
            {
                return detected &&
                       Plugin.EnableBetterArcheryBowZoomCompatibility != null &&
                       Plugin.EnableBetterArcheryBowZoomCompatibility.Value &&
                       IsBowZoomActive();
            }
        }

        /// <summary>
        /// Defaults to true while the plugin is undetected. Once it is detected, the value follows
        /// the crosshair compatibility setting, and a null setting gives false, because &amp;&amp;
        /// binds tighter than ||.
        /// </summary>
        internal static bool UseImmersiveCrosshair
        {
            get { return !detected || Plugin.EnableBetterArcheryCrosshairCompatibility != null && Plugin.EnableBetterArcheryCrosshairCompatibility.Value; }
        }

        /// <summary>
        /// Returns UseImmersiveCrosshair unchanged. PostfixHudUpdateCrosshair passes this value to
        /// the crosshair policy.
        /// </summary>
        internal static bool UseImmersiveCrosshairForBowAim
        {
            get { return UseImmersiveCrosshair; }
        }

        /// <summary>
        /// Reads the plugin's base FOV and its current zoom FOV, and lets
        /// CameraFovComposition.TryGetMagnification turn them into a factor. Magnification is left
        /// at 1 on every early false return here.
        /// </summary>
        internal static bool TryGetBowZoomMagnification(out float magnification)
        {
            magnification = 1f;
            if (!BowZoomOwnsCameraFov || readBowZoomBaseFov == null || readBowZoomFov == null)
            {
                return false;
            }

            try
            {
                float baseFov = readBowZoomBaseFov();
                float zoomFov = readBowZoomFov();
                return CameraFovComposition.TryGetMagnification(baseFov, zoomFov, out magnification);
            }
            catch
            {
                // These readers stay null until TryResolveZoomStateReader runs again.
                // RefreshDetection runs it only after readZoomState has been cleared, and that
                // reader is not touched here.
                readBowZoomBaseFov = null;
                readBowZoomFov = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the plugin's base FOV only while bow zoom owns the camera FOV and the value is a
        /// finite angle strictly between 1 and 179. For example 65 passes, while 180 or NaN returns
        /// false with fov left at 0.
        /// </summary>
        internal static bool TryGetBowZoomBaseFov(out float fov)
        {
            fov = 0f;
            if (!BowZoomOwnsCameraFov || readBowZoomBaseFov == null)
            {
                return false;
            }

            try
            {
                float value = readBowZoomBaseFov();
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= 1f || value >= 179f)
                {
                    return false;
                }
                fov = value;
                return true;
            }
            catch
            {
                readBowZoomBaseFov = null;
                return false;
            }
        }

        internal static void RefreshDetection()
        {
            const float notFoundScanIntervalSeconds = 1f;
            const float foundRecheckIntervalSeconds = 5f;

            // Unscaled time keeps the throttle advancing while Unity's time scale is paused or
            // slowed.
            float now = UnityEngine.Time.unscaledTime;
            if (now < nextDetectionAt)
            {
                return;
            }

            // The interval is chosen from the state before this scan, so the call that first
            // detects the plugin schedules the next run one second later, and later runs are five
            // seconds apart. Once the plugin is detected the block below is skipped, so detection
            // is never withdrawn.
            nextDetectionAt = now + (detected ? foundRecheckIntervalSeconds : notFoundScanIntervalSeconds);

            if (!detected)
            {
                try
                {
                    // An exception while reading the chainloader's plugin table counts as not
                    // detected, and the check is retried on the next one-second scan.
                    detected = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(PluginGuid);
                }
                catch
                {
                    detected = false;
                }

                if (detected)
                {
                    // detectedAt starts the ten-second grace period before a missing zoom state is
                    // reported.
                    detectedAt = now;
                    Plugin.Debug("Better Archery detected; optional compatibility settings are available.");
                }
            }

            // nextZoomStateResolveAt starts at 0, so the first resolve attempt happens in the same
            // call that detects the plugin. Further attempts come every five seconds while
            // readZoomState is null.
            if (detected && readZoomState == null && now >= nextZoomStateResolveAt)
            {
                nextZoomStateResolveAt = now + 5f;
                TryResolveZoomStateReader();
                // Reported once, and only if the reader is still missing ten seconds after
                // detection. For example, if polling is continuous and detection happens at 3 s,
                // attempts fall at about 3, 9 and 14 s, and the message appears at 14 s.
                if (readZoomState == null && !missingZoomStateReported && now - detectedAt >= 10f)
                {
                    missingZoomStateReported = true;
                    Plugin.Debug("Better Archery was detected, but its bow-zoom state was not recognized; bow-zoom FOV coordination is unavailable for this version.");
                }
            }

            // Patch installs wait until Install has stored a Harmony instance. Each install is
            // retried every five seconds until its installed flag is set.
            if (detected && pluginHarmony != null && !crosshairPatchInstalled && now >= nextCrosshairPatchAttemptAt)
            {
                nextCrosshairPatchAttemptAt = now + 5f;
                TryInstallCrosshairPatch();
            }

            if (detected && pluginHarmony != null && !zoomCompatibilityPatchesInstalled && now >= nextZoomPatchAttemptAt)
            {
                nextZoomPatchAttemptAt = now + 5f;
                TryInstallZoomCompatibilityPatches();
            }
        }

        /// <summary>
        /// Stores the Harmony instance for later retries. If the plugin is not yet detected,
        /// RefreshDetection performs the installs after detection. A null argument is ignored and
        /// keeps any earlier instance.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            pluginHarmony = harmony;
            if (detected)
            {
                TryInstallCrosshairPatch();
                TryInstallZoomCompatibilityPatches();
            }
        }

        private static void TryInstallCrosshairPatch()
        {
            // These guards let Install and RefreshDetection both call this method while the
            // crosshair method is patched at most once.
            if (pluginHarmony == null || crosshairPatchInstalled || !detected)
            {
                return;
            }

            try
            {
                Type hudType = FindLoadedHudType();
                MethodInfo target = FindHudCrosshairUpdate(hudType);
                // A missing Hud type or a missing matching overload is logged, and the install is
                // attempted again five seconds later.
                if (target == null)
                {
                    Plugin.Debug("Better Archery crosshair compatibility could not find Hud.UpdateCrosshair.");
                    return;
                }

                MethodInfo postfix = typeof(BetterArcheryCompatibility).GetMethod(
                    "PostfixHudUpdateCrosshair",
                    StaticMembers);
                if (postfix == null)
                {
                    return;
                }

                HarmonyMethod harmonyPostfix = new HarmonyMethod(postfix) { priority = -2 };
                pluginHarmony.Patch(target, postfix: harmonyPostfix);
                // The flag is set only after Patch returns. An exception leaves it false, so the
                // next attempt tries again.
                crosshairPatchInstalled = true;
            }
            catch (Exception exception)
            {
                Plugin.Debug("Better Archery crosshair patch was not installed: " + exception.Message);
            }
        }

        private static void TryInstallZoomCompatibilityPatches()
        {
            if (pluginHarmony == null || zoomCompatibilityPatchesInstalled || !detected)
            {
                return;
            }

            try
            {
                // Each entry is the first static method of that name on a type found by full name
                // in any loaded assembly.
                MethodInfo[] target =
                {
                    FindLoadedStaticMethod("BetterArchery.Player_SetControls_Patch", "Prefix"),
                    FindLoadedStaticMethod("BetterArchery.Player_UpdateCrosshair_Patch", "Postfix"),
                    FindLoadedStaticMethod("BetterArchery.Player_GameCamera_UpdateCamera", "Prefix"),
                    FindLoadedStaticMethod("BetterArchery.Player_GameCamera_Patch", "Postfix")
                };
                // Every hook must resolve before anything is patched. A partial set is reported
                // once, and none of the hooks is patched.
                for (int i = 0; i < target.Length; ++i)
                {
                    if (target[i] == null)
                    {
                        if (!missingZoomCompatibilityHooksReported)
                        {
                            missingZoomCompatibilityHooksReported = true;
                            Plugin.Debug("Better Archery bow-zoom compatibility could not find all expected hooks; native zoom behavior was left unchanged.");
                        }
                        return;
                    }
                }

                // The gate is kept in a static field because the transpiler emits a call to it
                // into every patched hook.
                zoomCompatibilityGate = typeof(BetterArcheryCompatibility).GetMethod(
                    "ShouldRunBetterArcheryBowZoom",
                    BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo transpiler = typeof(BetterArcheryCompatibility).GetMethod(
                    "BetterArcheryZoomCompatibilityTranspiler",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (zoomCompatibilityGate == null || transpiler == null)
                {
                    return;
                }

                HarmonyMethod harmonyTranspiler = new HarmonyMethod(transpiler);
                for (int i = 0; i < target.Length; ++i)
                {
                    // Methods already patched are skipped. If Patch throws partway through, a
                    // later retry patches only the remaining hooks and never patches one twice.
                    if (!patchedZoomMethods.Contains(target[i]))
                    {
                        pluginHarmony.Patch(target[i], transpiler: harmonyTranspiler);
                        patchedZoomMethods.Add(target[i]);
                    }
                }

                // Success requires every target to be in the set; with four hooks, the count must
                // reach four.
                zoomCompatibilityPatchesInstalled = patchedZoomMethods.Count == target.Length;
                if (zoomCompatibilityPatchesInstalled)
                {
                    Plugin.Debug("Better Archery bow zoom is coordinated with the Immersive Camera compatibility toggle.");
                }
            }
            catch (Exception exception)
            {
                Plugin.Debug("Better Archery bow-zoom compatibility patches were not installed: " + exception.Message);
            }
        }

        /// <summary>
        /// Parameters are ignored, so an overloaded name resolves to whichever static overload
        /// reflection lists first.
        /// </summary>
        private static MethodInfo FindLoadedStaticMethod(string typeName, string methodName)
        {
            Type type = FindLoadedType(typeName);
            if (type == null)
            {
                return null;
            }
            MethodInfo[] methods = type.GetMethods(StaticMembers);
            for (int i = 0; i < methods.Length; ++i)
            {
                if (methods[i].IsStatic && methods[i].Name == methodName)
                {
                    return methods[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches assemblies in AppDomain order and returns the first match. An assembly loaded
        /// later can still be found on a later call.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; ++i)
            {
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Inserts a call to ShouldRunBetterArcheryBowZoom after each read of
        /// ConfigBowZoomEnabled.Value, so the bool left on the stack is filtered by the gate. For
        /// example, the sequence "ldsfld ConfigBowZoomEnabled; callvirt get_Value; brfalse" becomes
        /// "ldsfld; callvirt get_Value; call gate; brfalse". The gate takes one bool and returns
        /// one bool, so the stack depth does not change.
        /// </summary>
        private static IEnumerable<CodeInstruction> BetterArcheryZoomCompatibilityTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            bool waitingForValueGetter = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldsfld &&
                    instruction.operand is FieldInfo field &&
                    field.Name == "ConfigBowZoomEnabled" &&
                    field.DeclaringType != null &&
                    field.DeclaringType.FullName == "BetterArchery.BetterArchery")
                {
                    // The next call or callvirt named get_Value after this load is treated as the
                    // Value read of this setting.
                    waitingForValueGetter = true;
                }

                bool isValueGetter = waitingForValueGetter &&
                                     (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                                     instruction.operand is MethodInfo method &&
                                     method.Name == "get_Value";

                // The original instruction, with any labels on it, is kept, and the gate call is
                // placed right after it.
                yield return instruction;

                if (isValueGetter)
                {
                    yield return new CodeInstruction(OpCodes.Call, zoomCompatibilityGate);
                    waitingForValueGetter = false;
                }
            }
        }

        /// <summary>
        /// Returns true only when the plugin's own setting is on and the camera setting allows it;
        /// the camera setting also allows it when the plugin is undetected or the setting is
        /// absent. Recovery runs once on the first false after a true. For example, the results
        /// true, true, false, false call RecoverDisabledBowZoom only on the third call.
        /// </summary>
        private static bool ShouldRunBetterArcheryBowZoom(bool configuredEnabled)
        {
            bool allowedByCamera = !detected ||
                                  Plugin.EnableBetterArcheryBowZoomCompatibility == null ||
                                  Plugin.EnableBetterArcheryBowZoomCompatibility.Value;
            if (configuredEnabled && allowedByCamera)
            {
                zoomWasAllowed = true;
                return true;
            }

            if (zoomWasAllowed)
            {
                RecoverDisabledBowZoom();
            }

            zoomWasAllowed = false;
            return false;
        }

        /// <summary>
        /// Sets the plugin's __ZoomState to the enum value 0, then copies __BaseFov into m_fov on
        /// the camera returned by GameCamera's get_instance.
        /// </summary>
        private static void RecoverDisabledBowZoom()
        {
            try
            {
                ResolveZoomRecoveryMembers();
                if (zoomStateField != null && zoomStateField.FieldType.IsEnum)
                {
                    zoomStateField.SetValue(null, Enum.ToObject(zoomStateField.FieldType, 0));
                }

                if (zoomBaseFovField == null || gameCameraFovField == null || gameCameraInstanceGetter == null)
                {
                    return;
                }

                // A missing, non-float or non-positive base FOV leaves the camera untouched, after
                // the state reset above has already happened.
                if (!(zoomBaseFovField.GetValue(null) is float baseFov) || baseFov <= 0f)
                {
                    return;
                }

                object camera = gameCameraInstanceGetter.Invoke(null, null);
                if (camera != null)
                {
                    gameCameraFovField.SetValue(camera, baseFov);
                }
            }
            catch (Exception exception)
            {
                // Only the first failure is logged; later failures return silently.
                if (zoomRecoveryWarningReported)
                {
                    return;
                }

                zoomRecoveryWarningReported = true;
                Plugin.Debug("Better Archery zoom could not immediately restore its previous FOV: " + exception.Message);
            }
        }

        /// <summary>
        /// Fills in any member references not yet resolved. The early-return check covers four of
        /// them and does not include zoomCurrentFovField.
        /// </summary>
        private static void ResolveZoomRecoveryMembers()
        {
            if (zoomStateField != null && zoomBaseFovField != null &&
                gameCameraFovField != null && gameCameraInstanceGetter != null)
            {
                return;
            }

            Type betterArcheryType = FindLoadedType("BetterArchery.BetterArchery");
            if (betterArcheryType != null)
            {
                zoomStateField = betterArcheryType.GetField("__ZoomState", StaticMembers);
                zoomBaseFovField = betterArcheryType.GetField("__BaseFov", StaticMembers);
                zoomCurrentFovField = betterArcheryType.GetField("__NewZoomFov", StaticMembers);
            }

            Type gameCameraType = FindLoadedType("GameCamera");
            if (gameCameraType == null)
            {
                return;
            }

            // m_fov is the game camera's instance field. If it is not found, recovery stops after
            // resetting the zoom state.
            gameCameraFovField = gameCameraType.GetField("m_fov", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Looks up GameCamera's static, parameterless get_instance. Both this and m_fov are
            // required before recovery writes the FOV.
            gameCameraInstanceGetter = gameCameraType.GetMethod("get_instance", StaticMembers, null, Type.EmptyTypes, null);
        }

        private static Type FindLoadedHudType()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; ++index)
            {
                // Hud is looked up by its bare name with no namespace, and the first loaded
                // assembly that defines it is used.
                Type type = assemblies[index].GetType("Hud", false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        private static MethodInfo FindHudCrosshairUpdate(Type hudType)
        {
            if (hudType == null)
            {
                return null;
            }

            MethodInfo[] methods = hudType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; ++index)
            {
                MethodInfo method = methods[index];
                if (method.Name != "UpdateCrosshair")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                // Accepts only the overload whose first parameter type is named Player and whose
                // second is a float. The first parameter is matched by short type name only.
                if (parameters.Length == 2 &&
                    parameters[0].ParameterType.Name == "Player" &&
                    parameters[1].ParameterType == typeof(float))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs after the game's UpdateCrosshair. It returns early when the plugin is undetected,
        /// the crosshair is disabled, or the policy leaves the native crosshair alone. Otherwise it
        /// asks the controller to reapply crosshair visibility.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void PostfixHudUpdateCrosshair(object __instance)
        {
            if (!detected || !Plugin.CrosshairEnabled)
            {
                return;
            }

            bool isCrosshairBow = Plugin.Controller != null && Plugin.Controller.IsCrosshairBowCategory;
            bool immersiveAltAimActive = Plugin.Controller != null && Plugin.Controller.IsImmersiveBowAltAimActive;
            if (!BetterArcheryCrosshairPolicy.ManageNativeCrosshair(
                    detected,
                    UseImmersiveCrosshairForBowAim,
                    isCrosshairBow,
                    immersiveAltAimActive))
            {
                return;
            }

            Plugin.Controller?.ReapplyBetterArcheryCrosshairVisibility();
        }

        /// <summary>
        /// Active means the plugin's bow-zoom setting is on and __ZoomState equals ZoomingInState
        /// or ZoomingOutState. Any other state, a missing reader or an exception counts as
        /// inactive.
        /// </summary>
        private static bool IsBowZoomActive()
        {
            if (readZoomState == null || readBowZoomEnabled == null)
            {
                return false;
            }

            try
            {
                if (!readBowZoomEnabled())
                {
                    return false;
                }

                int state = readZoomState();
                return state == ZoomingInState || state == ZoomingOutState;
            }
            catch
            {
                // Clearing readZoomState makes RefreshDetection resolve every reader again on its
                // next resolve attempt.
                readZoomState = null;
                return false;
            }
        }

        /// <summary>
        /// Only the first loaded assembly that defines BetterArchery.BetterArchery is used, and the
        /// method stops there even when a required member is missing. In that case readZoomState
        /// stays null, so the resolve is retried later.
        /// </summary>
        private static void TryResolveZoomStateReader()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int index = 0; index < assemblies.Length; ++index)
                {
                    Type type = assemblies[index].GetType("BetterArchery.BetterArchery", false);
                    if (type == null)
                    {
                        continue;
                    }

                    FieldInfo field = type.GetField("__ZoomState", StaticMembers);
                    if (field == null || !field.IsStatic || !field.FieldType.IsEnum)
                    {
                        return;
                    }

                    // The recovery fields are stored here even when the checks below end the
                    // resolve early.
                    zoomStateField = field;
                    zoomBaseFovField = type.GetField("__BaseFov", StaticMembers);
                    zoomCurrentFovField = type.GetField("__NewZoomFov", StaticMembers);
                    FieldInfo zoomEnabledField = type.GetField("ConfigBowZoomEnabled", StaticMembers);
                    if (zoomEnabledField == null || !zoomEnabledField.IsStatic)
                    {
                        return;
                    }
                    PropertyInfo zoomEnabledValueProperty = zoomEnabledField.FieldType.GetProperty("Value");
                    MethodInfo zoomEnabledValueGetter = zoomEnabledValueProperty?.GetGetMethod(true);
                    if (zoomEnabledValueGetter == null || zoomEnabledValueProperty.PropertyType != typeof(bool))
                    {
                        return;
                    }

                    try
                    {
                        // Each DynamicMethod is attached to the field's declaring type with
                        // visibility checks skipped, so it can read non-public static fields
                        // directly instead of calling FieldInfo.GetValue on every read.
                        DynamicMethod getter = new DynamicMethod(
                            "ReadBetterArcheryZoomState",
                            typeof(int),
                            Type.EmptyTypes,
                            field.DeclaringType,
                            true);
                        ILGenerator il = getter.GetILGenerator();
                        il.Emit(OpCodes.Ldsfld, field);
                        // conv.i4 turns the enum's underlying value into an int for comparison
                        // with the state constants.
                        il.Emit(OpCodes.Conv_I4);
                        il.Emit(OpCodes.Ret);
                        readZoomState = (Func<int>)getter.CreateDelegate(typeof(Func<int>));
                        if (zoomBaseFovField != null && zoomBaseFovField.IsStatic &&
                            zoomBaseFovField.FieldType == typeof(float))
                        {
                            DynamicMethod fovGetter = new DynamicMethod(
                                "ReadBetterArcheryBowZoomBaseFov",
                                typeof(float),
                                Type.EmptyTypes,
                                zoomBaseFovField.DeclaringType,
                                true);
                            ILGenerator fovIl = fovGetter.GetILGenerator();
                            fovIl.Emit(OpCodes.Ldsfld, zoomBaseFovField);
                            fovIl.Emit(OpCodes.Ret);
                            readBowZoomBaseFov = (Func<float>)fovGetter.CreateDelegate(typeof(Func<float>));
                        }
                        if (zoomCurrentFovField != null && zoomCurrentFovField.IsStatic &&
                            zoomCurrentFovField.FieldType == typeof(float))
                        {
                            DynamicMethod zoomFovGetter = new DynamicMethod(
                                "ReadBetterArcheryBowZoomFov",
                                typeof(float),
                                Type.EmptyTypes,
                                zoomCurrentFovField.DeclaringType,
                                true);
                            ILGenerator zoomFovIl = zoomFovGetter.GetILGenerator();
                            zoomFovIl.Emit(OpCodes.Ldsfld, zoomCurrentFovField);
                            zoomFovIl.Emit(OpCodes.Ret);
                            readBowZoomFov = (Func<float>)zoomFovGetter.CreateDelegate(typeof(Func<float>));
                        }
                        DynamicMethod enabledGetter = new DynamicMethod(
                            "ReadBetterArcheryBowZoomEnabled",
                            typeof(bool),
                            Type.EmptyTypes,
                            zoomEnabledField.DeclaringType,
                            true);
                        ILGenerator enabledIl = enabledGetter.GetILGenerator();
                        enabledIl.Emit(OpCodes.Ldsfld, zoomEnabledField);
                        enabledIl.Emit(OpCodes.Callvirt, zoomEnabledValueGetter);
                        enabledIl.Emit(OpCodes.Ret);
                        readBowZoomEnabled = (Func<bool>)enabledGetter.CreateDelegate(typeof(Func<bool>));
                    }
                    catch
                    {
                        // If emitting IL throws, readers based on reflection take the place of
                        // every emitted one. The enabled reader treats a null config entry as
                        // false.
                        readZoomState = () => Convert.ToInt32(field.GetValue(null));
                        if (zoomBaseFovField != null && zoomBaseFovField.FieldType == typeof(float))
                        {
                            readBowZoomBaseFov = () => (float)zoomBaseFovField.GetValue(null);
                        }
                        if (zoomCurrentFovField != null && zoomCurrentFovField.FieldType == typeof(float))
                        {
                            readBowZoomFov = () => (float)zoomCurrentFovField.GetValue(null);
                        }
                        readBowZoomEnabled = () => {
                            object option = zoomEnabledField.GetValue(null);
                            return option != null && (bool)zoomEnabledValueProperty.GetValue(option, null);
                        };
                    }
                    return;
                }
            }
            catch
            {
                // Compatibility probing is optional and must never interrupt gameplay.
            }
        }

        /// <summary>
        /// Public and non-public static members, used by both the field lookups and the method
        /// lookups.
        /// </summary>
        private static readonly BindingFlags StaticMembers =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Zoom hooks already transpiled, so that a retry never patches any hook twice.
        /// </summary>
        private static readonly HashSet<MethodBase> patchedZoomMethods = new HashSet<MethodBase>();

        private const string PluginGuid = "ishid4.mods.betterarchery";
        /// <summary>
        /// The __ZoomState values that IsBowZoomActive counts as an active zoom.
        /// </summary>
        private const int ZoomingInState = 1;
        private const int ZoomingOutState = 2;

        /// <summary>
        /// Set once the plugin's GUID is found, and never cleared after that.
        /// </summary>
        private static bool detected;
        private static float nextDetectionAt;
        private static float nextZoomStateResolveAt;
        private static float detectedAt;
        private static bool missingZoomStateReported;
        private static bool crosshairPatchInstalled;
        private static bool zoomCompatibilityPatchesInstalled;
        private static bool missingZoomCompatibilityHooksReported;
        /// <summary>
        /// The last result of ShouldRunBetterArcheryBowZoom, used to catch the change from true to
        /// false that triggers recovery.
        /// </summary>
        private static bool zoomWasAllowed;
        private static bool zoomRecoveryWarningReported;

        private static float nextCrosshairPatchAttemptAt;
        private static float nextZoomPatchAttemptAt;
        private static Harmony pluginHarmony;
        /// <summary>
        /// A null reader means that value is unavailable, and the callers then return false.
        /// </summary>
        private static Func<int> readZoomState;
        private static Func<bool> readBowZoomEnabled;
        private static Func<float> readBowZoomBaseFov;
        private static Func<float> readBowZoomFov;
        private static MethodInfo zoomCompatibilityGate;
        private static FieldInfo zoomStateField;
        private static FieldInfo zoomBaseFovField;
        private static FieldInfo zoomCurrentFovField;
        private static FieldInfo gameCameraFovField;
        private static MethodInfo gameCameraInstanceGetter;
    }
}
