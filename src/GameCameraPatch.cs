/*
 * Hooks the game camera's update, position calculation, native collision, physics ray tests, input
 * reads and first-person helpers through Harmony prefixes, postfixes, finalizers and transpilers,
 * and hands most decisions to Plugin.Controller. ThreadStatic fields carry state between hooks on
 * the same thread. PrefixGetCameraPosition sets the flags that PrefixGetLiquidLevel reads and
 * FinalizerGetCameraPosition clears, and InvokeNativePlacement sets the override fields that
 * ReadNativeCameraContact reads when the transpiled native collision asks for a contact.
 * ConfigureNativeCollisionMethod must run before native placement or contact queries can work.
 * FindNearestSolid replaces the native ray tests with a sphere cast and can fall back to a
 * raycast.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CameraCull
{
    /// <summary>
    /// Every member is static. Fields marked ThreadStatic keep one copy per thread, so a flag that
    /// one hook sets is seen only by later hooks running on that same thread.
    /// </summary>
    internal static class GameCameraPatch
    {
        /// <summary>
        /// PrefixCollideRay2 fills this in as Harmony's __state and Harmony hands it to
        /// PostfixCollideRay2. It keeps both eye positions and the endpoint as it was on entry, so
        /// the postfix can measure how far the call pulled the endpoint in.
        /// </summary>
        public struct CameraCollisionProbe
        {
            public Vector3 EyePosition;
            public Vector3 OffsetEyePosition;
            public Vector3 OriginalEndpoint;
        }

        /// <summary>
        /// True only between PrefixGetCameraPosition and FinalizerGetCameraPosition, and only while
        /// the mod is enabled. PrefixGetLiquidLevel leaves every liquid-level query outside that
        /// window untouched.
        /// </summary>
        [ThreadStatic]
        private static bool cameraPositionCalculationActive;
        /// <summary>
        /// Set in the same prefix, only when the controller reports that the local player is
        /// swimming. It is cleared together with the flag above.
        /// </summary>
        [ThreadStatic]
        private static bool bypassCameraWaterLevelClamp;
        /// <summary>
        /// Nesting count of FireProjectileBurst calls on this thread. It is raised by the prefix
        /// and restored by the finalizer.
        /// </summary>
        [ThreadStatic]
        private static int projectileBurstDepth;
        internal static bool IsInsideProjectileBurst => projectileBurstDepth > 0;
        /// <summary>
        /// One buffer shared by both cast kinds in FindNearestSolid, and it is not ThreadStatic.
        /// The NonAlloc casts return at most 96 hits, and each call overwrites the buffer before
        /// its own hits are read.
        /// </summary>
        private static readonly RaycastHit[] hitBuffer = new RaycastHit[96];
        /// <summary>
        /// Stored by ConfigureNativeCollisionMethod as the native collision method that the
        /// placement wrapper calls.
        /// </summary>
        private static MethodInfo? nativeCollideRay2;
        /// <summary>
        /// Snow distance field on the camera type. It is null when reflection does not find it, and
        /// then InvokeNativePlacement skips its snow-target handling.
        /// </summary>
        private static FieldInfo? nativeSnowDistanceTarget;

        /// <summary>
        /// Signature of the emitted wrapper around the five-parameter RayTestPoint: the camera as
        /// object, eye, offset eye, direction, range, and an out contact distance.
        /// </summary>
        private delegate bool NativeContactQuery(
            object camera,
            Vector3 eye,
            Vector3 offsetEye,
            Vector3 direction,
            float distance,
            out float contactDistance);

        /// <summary>
        /// Signature of the emitted wrapper around the native collision method. The camera is
        /// passed as object and the endpoint is moved through the ref position.
        /// </summary>
        private delegate void NativePlacement(
            object camera,
            Vector3 eye,
            Vector3 offsetEye,
            ref Vector3 position);

        /// <summary>
        /// Both delegates stay null until ConfigureNativeCollisionMethod builds them. Calls made
        /// before that return false in InvokeNativePlacement or throw in ReadNativeCameraContact.
        /// </summary>
        private static NativeContactQuery? nativeContactQuery;
        private static NativePlacement? nativePlacement;
        /// <summary>
        /// Camera being placed by InvokeNativePlacement on this thread. While it is non-null, the
        /// CollideRay2 hooks let the native method run and skip observing it.
        /// </summary>
        [ThreadStatic]
        private static object? nativeCollisionInvocationCamera;
        /// <summary>
        /// When true, ReadNativeCameraContact answers for that camera with
        /// nativeCylinderContactDistance instead of running the real RayTestPoint.
        /// </summary>
        [ThreadStatic]
        private static bool nativeCylinderContactOverride;
        [ThreadStatic]
        private static float nativeCylinderContactDistance;
        internal static bool NativeCameraCollisionInvocationActive =>
            nativeCollisionInvocationCamera != null;

        /// <summary>
        /// Tracks projectile-burst nesting depth.
        /// </summary>
        public static void PrefixFireProjectileBurst(out int __state)
        {
            // Harmony passes __state from this prefix to the finalizer. Saving the depth before
            // incrementing lets the finalizer restore it exactly. Example: an outer burst stores 0
            // and sets 1, a nested burst stores 1 and sets 2, and the finalizers then restore 1
            // and 0.
            __state = projectileBurstDepth;
            projectileBurstDepth++;
        }

        public static Exception? FinalizerFireProjectileBurst(Exception __exception, int __state)
        {
            // The finalizer restores the saved depth instead of decrementing, so the count returns
            // to its entry value even when the burst threw. Returning the exception unchanged lets
            // Harmony rethrow it; a null value means the call finished normally.
            projectileBurstDepth = __state;
            return __exception;
        }

        /// <summary>
        /// Routes Valheim's camera update reads of the scroll wheel, its clamp
        /// bounds, the mouse delta and the maximum camera distances through the
        /// camera controller.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileUpdateCamera(
            IEnumerable<CodeInstruction> instructions)
        {
            // The replacement methods are resolved once per transpile and then written into
            // matching instructions as call operands.
            var scrollWheelReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetCameraScrollWheel));
            var minimumReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetCameraScrollClampMinimum));
            var maximumReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetCameraScrollClampMaximum));
            var mouseReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetCameraMouseDelta));
            var characterDistanceReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetConfiguredCharacterCameraDistance));
            var boatDistanceReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetConfiguredBoatCameraDistance));
            // The instructions are copied into a list because the clamp search looks ahead and
            // edits instructions by index after the current one.
            var instructionList = new List<CodeInstruction>(instructions);

            for (var index = 0; index < instructionList.Count; index++)
            {
                var instruction = instructionList[index];
                // Fields are matched by declaring type name and field name. Ldfld pops the
                // GameCamera instance, and the replacement is a static method that takes that
                // instance as its object parameter, so the evaluation stack keeps the same shape.
                if (instruction.opcode == OpCodes.Ldfld &&
                    instruction.operand is FieldInfo field &&
                    field.DeclaringType?.Name == "GameCamera" &&
                    (field.Name == "m_maxDistance" || field.Name == "m_maxDistanceBoat"))
                {
                    // Return the live configured distance instead of reading
                    // the serialized field directly.
                    instruction.opcode = OpCodes.Call;
                    // m_maxDistanceBoat maps to the boat distance; m_maxDistance maps to the
                    // character distance.
                    instruction.operand = field.Name == "m_maxDistanceBoat"
                        ? boatDistanceReplacement
                        : characterDistanceReplacement;
                    continue;
                }

                // Only instructions whose operand is a method are checked further; every other
                // instruction passes through unchanged.
                if (instruction.operand is not MethodInfo method)
                {
                    continue;
                }

                if (method.DeclaringType?.Name == "ZInput" &&
                    method.Name == "GetMouseScrollWheel")
                {
                    // The call is redirected to GetCameraScrollWheel. The opcode is set to Call
                    // because the replacement is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = scrollWheelReplacement;

                    // Native code clamps the wheel value to +/-0.05; replace
                    // those bounds with the configured limit.
                    for (var clampIndex = index + 1;
                        clampIndex < Math.Min(instructionList.Count, index + 7);
                        clampIndex++)
                    {
                        // A match needs a Mathf.Clamp call preceded directly by two float
                        // constants within 0.0001 of -0.05 and 0.05. Each constant is swapped for
                        // a parameterless static call that pushes a float, which keeps the stack
                        // unchanged. Only the first match is rewritten.
                        if (instructionList[clampIndex].operand is MethodInfo clampMethod &&
                            clampMethod.DeclaringType?.Name == "Mathf" &&
                            clampMethod.Name == "Clamp" &&
                            clampIndex >= 2 &&
                            instructionList[clampIndex - 2].opcode == OpCodes.Ldc_R4 &&
                            instructionList[clampIndex - 1].opcode == OpCodes.Ldc_R4 &&
                            instructionList[clampIndex - 2].operand is float minimum &&
                            instructionList[clampIndex - 1].operand is float maximum &&
                            Mathf.Abs(minimum + 0.05f) <= 0.0001f &&
                            Mathf.Abs(maximum - 0.05f) <= 0.0001f)
                        {
                            instructionList[clampIndex - 2].opcode = OpCodes.Call;
                            instructionList[clampIndex - 2].operand = minimumReplacement;
                            instructionList[clampIndex - 1].opcode = OpCodes.Call;
                            instructionList[clampIndex - 1].operand = maximumReplacement;
                            break;
                        }
                    }
                }
                else if (method.DeclaringType?.Name == "ZInput" &&
                    method.Name == "GetMouseDelta")
                {
                    // Each ZInput.GetMouseDelta call in the camera update reads the controller's
                    // delta instead. No bounds are adjusted here.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = mouseReplacement;
                }
            }

            // The edited list is returned. When no pattern matches, the method body is unchanged.
            return instructionList;
        }

        /// <summary>
        /// Replaces the mouse-look source in the player controller's camera
        /// input with the camera controller's mouse delta.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspilePlayerControllerMouseInput(
            IEnumerable<CodeInstruction> instructions)
        {
            var mouseReplacement = AccessTools.Method(
                typeof(GameCameraPatch), nameof(GetPlayerControllerMouseDelta));

            // This transpiler streams the instructions and redirects every ZInput.GetMouseDelta
            // call in the patched method. It does not check the surrounding code.
            foreach (var instruction in instructions)
            {
                if (instruction.operand is MethodInfo method &&
                    method.DeclaringType?.Name == "ZInput" &&
                    method.Name == "GetMouseDelta")
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = mouseReplacement;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// With no controller this returns 0, so a transpiled read sees no scroll input.
        /// </summary>
        public static float GetCameraScrollWheel()
        {
            return Plugin.Controller == null
                ? 0f
                : Plugin.Controller.ReadCameraScrollForVanilla();
        }

        public static float GetCameraScrollClampMinimum()
        {
            // The fallback bounds are the same ±0.05 constants that the update transpiler
            // replaced. The controller's single magnitude sets both sides symmetrically; for
            // example, 0.2 gives -0.2 and 0.2.
            return Plugin.Controller == null
                ? -0.05f
                : -Plugin.Controller.GetCameraScrollClampMagnitude();
        }

        public static float GetCameraScrollClampMaximum()
        {
            return Plugin.Controller == null
                ? 0.05f
                : Plugin.Controller.GetCameraScrollClampMagnitude();
        }

        /// <summary>
        /// Receives the GameCamera instance that the replaced Ldfld would have read from. The false
        /// flag asks for the character distance, and a fixed 6 is returned when there is no
        /// controller.
        /// </summary>
        public static float GetConfiguredCharacterCameraDistance(
            object gameCameraInstance)
        {
            return Plugin.Controller == null
                ? 6f
                : Plugin.Controller.GetConfiguredMaximumCameraDistance(
                    gameCameraInstance,
                    false);
        }

        public static float GetConfiguredBoatCameraDistance(
            object gameCameraInstance)
        {
            // Same as the character variant, but passes true to request the boat distance.
            return Plugin.Controller == null
                ? 6f
                : Plugin.Controller.GetConfiguredMaximumCameraDistance(
                    gameCameraInstance,
                    true);
        }

        /// <summary>
        /// With no controller this returns a zero delta, so a transpiled read sees no mouse
        /// movement.
        /// </summary>
        public static Vector2 GetCameraMouseDelta()
        {
            return Plugin.Controller == null
                ? Vector2.zero
                : Plugin.Controller.ReadCameraMouseDeltaForVanilla();
        }

        /// <summary>
        /// Mouse-look source for the player controller's transpiled input. It returns zero when
        /// there is no controller.
        /// </summary>
        public static Vector2 GetPlayerControllerMouseDelta()
        {
            return Plugin.Controller == null
                ? Vector2.zero
                : Plugin.Controller.ReadPlayerControllerMouseDelta();
        }

        /// <summary>
        /// Priority.Last runs this after other prefixes. It prepares controller state before the
        /// camera update reads the transpiled inputs and distances.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void PrefixUpdateCamera(object __instance)
        {
            try
            {
                if (Plugin.ModEnabled && Plugin.Controller != null)
                {
                    Plugin.Controller.PrepareGameCameraUpdate(__instance);
                }
            }
            catch (Exception exception)
            {
                // Exceptions are reported and swallowed, so the camera update still runs.
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PostfixUpdateCamera(object __instance)
        {
            try
            {
                if (Plugin.ModEnabled && Plugin.Controller != null)
                {
                    // Applies the configured limits after the update has run, so values the update
                    // wrote are brought back within the controller's limits.
                    Plugin.Controller.ApplyConfiguredCameraLimits(__instance);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PrefixGetCameraPosition(object __instance)
        {
            try
            {
                // This flag depends only on the mod being enabled. The water bypass also needs a
                // controller that reports swimming, and both are cleared by the finalizer.
                cameraPositionCalculationActive = Plugin.ModEnabled;
                bypassCameraWaterLevelClamp = Plugin.ModEnabled &&
                    Plugin.Controller != null &&
                    Plugin.Controller.IsLocalPlayerSwimming();

                if (Plugin.ModEnabled && Plugin.Controller != null)
                {
                    // These steps run in order before the position is calculated: the update is
                    // begun, limits are applied, the requested orbit distance is captured, and
                    // first-person mode is applied.
                    Plugin.Controller.BeginCameraPositionUpdate();
                    Plugin.Controller.ApplyConfiguredCameraLimits(__instance);
                    Plugin.Controller.CaptureRequestedThirdPersonOrbitDistance(__instance);
                    Plugin.Controller.ApplyFirstPersonCameraMode(__instance);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        /// <summary>
        /// Revokes the water floor only for Valheim's camera-position query
        /// while the local player is swimming.
        /// </summary>
        public static bool PrefixGetLiquidLevel(ref float __result)
        {
            // A liquid-level query outside a camera position calculation, or when the player is
            // not swimming, runs the game's getter as usual.
            if (!cameraPositionCalculationActive || !bypassCameraWaterLevelClamp)
            {
                return true;
            }

            // Returning false skips the game's getter, so the camera calculation receives -100000
            // as the liquid level.
            __result = -100000f;
            return false;
        }

        /// <summary>
        /// A finalizer runs even when GetCameraPosition throws, so neither flag stays set for later
        /// liquid-level queries on this thread.
        /// </summary>
        public static Exception? FinalizerGetCameraPosition(Exception __exception)
        {
            cameraPositionCalculationActive = false;
            bypassCameraWaterLevelClamp = false;
            return __exception;
        }

        /// <summary>
        /// __1 and __2 are the calculated position and rotation, passed by ref, so each controller
        /// step below can change what the caller receives.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void PostfixGetCameraPosition(object __instance, ref Vector3 __1,
            ref Quaternion __2)
        {
            try
            {
                if (Plugin.ModEnabled && Plugin.Controller != null)
                {
                    // The position is captured before any constraint. When the first-person
                    // constraint at the eye applies, every third-person step below is skipped.
                    Plugin.Controller.CaptureCameraPositionBeforeConstraints(__instance);
                    if (Plugin.Controller.ConstrainFirstPersonCameraAtEye(
                        __instance,
                        ref __1))
                    {
                        return;
                    }

                    // The rotation and position are copied before ApplyAdvancedCamera can change
                    // __1 and __2, so the basis and reference distance use the values the game
                    // calculated.
                    var cameraRotation = __2;
                    var vanillaPosition = __1;
                    // The collision endpoint starts at the game's position and only ever receives
                    // the base offset. Later steps move __1 but not this endpoint, which goes
                    // unchanged to collision detection and finalization.
                    var vanillaCollisionEndpoint = __1;
                    Plugin.Controller.CacheCameraBasePositionBasis(cameraRotation);
                    Plugin.Controller.CacheCameraBasePositionReferenceDistance(
                        __instance,
                        vanillaPosition);
                    var baseOffset = Plugin.Controller.GetConfiguredCameraBaseOffset();
                    // The offset is skipped when its squared length is 0.000001 or less, which is
                    // a length of 0.001 or less. Example: an offset of (0, 0.0005, 0) has a
                    // squared length of 2.5e-7 and is ignored.
                    if (baseOffset.sqrMagnitude > 0.000001f)
                    {
                        // Shift both the camera position and the collision
                        // endpoint by the configured base offset.
                        __1 += baseOffset;
                        vanillaCollisionEndpoint += baseOffset;
                    }

                    // From here on, each step receives __1 as the previous step left it. The order
                    // is: detect collision, advanced camera, outdoor vertical-look collision,
                    // base-offset collision, custom cylinder, vanilla collision, and finalize.
                    Plugin.Controller.DetectResolvedCameraCollision(
                        __instance,
                        cameraRotation,
                        vanillaCollisionEndpoint);
                    Plugin.Controller.ApplyAdvancedCamera(__instance, ref __1, ref __2);
                    Plugin.Controller.ApplyOutdoorVerticalLookCollision(
                        __instance,
                        cameraRotation,
                        ref __1);

                    Plugin.Controller.ConstrainCameraBaseOffsetCollision(
                        __instance,
                        ref __1);

                    Plugin.Controller.ConstrainCameraWithCustomCylinder(
                        __instance,
                        ref __1,
                        __2);
                    Plugin.Controller.ConstrainCameraWithVanillaCollision(
                        __instance,
                        ref __1);

                    Plugin.Controller.FinalizeCameraPosition(
                        __instance,
                        ref __1,
                        __2,
                        vanillaCollisionEndpoint);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        public static bool PrefixCollideRay2(
            object __instance,
            Vector3 __0,
            Vector3 __1,
            ref Vector3 __2,
            out CameraCollisionProbe __state)
        {
            // The probe is filled before any early return, because Harmony still runs the postfix
            // when this prefix skips the native method, and the postfix always reads __state.
            __state = new CameraCollisionProbe
            {
                EyePosition = __0,
                OffsetEyePosition = __1,
                OriginalEndpoint = __2
            };

            // A call made through InvokeNativePlacement must reach the native method, so the
            // prefix lets it run.
            if (NativeCameraCollisionInvocationActive)
            {
                return true;
            }

            // For local camera queries the native collision is skipped when cylinder collision is
            // on or the controller defers to its advanced path. __2 then leaves this call
            // unchanged.
            if (IsLocalCameraQueryActive() &&
                (Plugin.CameraCylinderCollisionEnabled ||
                    (Plugin.Controller != null &&
                        Plugin.Controller.ShouldDeferNativeCollisionToAdvanced(
                            __instance))))
            {
                return false;
            }

            return true;
        }

        [HarmonyPriority(Priority.Last)]
        public static void PostfixCollideRay2(object __instance, ref Vector3 __2, CameraCollisionProbe __state)
        {
            // The controller observes only native results that actually ran: cylinder collision
            // must be off and the call must not be one of InvokeNativePlacement's own invocations.
            if (IsLocalCameraQueryActive() && !Plugin.CameraCylinderCollisionEnabled &&
                !NativeCameraCollisionInvocationActive)
            {
                Plugin.Controller?.ObserveNativeCameraCollision(
                    __instance,
                    __state,
                    __2);
            }

            if (!Plugin.CameraCollisionEnabled)
            {
                return;
            }

            try
            {
                // The pull-in is measured from both eyes. Example: eye (0,0,0), endpoint (0,0,-4),
                // resolved (0,0,-3) gives 4 - 3 = 1, which exceeds 0.05, so a collision is
                // recorded. When the prefix skipped the native method, __2 equals the endpoint,
                // the pull-in is 0, and nothing is recorded.
                var originalMagnitude = (__state.OriginalEndpoint - __state.EyePosition)
                    .magnitude;
                var secondaryMagnitude = (__state.OriginalEndpoint - __state.OffsetEyePosition)
                    .magnitude;
                var resolvedMagnitude = (__2 - __state.EyePosition).magnitude;
                var distance = originalMagnitude - resolvedMagnitude;
                var secondaryDistance = secondaryMagnitude -
                    (__2 - __state.OffsetEyePosition).magnitude;
                // The larger pull-in from either eye decides whether the collision is recorded.
                var largestPullIn = Mathf.Max(distance, secondaryDistance);

                if (Plugin.Controller != null &&
                    largestPullIn > 0.05f)
                {
                    Plugin.Controller.RecordCameraCollision(
                        __state.OffsetEyePosition,
                        __state.OriginalEndpoint,
                        __2);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        public static void PrefixPlayerDodge(object __instance, ref Vector3 __0)
        {
            try
            {
                if (Plugin.Controller != null)
                {
                    // __0 is the dodge direction passed by ref, so the controller can rewrite it
                    // before the dodge uses it.
                    Plugin.Controller.ApplyFirstPersonRollDirection(__instance, ref __0);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PrefixPlayerSetMouseLook(object __instance, ref Vector2 __0)
        {
            try
            {
                if (Plugin.Controller != null)
                {
                    // __0 is the mouse-look vector passed by ref. The controller can change it,
                    // for example to zero, before the player applies it.
                    Plugin.Controller.SuppressPlayerLookDuringFreeLook(__instance, ref __0);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PostfixCharacterLookDirection(object __instance, ref Vector3 __result)
        {
            try
            {
                // The game's look direction is replaced only when the controller supplies one;
                // otherwise __result keeps its own value.
                if (Plugin.Controller != null &&
                    Plugin.Controller.TryGetCharacterHeadDirection(__instance, out var lookDirection))
                {
                    __result = lookDirection;
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PostfixAimDirection(object __instance, ref Vector3 __result)
        {
            try
            {
                // The aim direction is replaced only when the controller returns true, in the same
                // way as the look direction above.
                if (Plugin.Controller != null &&
                    Plugin.Controller.TryGetConfiguredAimDirection(__instance, out var aimPoint))
                {
                    __result = aimPoint;
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        /// <summary>
        /// Lets the camera controller adjust the spawn point and direction of
        /// natively spawned projectiles.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void PostfixProjectileSpawnPoint(
            object __instance,
            ref Vector3 __0,
            ref Vector3 __1)
        {
            try
            {
                if (Plugin.Controller != null)
                {
                    // __0 and __1 are passed by ref, so the controller can move the spawn point
                    // and direction before the projectile uses them.
                    Plugin.Controller.TryAdjustProjectileSpawnDirection(
                        __instance,
                        ref __0,
                        ref __1);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void PostfixPlayerDamaged(object __instance, object[] __args)
        {
            try
            {
                if (Plugin.Controller != null)
                {
                    // The whole argument array is forwarded, so the controller reads the damage
                    // arguments itself.
                    Plugin.Controller.ShowDamageDirection(__instance, __args);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        [HarmonyPriority(Priority.Last)]
        public static void Postfix(object __instance)
        {
            try
            {
                // This is the plain Postfix name. It tells the controller that a camera update
                // finished, and runs only while the mod is enabled.
                if (Plugin.ModEnabled && Plugin.Controller != null)
                {
                    Plugin.Controller.OnGameCameraUpdated(__instance);
                }
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
            }
        }

        /// <summary>
        /// Hook for the four-parameter ray test: __0 is the origin, __1 the direction, __2 the
        /// range, and __3 the contact point written out. Non-local queries and queries with
        /// filtering off run the game's method; otherwise it is replaced.
        /// </summary>
        public static bool PrefixRayTestPoint4(
            object __instance,
            Vector3 __0,
            Vector3 __1,
            float __2,
            ref Vector3 __3,
            ref bool __result)
        {
            if (!IsLocalCameraQueryActive())
            {
                return true;
            }

            if (Plugin.CameraCylinderCollisionEnabled)
            {
                // With cylinder collision on, the native test reports no contact and a zero point.
                // Collision is then handled by the cylinder constraint in
                // PostfixGetCameraPosition.
                __3 = Vector3.zero;
                __result = false;
                return false;
            }

            if (!IsFilteringEnabled())
            {
                return true;
            }

            try
            {
                // Prefer the sphere cast; fall back to a raycast only when the
                // lens radius allows it.
                var isHit = FindNearestSolid(
                    __0,
                    __1,
                    __2,
                    false,
                    out var distance);
                // The raycast runs only when the sphere cast found nothing and the lens radius is
                // at least 0.419.
                if (!isHit && CanUseLegacyRayFallback())
                {
                    isHit = FindNearestSolid(
                        __0,
                        __1,
                        __2,
                        true,
                        out distance);
                }

                // The point is placed along the normalized direction at the contact distance minus
                // the lens skin, and never behind the origin. A contact closer than the skin puts
                // the point at the origin.
                __3 = isHit
                    ? __0 + __1.normalized * Mathf.Max(0f, distance - CameraCullController.CameraLensSkin)
                    : Vector3.zero;
                __result = isHit;
                return false;
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
                // When the replacement throws, the exception is reported and true lets the game's
                // ray test run instead.
                return true;
            }
        }

        /// <summary>
        /// Hook for the five-parameter ray test: __0 is the eye, __1 the offset eye, __2 the
        /// direction, __3 the range, and __4 the contact distance written out.
        /// </summary>
        public static bool PrefixRayTestPoint5(
            object __instance,
            Vector3 __0,
            Vector3 __1,
            Vector3 __2,
            float __3,
            ref float __4,
            ref bool __result)
        {
            if (!IsLocalCameraQueryActive())
            {
                return true;
            }

            if (Plugin.CameraCylinderCollisionEnabled)
            {
                // With cylinder collision on, the test reports no contact and the full range as
                // the distance.
                __4 = __3;
                __result = false;
                return false;
            }

            if (!IsFilteringEnabled())
            {
                return true;
            }

            try
            {
                var hasContact = false;
                // The closest distance starts at the range, so only hits strictly closer than the
                // range count as contacts.
                var closestDistance = __3;

                if (FindNearestSolid(__0, __2, __3, false, out var distance) &&
                    distance < closestDistance)
                {
                    closestDistance = distance;
                    hasContact = true;
                }

                // A second sphere cast runs from the offset eye, and the nearer of the two
                // contacts wins. Example: with a range of 4, hits at 2.5 from the eye and 3 from
                // the offset eye keep 2.5.
                if (FindNearestSolid(__1, __2, __3, false, out distance) &&
                    distance < closestDistance)
                {
                    closestDistance = distance;
                    hasContact = true;
                }

                // The raycast fallback runs only from the offset eye, and only when neither sphere
                // cast found a contact.
                if (!hasContact && CanUseLegacyRayFallback() &&
                    FindNearestSolid(__1, __2, __3, true, out distance))
                {
                    closestDistance = distance;
                    hasContact = true;
                }

                // The reported distance is the closest contact minus the lens skin, floored at 0,
                // or the range when nothing was hit.
                __4 = hasContact
                    ? Mathf.Max(0f, closestDistance - CameraCullController.CameraLensSkin)
                    : __3;
                __result = hasContact;
                return false;
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
                return true;
            }
        }

        public static bool PrefixRayTest(
            object __instance,
            Vector3 __0,
            Vector3 __1,
            float __2,
            ref float __result)
        {
            if (!IsLocalCameraQueryActive())
            {
                return true;
            }

            if (Plugin.CameraCylinderCollisionEnabled)
            {
                // With cylinder collision on, the full range is returned, which reads as no
                // obstruction.
                __result = __2;
                return false;
            }

            if (!IsFilteringEnabled())
            {
                return true;
            }

            try
            {
                var isHit = FindNearestSolid(
                    __0,
                    __1,
                    __2,
                    false,
                    out var distance);
                if (!isHit && CanUseLegacyRayFallback())
                {
                    isHit = FindNearestSolid(
                        __0,
                        __1,
                        __2,
                        true,
                        out distance);
                }
                // Same rule as the other tests: a hit returns its distance minus the skin, floored
                // at 0, and a miss returns the range.
                __result = isHit ? Mathf.Max(0f, distance - CameraCullController.CameraLensSkin) : __2;
                return false;
            }
            catch (Exception exception)
            {
                Plugin.Report(exception);
                return true;
            }
        }

        private static bool IsFilteringEnabled()
        {
            // Filtering needs the EnableNewCameraCollision setting to exist and be false, plus an
            // enabled mod, a controller and a local player. If the setting is absent, the game's
            // ray tests always run.
            return Plugin.ModEnabled &&
                Plugin.EnableNewCameraCollision != null &&
                !Plugin.EnableNewCameraCollision.Value &&
                Plugin.Controller != null &&
                Plugin.Controller.HasLocalPlayer();
        }

        private static bool IsLocalCameraQueryActive()
        {
            return Plugin.ModEnabled &&
                Plugin.Controller != null &&
                Plugin.Controller.HasLocalPlayer();
        }

        private static bool CanUseLegacyRayFallback()
        {
            // 0.419 is the same lens-radius threshold that TryFindNearestSolid checks before its
            // raycast fallback.
            return CameraCullController.GetEffectiveCameraLensRadius() >= 0.419f;
        }

        /// <summary>
        /// Gets the nearest accepted contact from a start-point overlap check plus one sphere cast
        /// or raycast. The returned distance does not subtract the lens skin; callers subtract it
        /// themselves. It also reports the blocking collider and the sweep to the controller's
        /// debug marks.
        /// </summary>
        private static bool FindNearestSolid(
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            bool raycast,
            out float distance,
            bool ignoreHorizontalStructuralSurfaces = false,
            float sphereRadius = -1f)
        {
            // Distance defaults to the range, so a miss reports the full range.
            distance = maxDistance;
            // A range of 0.001 or less returns no contact without casting.
            if (maxDistance <= 0.001f)
            {
                return false;
            }

            // A negative radius is a request to use the effective lens radius.
            if (sphereRadius < 0f)
            {
                sphereRadius = CameraCullController.GetEffectiveCameraLensRadius();
            }
            // A zero-length direction is replaced by Vector3.forward, so the casts and the
            // distance math never divide by zero.
            var normalizedDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector3.forward;
            const int allLayers = Plugin.CameraCollisionMask;
            // The raycast path uses a radius of 0 for the overlap check, distance calculation and
            // debug sweep. The sphere cast uses sphereRadius.
            var effectiveRadius = raycast ? 0f : sphereRadius;
            var foundContact = false;
            Collider? blockingCollider = null;
            var blockingPoint = Vector3.zero;
            // An overlap at the origin counts as a contact at the lens-skin distance. A cast hit
            // below replaces it only if it is strictly closer.
            if (Plugin.Controller != null &&
                Plugin.Controller.TryFindBlockingCameraPathOriginOverlap(
                    origin,
                    normalizedDirection,
                    effectiveRadius,
                    ignoreHorizontalStructuralSurfaces,
                    out var overlapCollider))
            {
                distance = CameraCullController.CameraLensSkin;
                blockingCollider = overlapCollider;
                blockingPoint = origin;
                foundContact = true;
            }
            // The NonAlloc casts fill hitBuffer and return the count, at most 96. Hit order is not
            // relied on; the loop scans every hit for the minimum.
            var hitCount = raycast
                ? Physics.RaycastNonAlloc(
                    origin,
                    normalizedDirection,
                    hitBuffer,
                    maxDistance,
                    allLayers,
                    QueryTriggerInteraction.Ignore)
                : Physics.SphereCastNonAlloc(
                    origin,
                    sphereRadius,
                    normalizedDirection,
                    hitBuffer,
                    maxDistance,
                    allLayers,
                    QueryTriggerInteraction.Ignore);

            for (var index = 0; index < hitCount; index++)
            {
                var hit = hitBuffer[index];
                var collider = hit.collider;
                // The implicit bool check on the collider skips destroyed colliders. The
                // controller's ignore rules then filter out colliders it excludes, including
                // outdoor vertical-look hits.
                if (!collider ||
                    Plugin.Controller.ShouldIgnoreCameraCollider(collider) ||
                    Plugin.Controller.ShouldIgnoreOutdoorVerticalLookCollision(
                        collider,
                        hit.normal,
                        normalizedDirection,
                        origin,
                        maxDistance))
                {
                    continue;
                }
                // When requested, a horizontal structural surface is skipped only if its hit
                // normal is close to vertical, meaning |normal.y| is at least 0.92.
                if (ignoreHorizontalStructuralSurfaces &&
                    Plugin.Controller.IsHorizontalStructuralSurface(collider) &&
                    Mathf.Abs(hit.normal.y) >= 0.92f)
                {
                    continue;
                }

                // The controller calculates the contact distance from the hit, taking the
                // effective radius into account, instead of using hit.distance directly.
                var hitDistance = Plugin.Controller.GetCameraCollisionDistance(
                    hit,
                    origin,
                    normalizedDirection,
                    maxDistance,
                    effectiveRadius);
                // A hit is dropped when its distance is infinite or when subtracting the skin
                // still leaves it at or beyond the range.
                if (float.IsInfinity(hitDistance) || hitDistance - CameraCullController.CameraLensSkin >= maxDistance)
                {
                    continue;
                }

                // Keep only the nearest contact.
                if (!foundContact || hitDistance < distance)
                {
                    distance = hitDistance;
                    blockingCollider = collider;
                    // The debug contact point lies on the ray at the skin-adjusted distance. The
                    // controller maps it onto the collider.
                    blockingPoint = Plugin.Controller.GetCameraColliderDebugContactPoint(
                        collider,
                        origin + normalizedDirection *
                            Mathf.Max(0f, hitDistance - CameraCullController.CameraLensSkin));
                    foundContact = true;
                }
            }

            if (foundContact)
            {
                // Only the nearest blocking collider is marked for debug, once, after the scan.
                Plugin.Controller.MarkCameraColliderForDebug(
                    blockingCollider,
                    blockingPoint);
            }

            // Sweeps are marked only for sphere casts. The marked distance is the skin-adjusted
            // contact, or the full range on a miss.
            if (!raycast && Plugin.Controller != null)
            {
                Plugin.Controller.MarkCameraCollisionSweep(
                    origin,
                    normalizedDirection,
                    maxDistance,
                    effectiveRadius,
                    foundContact,
                    foundContact ? Mathf.Max(0f, distance - CameraCullController.CameraLensSkin) : maxDistance);
            }

            return foundContact;
        }

        /// <summary>
        /// Shared local-camera solid query. SphereCast is the primary path
        /// because it accounts for the camera's radius; Raycast remains a
        /// fallback for larger lens radii.
        /// </summary>
        internal static bool TryFindNearestSolid(
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            out float distance,
            float sphereRadius = -1f)
        {
            // Forwards to the overload with horizontal-surface filtering off.
            return TryFindNearestSolid(
                origin,
                direction,
                maxDistance,
                false,
                out distance,
                sphereRadius);
        }

        internal static bool TryFindNearestSolid(
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            bool ignoreHorizontalStructuralSurfaces,
            out float distance,
            float sphereRadius = -1f)
        {
            // The sphere cast runs first. The raycast retry uses the same 0.419 lens threshold as
            // CanUseLegacyRayFallback, and on that path sphereRadius has no effect, because the
            // effective radius is 0.
            if (FindNearestSolid(
                origin,
                direction,
                maxDistance,
                false,
                out distance,
                ignoreHorizontalStructuralSurfaces,
                sphereRadius))
            {
                return true;
            }

            if (CameraCullController.GetEffectiveCameraLensRadius() < 0.419f)
            {
                return false;
            }

            return FindNearestSolid(
                origin,
                direction,
                maxDistance,
                true,
                out distance,
                ignoreHorizontalStructuralSurfaces,
                sphereRadius);
        }

        public static bool PrefixFirstPersonNearClipping(object __instance)
        {
            // Returns false, which skips the game's near-clip handling, only when the controller
            // applied its own near clip.
            return Plugin.Controller == null ||
                !Plugin.Controller.TryApplyFirstPersonNearClip(__instance);
        }

        /// <summary>
        /// Keeps the character visible when the controller keeps first-person
        /// equipment visible.
        /// </summary>
        public static void PrefixFirstPersonCharacterVisibility(
            object __instance,
            ref bool __0)
        {
            // The flag is only ever raised from false to true; a request to show the character is
            // never turned into a hide.
            if (!__0 && Plugin.Controller != null &&
                Plugin.Controller.KeepsFirstPersonEquipmentVisible(__instance))
            {
                __0 = true;
            }
        }

        public static void PostfixFirstPersonEquipmentChanged(object __instance)
        {
            // Tells the controller to drop its cached first-person equipment state after the
            // equipment changed.
            Plugin.Controller?.InvalidateFirstPersonEquipment(__instance);
        }

        /// <summary>
        /// Keeps camera facing active in first person when the controller
        /// requests it.
        /// </summary>
        public static void PostfixFirstPersonCameraFacing(
            object __instance,
            ref bool __result)
        {
            // Like the visibility prefix, this only turns a false result into true.
            if (!__result &&
                Plugin.Controller != null &&
                Plugin.Controller.KeepsFirstPersonCameraFacing(__instance))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Routes damped Animator float writes through the first-person
        /// locomotion queue; immediate writes cancel queued values.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspilerFirstPersonLocomotion(
            IEnumerable<CodeInstruction> instructions)
        {
            // Exact overloads are looked up by parameter types, so the damped and immediate
            // SetFloat variants are matched separately.
            var damped = AccessTools.Method(
                typeof(Animator),
                nameof(Animator.SetFloat),
                new[] { typeof(int), typeof(float), typeof(float), typeof(float) });
            var immediate = AccessTools.Method(
                typeof(Animator),
                nameof(Animator.SetFloat),
                new[] { typeof(int), typeof(float) });
            var queue = AccessTools.Method(
                typeof(GameCameraPatch),
                nameof(SetFirstPersonLocomotionFloat));
            var cancel = AccessTools.Method(
                typeof(GameCameraPatch),
                nameof(SetFirstPersonImmediateFloat));
            foreach (var instruction in instructions)
            {
                // An instance call on Animator becomes a static call whose first parameter is the
                // animator. The argument order on the stack already fits, so only the opcode and
                // operand change.
                if (instruction.Calls(damped))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = queue;
                }
                else if (instruction.Calls(immediate))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = cancel;
                }
                yield return instruction;
            }
        }

        public static void SetFirstPersonLocomotionFloat(
            Animator animator,
            int hash,
            float value,
            float damp,
            float deltaTime)
        {
            // If the controller queues the value, the direct write is skipped; otherwise the
            // damped write runs as usual.
            if (Plugin.Controller != null &&
                Plugin.Controller.QueueFirstPersonLocomotion(animator, hash, value, damp))
            {
                return;
            }
            animator.SetFloat(hash, value, damp, deltaTime);
        }

        public static void SetFirstPersonImmediateFloat(
            Animator animator,
            int hash,
            float value)
        {
            // A pending queued value for this hash is dropped first, so it cannot overwrite the
            // immediate value later.
            Plugin.Controller?.CancelFirstPersonLocomotion(animator, hash);
            animator.SetFloat(hash, value);
        }

        /// <summary>
        /// Lets the controller project the zoom world anchor instead of the
        /// camera's own projection.
        /// </summary>
        public static bool PrefixZoomWorldToScreen(
            Camera __instance,
            Vector3 __0,
            ref Vector3 __result)
        {
            // Returns false, which skips Camera.WorldToScreenPoint, only when the controller
            // produced the projection. The false argument selects screen space.
            return Plugin.Controller == null ||
                !Plugin.Controller.TryProjectZoomWorldAnchor(
                    __instance,
                    __0,
                    false,
                    out __result);
        }

        public static bool PrefixZoomWorldToViewport(
            Camera __instance,
            Vector3 __0,
            ref Vector3 __result)
        {
            // Same as the screen variant, with true selecting viewport space.
            return Plugin.Controller == null ||
                !Plugin.Controller.TryProjectZoomWorldAnchor(
                    __instance,
                    __0,
                    true,
                    out __result);
        }

        /// <summary>
        /// Builds dynamic methods that call the game camera's private native
        /// collision placement and contact query.
        /// </summary>
        internal static void ConfigureNativeCollisionMethod(MethodInfo method)
        {
            nativeCollideRay2 = method;
            // The snow field and RayTestPoint are looked up on the type that declares the native
            // collision method, for both public and non-public instance members.
            nativeSnowDistanceTarget = method.DeclaringType.GetField(
                "m_snowDistTarget",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The overload needs exactly three Vector3 parameters, a float and a by-ref float. If
            // none exists, configuration throws MissingMethodException before any delegate is set.
            var rayTestMethod = method.DeclaringType.GetMethod(
                "RayTestPoint",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null,
                new[]
                {
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(float),
                    typeof(float).MakeByRefType()
                },
                null) ?? throw new MissingMethodException(
                    "GameCamera.RayTestPoint with contact distance");
            // The dynamic method is owned by GameCameraPatch with skipVisibility true, so its IL
            // can call the private RayTestPoint.
            var contactMethod = new System.Reflection.Emit.DynamicMethod(
                "CameraNativeContactQuery",
                typeof(bool),
                new[]
                {
                    typeof(object),
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(float),
                    typeof(float).MakeByRefType()
                },
                typeof(GameCameraPatch),
                true);
            var emitter = contactMethod.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            // Castclass turns the object argument back into the camera type; a camera of another
            // type throws InvalidCastException.
            emitter.Emit(OpCodes.Castclass, method.DeclaringType);
            // Arguments 1 to 5 (eye, offset eye, direction, range and the out float's address) go
            // straight through to RayTestPoint.
            for (short index = 1; index <= 5; index++)
            {
                emitter.Emit(OpCodes.Ldarg, index);
            }
            emitter.Emit(OpCodes.Call, rayTestMethod);
            emitter.Emit(OpCodes.Ret);
            nativeContactQuery = (NativeContactQuery)contactMethod.CreateDelegate(
                typeof(NativeContactQuery));
            var placement = new System.Reflection.Emit.DynamicMethod(
                "CameraNativePlacement",
                typeof(void),
                new[]
                {
                    typeof(object),
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(Vector3).MakeByRefType()
                },
                typeof(GameCameraPatch),
                true);
            emitter = placement.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, method.DeclaringType);
            // The by-ref Vector3 argument is passed through as a managed pointer, so the native
            // method's changes land in the caller's position.
            emitter.Emit(OpCodes.Ldarg_1);
            emitter.Emit(OpCodes.Ldarg_2);
            emitter.Emit(OpCodes.Ldarg_3);
            emitter.Emit(OpCodes.Call, method);
            // Any return value of the native method is popped, so the wrapper fits the void
            // NativePlacement delegate.
            if (method.ReturnType != typeof(void))
            {
                emitter.Emit(OpCodes.Pop);
            }
            emitter.Emit(OpCodes.Ret);
            nativePlacement = (NativePlacement)placement.CreateDelegate(
                typeof(NativePlacement));
        }

        internal static bool InvokeNativePlacement(
            object camera,
            Vector3 eye,
            Vector3 offsetEye,
            ref Vector3 position,
            float? contactDistance)
        {
            // Returns false without calling anything when configuration has not run or the camera
            // is null.
            if (nativePlacement == null || camera == null)
            {
                return false;
            }

            // The previous invocation state is saved and restored in finally, so nested placements
            // and exceptions leave the outer state as it was.
            var previousCamera = nativeCollisionInvocationCamera;
            var previousOverride = nativeCylinderContactOverride;
            var previousDistance = nativeCylinderContactDistance;
            // Clear the snow distance target while a contact distance
            // override is active and restore it afterwards.
            var hasVanillaSnowTarget = contactDistance.HasValue &&
                nativeSnowDistanceTarget != null;
            // The snow target is read before it is zeroed, with 0 as the default, so finally can
            // write the old value back.
            var previousSnowTarget = hasVanillaSnowTarget
                ? CameraRuntimeAccess.ReadFloat(nativeSnowDistanceTarget, camera, 0f)
                : 0f;
            try
            {
                nativeCollisionInvocationCamera = camera;
                // While these are set, the transpiled RayTestPoint call inside the native method
                // reaches ReadNativeCameraContact and receives the override distance.
                nativeCylinderContactOverride = contactDistance.HasValue;
                nativeCylinderContactDistance = contactDistance.GetValueOrDefault();
                if (hasVanillaSnowTarget)
                {
                    CameraRuntimeAccess.WriteFloat(
                        nativeSnowDistanceTarget,
                        camera,
                        0f);
                }
                // During this call NativeCameraCollisionInvocationActive is true, so
                // PrefixCollideRay2 lets the native method run and the postfix skips observing it.
                nativePlacement(camera, eye, offsetEye, ref position);
                return true;
            }
            finally
            {
                if (hasVanillaSnowTarget)
                {
                    CameraRuntimeAccess.WriteFloat(
                        nativeSnowDistanceTarget,
                        camera,
                        previousSnowTarget);
                }
                nativeCollisionInvocationCamera = previousCamera;
                nativeCylinderContactOverride = previousOverride;
                nativeCylinderContactDistance = previousDistance;
            }
        }

        /// <summary>
        /// Each five-parameter GameCamera.RayTestPoint call is sent to ReadNativeCameraContact. The
        /// instance argument becomes its object camera parameter, so the stack keeps its shape.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileNativeCollisionContact(
            IEnumerable<CodeInstruction> instructions)
        {
            var bridgeMethod = typeof(GameCameraPatch).GetMethod(
                nameof(ReadNativeCameraContact),
                BindingFlags.Static | BindingFlags.Public);

            foreach (var instruction in instructions)
            {
                if (instruction.operand is MethodInfo method &&
                    method.DeclaringType?.Name == "GameCamera" &&
                    method.Name == "RayTestPoint" &&
                    method.GetParameters().Length == 5)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = bridgeMethod;
                }
                yield return instruction;
            }
        }

        public static bool ReadNativeCameraContact(
            object camera,
            Vector3 eye,
            Vector3 offsetEye,
            Vector3 direction,
            float maximum,
            out float distance)
        {
            // The override distance is used first; otherwise the real RayTestPoint runs through
            // the emitted delegate.
            if (TryGetNativeCylinderContactDistance(
                camera,
                maximum,
                out distance))
            {
                return true;
            }

            if (nativeContactQuery == null)
            {
                throw new InvalidOperationException("Native contact query not initialized.");
            }

            return nativeContactQuery(
                camera,
                eye,
                offsetEye,
                direction,
                maximum,
                out distance);
        }

        internal static bool InvokeNativeCollision(
            object camera,
            object[] arguments,
            float? contactDistance)
        {
            // The array holds the eye, the offset eye and the position at indexes 0 to 2. The
            // moved position is written back to index 2 even when the invocation returns false.
            var position = (Vector3)arguments[2];
            var success = InvokeNativePlacement(
                camera,
                (Vector3)arguments[0],
                (Vector3)arguments[1],
                ref position,
                contactDistance);
            arguments[2] = position;
            return success;
        }

        private static bool TryGetNativeCylinderContactDistance(
            object camera,
            float maximum,
            out float distance)
        {
            distance = 0f;
            // The override applies only to the same camera object that InvokeNativePlacement is
            // currently placing on this thread.
            if (!nativeCylinderContactOverride ||
                !ReferenceEquals(camera, nativeCollisionInvocationCamera))
            {
                return false;
            }

            // Clamp the overridden contact to the queried range.
            distance = Mathf.Clamp(
                nativeCylinderContactDistance,
                0f,
                Mathf.Max(0f, maximum));
            return true;
        }

        /// <summary>
        /// Reports the native camera's sphere casts and raycasts to the
        /// controller's debug view without changing their results.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileNativeCameraProbeDebug(
            IEnumerable<CodeInstruction> instructions)
        {
            // Only these exact SphereCast and Raycast overloads with an out hit are matched. Other
            // overloads in the native probe stay untouched.
            var sphereCast = AccessTools.Method(
                typeof(Physics),
                nameof(Physics.SphereCast),
                new[]
                {
                    typeof(Vector3),
                    typeof(float),
                    typeof(Vector3),
                    typeof(RaycastHit).MakeByRefType(),
                    typeof(float),
                    typeof(int)
                });
            var raycast = AccessTools.Method(
                typeof(Physics),
                nameof(Physics.Raycast),
                new[]
                {
                    typeof(Vector3),
                    typeof(Vector3),
                    typeof(RaycastHit).MakeByRefType(),
                    typeof(float),
                    typeof(int)
                });
            var sphereReplacement = AccessTools.Method(
                typeof(GameCameraPatch),
                nameof(NativeCameraSphereCast));
            var rayReplacement = AccessTools.Method(
                typeof(GameCameraPatch),
                nameof(NativeCameraRaycast));

            foreach (var instruction in instructions)
            {
                if (instruction.Calls(sphereCast))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = sphereReplacement;
                }
                else if (instruction.Calls(raycast))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = rayReplacement;
                }

                yield return instruction;
            }
        }

        public static bool NativeCameraSphereCast(
            Vector3 origin,
            float radius,
            Vector3 direction,
            out RaycastHit hit,
            float distance,
            int mask)
        {
            // The physics result and the hit are returned unchanged. The probe is only marked for
            // debug when the query is local and cylinder collision is off.
            var result = Physics.SphereCast(
                origin,
                radius,
                direction,
                out hit,
                distance,
                mask);
            if (IsLocalCameraQueryActive() && !Plugin.CameraCylinderCollisionEnabled)
            {
                Plugin.Controller?.MarkNativeCameraCollisionProbe(
                    origin,
                    direction,
                    radius,
                    distance,
                    result,
                    hit);
            }
            return result;
        }

        public static bool NativeCameraRaycast(
            Vector3 origin,
            Vector3 direction,
            out RaycastHit hit,
            float distance,
            int mask)
        {
            var result = Physics.Raycast(origin, direction, out hit, distance, mask);
            if (IsLocalCameraQueryActive() && !Plugin.CameraCylinderCollisionEnabled)
            {
                // Raycasts are marked with a radius of 0 so the debug view draws them as lines.
                Plugin.Controller?.MarkNativeCameraCollisionProbe(
                    origin,
                    direction,
                    0f,
                    distance,
                    result,
                    hit);
            }
            return result;
        }
    }
}
