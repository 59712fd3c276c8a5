/*
 * Hooks a trajectory-preview renderer that is loaded separately and found by type name across the
 * loaded assemblies, so that its predicted arrow path matches the live shot. TryInstall has to
 * succeed first, and it retries at most once per RetryInterval. It finds ResolveLaunch and
 * Simulate by their exact parameter shapes and attaches a Harmony postfix to the first and, when
 * Simulate matched, a prefix to the second. The postfix rescales the preview launch speed by
 * comparing the player's live attack with the item's template attack, and it adjusts gravity and
 * lifetime from a passive-tree arrow-range stat. Reflection handles and the stat value live in
 * static fields with time-based refresh, and the first error in either hook is logged once and
 * later ones silently.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CameraCull;

internal static class BowTrajectoryCompatibility
{
    private const int PathArrowRangeStatId = 150; // PassiveTree.Stat.ArrowRange.
    /// <summary>
    /// Seconds between TryInstall scans while the renderer type or its launch method is not yet
    /// found.
    /// </summary>
    private const float RetryInterval = 1f;
    /// <summary>
    /// Seconds a read arrow-range value is reused before the stat set is queried again.
    /// </summary>
    private const float PathStatRefreshInterval = 0.15f;
    /// <summary>
    /// Seconds to wait before retrying stat-accessor resolution after it failed or was dropped.
    /// </summary>
    private const float PathStatResolveRetryInterval = 5f;
    private static bool installed;
    private static float nextInstallAttempt;
    private static MethodInfo findAmmoMethod;
    private static MethodInfo betterArcheryAppliesTo;
    /// <summary>
    /// The AppliesTo result is cached per player object for 0.25 seconds, see
    /// IsBetterArcheryLaunch.
    /// </summary>
    private static object betterArcheryCachedPlayer;
    private static bool betterArcheryCachedResult;
    private static float nextBetterArcheryCheck;
    private static FieldInfo playerCurrentAttack;
    private static FieldInfo itemShared;
    private static FieldInfo sharedAttack;
    private static FieldInfo attackProjectileVelocity;
    private static FieldInfo attackProjectileVelocityMin;
    private static FieldInfo attackDrawVelocityCurve;
    private static FieldInfo attackProjectile;
    private static MethodInfo attackGetWeapon;
    private static float nextPathStatRead;
    private static float nextPathStatResolveAttempt;
    private static float cachedPathArrowRange;
    private static bool pathStatResolved;
    private static MethodInfo pathStatSetGetter;
    private static MethodInfo pathStatGet;
    private static object pathArrowRangeStat;
    private static Type pathStatSetType;
    /// <summary>
    /// Player object whose type was last used to look up the attack fields; a different player
    /// object forces EnsureAttackReflection to look them all up again.
    /// </summary>
    private static object cachedPlayer;
    private static bool compatibilityErrorReported;
    private static bool idleRendererWarmed;

    /// <summary>
    /// Runs the same lookups the hooks use so that their caches are filled before a shot. It does
    /// nothing until TryInstall has succeeded, and any exception is discarded.
    /// </summary>
    internal static void WarmPlayerMetadata(object player, object weapon)
    {
        if (!installed || player == null)
            return;
        try
        {
            if (weapon != null)
                EnsureAttackReflection(player, weapon);
            IsBetterArcheryLaunch(player);
            TryGetPathArrowRange(out _);
            WarmIdleRenderer();
        }
        catch { }
    }

    /// <summary>
    /// Needs a live renderer instance in the scene. The early returns leave idleRendererWarmed
    /// false, so the next call tries again. Only reaching the end of the try block marks the
    /// renderer as warmed.
    /// </summary>
    internal static void WarmIdleRenderer()
    {
        if (!installed || idleRendererWarmed)
            return;
        var rendererType = FindLoadedType("BowTrajectory.TrajectoryRenderer");
        if (rendererType == null)
            return;
        if (UnityEngine.Object.FindAnyObjectByType(rendererType) is not Component instance) return;
        try
        {
            var pointsField = rendererType.GetField("_points", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var maxPointsEntry = CameraRuntimeAccess.Read(
                FindLoadedType("BowTrajectory.BowTrajectoryPlugin")?.GetField("MaxPoints", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic),
                null) as ConfigEntry<int>;
            // The buffer is resized only when the config value lies in 2..65536 and the field
            // really holds a Vector3 array.
            if (pointsField?.FieldType == typeof(Vector3[]) && maxPointsEntry != null && maxPointsEntry.Value >= 2 && maxPointsEntry.Value <= 65536)
            {
                // Example: with MaxPoints at 512 and a null or 256-element _points, a new
                // 512-element array is stored; an existing 512-element array is kept.
                if (pointsField.GetValue(instance) is not Vector3[] points || points.Length != maxPointsEntry.Value)
                {
                    points = new Vector3[maxPointsEntry.Value];
                    pointsField.SetValue(instance, points);
                }
            }
            foreach (var method in rendererType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Inherited methods are skipped, and so are open generic ones, because
                // PrepareMethod cannot compile those without type arguments.
                if (method.ContainsGenericParameters || method.DeclaringType != rendererType)
                    continue;
                if (method.Name == "ResolveLaunch" || method.Name == "Simulate" || method.Name == "FindAmmo" || method.Name == "IsAimingForPreview")
                {
                    try { RuntimeHelpers.PrepareMethod(method.MethodHandle); }
                    catch { }
                }
            }
            idleRendererWarmed = true;
        }
        catch { }
    }

    /// <summary>
    /// Returns true once installed and false while throttled, while the renderer type is missing or
    /// while ResolveLaunch is not matched, so callers can keep calling it every frame.
    /// </summary>
    internal static bool TryInstall(Harmony harmony)
    {
        if (installed)
            return true;
        if (harmony == null || Time.unscaledTime < nextInstallAttempt)
            return false;
        // The next attempt is stamped before the scan, so a failed scan also waits: a failure at
        // t=10.2 allows the next try at 11.2.
        nextInstallAttempt = Time.unscaledTime + RetryInterval;

        var rendererType = FindLoadedType("BowTrajectory.TrajectoryRenderer");
        if (rendererType == null)
            return false;

        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        MethodInfo resolveLaunch = null;
        foreach (var method in rendererType.GetMethods(flags))
        {
            if (method.Name != "ResolveLaunch" || method.ReturnType != typeof(bool))
                continue;
            var parameters = method.GetParameters();
            // Types are matched by name for Player and ItemData, so no compile-time reference is
            // needed. Slots 6, 7 and 9 must be float by-ref because the postfix writes them
            // through __6, __7 and __9.
            if (parameters.Length == 10 && parameters[0].ParameterType.Name == "Player" &&
                parameters[1].ParameterType.Name == "ItemData" && parameters[2].ParameterType == typeof(bool) &&
                parameters[3].ParameterType == typeof(float) && parameters[6].ParameterType == typeof(float).MakeByRefType() &&
                parameters[7].ParameterType == typeof(float).MakeByRefType() && parameters[9].ParameterType == typeof(float).MakeByRefType())
            {
                resolveLaunch = method;
                break;
            }
        }
        // Nothing is patched here and installed stays false, so the scan repeats after the next
        // interval.
        if (resolveLaunch == null)
        {
            Plugin.Debug("Bow Trajectory was found, but its launch method signature is not recognized; trajectory compatibility was left off.");
            return false;
        }

        MethodInfo simulate = null;
        foreach (var method in rendererType.GetMethods(flags))
        {
            if (method.Name != "Simulate" || method.ReturnType != typeof(void))
                continue;
            var parameters = method.GetParameters();
            if (parameters.Length == 7 && parameters[0].ParameterType.Name == "Player" &&
                parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Vector3) &&
                parameters[3].ParameterType == typeof(float) && parameters[4].ParameterType == typeof(float) &&
                parameters[5].ParameterType == typeof(float) && parameters[6].ParameterType == typeof(float))
            {
                simulate = method;
                break;
            }
        }

        var parameterInfo = resolveLaunch.GetParameters();
        // FindAmmo is looked up with exactly the Player and ItemData types taken from
        // ResolveLaunch. It may be null, and FindAmmo below then returns null.
        findAmmoMethod = rendererType.GetMethod("FindAmmo", flags, null, new[] { parameterInfo[0].ParameterType, parameterInfo[1].ParameterType }, null);
        // When this lookup yields null, IsBetterArcheryLaunch always answers false and live attack
        // speed is always applied.
        betterArcheryAppliesTo = AccessTools.Method(
            FindLoadedType("BowTrajectory.BetterArcheryCompat"), "AppliesTo", new[] { parameterInfo[0].ParameterType });

        var resultPostfix = AccessTools.Method(typeof(BowTrajectoryCompatibility), nameof(PostfixResolveLaunch));
        harmony.Patch(resolveLaunch, postfix: new HarmonyMethod(resultPostfix));

        if (simulate != null)
        {
            var simulatePrefix = new HarmonyMethod(AccessTools.Method(typeof(BowTrajectoryCompatibility), nameof(PrefixSimulate)))
            {
                // Harmony runs higher priorities first, so -2 places this prefix after prefixes
                // marked Priority.Last and lets it see the direction they leave.
                priority = -2
            };
            harmony.Patch(simulate, prefix: simulatePrefix);
            Plugin.Debug("Bow Trajectory preview follows the selected Better Archery/Immersive Camera aim method and keeps the live projectile physics.");
        }
        else
            Plugin.Debug("Bow Trajectory launch resolution is recognized, but its simulation signature is not; preview retargeting is unavailable.");

        // Installation counts as done even without the Simulate prefix; the launch postfix alone
        // is enough.
        installed = true;
        Plugin.Debug("Bow Trajectory compatibility enabled: preview launch speed and Path of Valheiman arrow range follow the live shot values.");
        return true;
    }

    /// <summary>
    /// Returns the first match in assembly load order. Assemblies that throw from GetType are
    /// skipped rather than ending the search.
    /// </summary>
    private static Type FindLoadedType(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                    return type;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Harmony binds __0..__9 by position: player, weapon, the bool flag, draw progress, launch
    /// speed, and the two values passed on as gravity and lifetime. It acts only when the original
    /// returned true. The speed swap is skipped when the AppliesTo check claims the launch, but the
    /// range adjustment still runs.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void PostfixResolveLaunch(bool __result, object __0, object __1, bool __2, float __3, ref float __6, ref float __7, ref float __9)
    {
        if (!__result || !Plugin.BowTrajectoryCompatibilityEnabled || __0 == null || __1 == null)
            return;
        try
        {
            if (!IsBetterArcheryLaunch(__0))
                ApplyLiveAttackSpeed(__0, __1, __2, __3, ref __6);
            if (TryGetPathArrowRange(out var pathRange))
                ApplyPathArrowRange(ref __7, ref __9, pathRange);
        }
        catch (Exception ex)
        {
            if (!compatibilityErrorReported)
            {
                compatibilityErrorReported = true;
                Plugin.Debug($"Bow Trajectory compatibility skipped an update after an optional reflection error: {ex.GetType().Name}.");
            }
        }
    }

    /// <summary>
    /// Lets the controller rewrite the __2 vector in place before the original simulation reads it.
    /// Errors share the single compatibilityErrorReported flag with the launch postfix.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void PrefixSimulate(object __0, Vector3 __1, ref Vector3 __2, float __3, float __4, float __5, float __6)
    {
        if (!Plugin.BowTrajectoryCompatibilityEnabled || Plugin.Controller == null || __0 == null)
            return;
        try
        {
            Plugin.Controller.TryAdjustBowTrajectoryPreviewDirection(__0, __1, __3, __4, __5, __6, ref __2);
        }
        catch (Exception ex)
        {
            if (!compatibilityErrorReported)
            {
                compatibilityErrorReported = true;
                Plugin.Debug($"Bow Trajectory preview retargeting skipped after an optional API error: {ex.GetType().Name}.");
            }
        }
    }

    /// <summary>
    /// Compares the player's current attack with the weapon's shared template attack. It gives up
    /// unless the current attack's GetWeapon returns this exact weapon object.
    /// </summary>
    private static void ApplyLiveAttackSpeed(object player, object weapon, bool isBow, float drawProgress, ref float previewSpeed)
    {
        EnsureAttackReflection(player, weapon);
        if (playerCurrentAttack == null || itemShared == null || sharedAttack == null || attackProjectileVelocity == null || attackGetWeapon == null)
            return;
        var bowAttack = CameraRuntimeAccess.Read(playerCurrentAttack, player);
        var bowShared = CameraRuntimeAccess.Read(itemShared, weapon);
        var bowAttackTemplate = bowShared != null ? CameraRuntimeAccess.Read(sharedAttack, bowShared) : null;
        if (bowAttack == null || bowAttackTemplate == null) return;
        if (!ReferenceEquals(CameraRuntimeAccess.Call(attackGetWeapon, bowAttack), weapon)) return;

        var fullLaunch = ReadFloat(attackProjectileVelocity, bowAttack);
        var templateFullLaunch = ReadFloat(attackProjectileVelocity, bowAttackTemplate);
        var fullMinimum = attackProjectileVelocityMin != null ? ReadFloat(attackProjectileVelocityMin, bowAttack) : fullLaunch;
        var templateFullMinimum = attackProjectileVelocityMin != null ? ReadFloat(attackProjectileVelocityMin, bowAttackTemplate) : templateFullLaunch;
        // When neither full nor minimum velocity differs from the template, the preview already
        // matches the live shot and is left alone.
        if (fullLaunch == templateFullLaunch && fullMinimum == templateFullMinimum)
            return;

        var baseBowVelocity = templateFullLaunch;
        var liveBowVelocity = fullLaunch;
        if (isBow)
        {
            // A draw-speed mod stores its custom curve on the ATTACK instance.
            // Live Bow Trajectory evaluates only ammo.m_attack.m_drawVelocityCurve.
            var templateDrawCurve = ReadCurve(attackDrawVelocityCurve, bowAttackTemplate);
            var attackDrawCurve = ReadCurve(attackDrawVelocityCurve, bowAttack);
            // Ammo with a projectile supplies its own curve, which is then used for both the base
            // and the live value, so only the velocity endpoints differ. Without such ammo, the
            // live attack's curve is compared with the template's curve.
            var ammoAttack = GetValidAmmoAttack(FindAmmo(player, weapon));
            if (ammoAttack != null)
            {
                var ammoDrawCurve = ReadCurve(attackDrawVelocityCurve, ammoAttack);
                if (ammoDrawCurve != null)
                    templateDrawCurve = ammoDrawCurve;
            }

            var templateDrawValue = EvaluateDrawCurve(templateDrawCurve, drawProgress);
            var liveDrawValue = ammoAttack == null ? EvaluateDrawCurve(attackDrawCurve, drawProgress) : templateDrawValue;
            // Example: template min 2 and full 50 at curve value 0.5 gives 26; live min 2 and full
            // 60 at the same value gives 31.
            baseBowVelocity = Mathf.Lerp(templateFullMinimum, templateFullLaunch, templateDrawValue);
            liveBowVelocity = Mathf.Lerp(fullMinimum, fullLaunch, liveDrawValue);
        }

        // The helper turns the preview speed from the template-based bow velocity into the live
        // one.
        var correctedSpeed = BowTrajectoryMath.ReplaceBowVelocityContribution(previewSpeed, baseBowVelocity, liveBowVelocity);
        // A NaN, infinite or non-positive result leaves the original preview speed in place.
        if (float.IsNaN(correctedSpeed) || float.IsInfinity(correctedSpeed) || correctedSpeed <= 0f)
            return;
        previewSpeed = correctedSpeed;
    }

    private static object FindAmmo(object player, object weapon)
    {
        if (findAmmoMethod == null)
            return null;
        try
        {
            // FindAmmo is invoked as static, with a null instance. Any failure reads as "no ammo".
            return CameraRuntimeAccess.Call(findAmmoMethod, null, player, weapon);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Ammo counts only when its shared attack template has a non-null m_attackProjectile;
    /// otherwise null is returned and the bow's own curves are used.
    /// </summary>
    private static object GetValidAmmoAttack(object ammo)
    {
        if (ammo == null || itemShared == null || sharedAttack == null || attackProjectile == null)
            return null;
        try
        {
            var ammoShared = CameraRuntimeAccess.Read(itemShared, ammo);
            var ammoAttackTemplate = ammoShared != null ? CameraRuntimeAccess.Read(sharedAttack, ammoShared) : null;
            return ammoAttackTemplate != null && CameraRuntimeAccess.Read(attackProjectile, ammoAttackTemplate) != null ? ammoAttackTemplate : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or keyless curve maps progress linearly, so 0.4 stays 0.4.
    /// </summary>
    private static float EvaluateDrawCurve(AnimationCurve curve, float drawProgress)
    {
        return curve == null || curve.length <= 0 ? drawProgress : curve.Evaluate(drawProgress);
    }

    private static AnimationCurve ReadCurve(FieldInfo field, object attack)
    {
        if (field == null || attack == null)
            return null;
        try
        {
            return CameraRuntimeAccess.Read(field, attack) as AnimationCurve;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Failed reads give 0. When both the live and the template read fail, both are 0 and
    /// ApplyLiveAttackSpeed exits at its equality check.
    /// </summary>
    private static float ReadFloat(FieldInfo field, object instance)
    {
        try { return CameraRuntimeAccess.ReadFloat(field, instance, 0f); }
        catch { return 0f; }
    }

    /// <summary>
    /// The cache is keyed on the player object alone, so later calls with the same player reuse
    /// handles taken from the weapon type seen when the player last changed. The weapon must be
    /// non-null because GetType is called on it.
    /// </summary>
    private static void EnsureAttackReflection(object player, object weapon)
    {
        var playerType = player.GetType();
        var weaponType = weapon.GetType();
        if (ReferenceEquals(cachedPlayer, player) && playerCurrentAttack != null && itemShared != null)
            return;
        cachedPlayer = player;
        playerCurrentAttack = AccessTools.Field(playerType, "m_currentAttack");
        itemShared = AccessTools.Field(weaponType, "m_shared");
        var sharedDataType = itemShared?.FieldType;
        sharedAttack = sharedDataType != null ? AccessTools.Field(sharedDataType, "m_attack") : null;
        // The attack handles come from the declared type of the shared m_attack field, and the
        // same handles are then used on the player's m_currentAttack.
        var attackTemplateType = sharedAttack?.FieldType;
        if (attackTemplateType != null)
        {
            attackProjectileVelocity = AccessTools.Field(attackTemplateType, "m_projectileVel");
            attackProjectileVelocityMin = AccessTools.Field(attackTemplateType, "m_projectileVelMin");
            attackDrawVelocityCurve = AccessTools.Field(attackTemplateType, "m_drawVelocityCurve");
            attackProjectile = AccessTools.Field(attackTemplateType, "m_attackProjectile");
            attackGetWeapon = AccessTools.Method(attackTemplateType, "GetWeapon");
        }
    }

    /// <summary>
    /// A player different from the cached one, or an expired 0.25-second window, triggers a fresh
    /// static AppliesTo call. A throw is cached as false.
    /// </summary>
    private static bool IsBetterArcheryLaunch(object player)
    {
        if (betterArcheryAppliesTo == null)
            return false;
        if (ReferenceEquals(player, betterArcheryCachedPlayer) && Time.unscaledTime < nextBetterArcheryCheck)
            return betterArcheryCachedResult;
        betterArcheryCachedPlayer = player;
        nextBetterArcheryCheck = Time.unscaledTime + 0.25f;
        try { betterArcheryCachedResult = (bool)CameraRuntimeAccess.Call(betterArcheryAppliesTo, null, player); }
        catch { betterArcheryCachedResult = false; }
        return betterArcheryCachedResult;
    }

    /// <summary>
    /// Re-reads the stat at most every PathStatRefreshInterval and retries resolution at most every
    /// PathStatResolveRetryInterval. The value is capped at 1 and reported only when positive: a
    /// read of 1.3 becomes 1, and 0 returns false.
    /// </summary>
    private static bool TryGetPathArrowRange(out float range)
    {
        if (Time.unscaledTime >= nextPathStatRead)
        {
            nextPathStatRead = Time.unscaledTime + PathStatRefreshInterval;
            if (!pathStatResolved && Time.unscaledTime >= nextPathStatResolveAttempt)
            {
                nextPathStatResolveAttempt = Time.unscaledTime + PathStatResolveRetryInterval;
                pathStatResolved = ResolvePathStatAccessor();
            }
            // The cached value is reset before the read, so a null stat set or a missing Get
            // method also reports no range until the next refresh.
            cachedPathArrowRange = 0f;
            if (pathStatResolved)
            {
                try
                {
                    var statSet = CameraRuntimeAccess.Call(pathStatSetGetter, null);
                    if (statSet != null)
                    {
                        var setType = statSet.GetType();
                        // Get is looked up again whenever the stat-set object's runtime type
                        // changes, with the enum value's type as its parameter.
                        if (pathStatGet == null || pathStatSetType != setType)
                        {
                            pathStatSetType = setType;
                            pathStatGet = AccessTools.Method(setType, "Get", new[] { pathArrowRangeStat.GetType() });
                        }
                        if (pathStatGet != null)
                            cachedPathArrowRange = Mathf.Min(1f, Convert.ToSingle(CameraRuntimeAccess.Call(pathStatGet, statSet, pathArrowRangeStat)));
                    }
                }
                catch
                {
                    // Dropping resolution sends the next refresh back through
                    // ResolvePathStatAccessor once its retry time has passed.
                    pathStatResolved = false;
                    cachedPathArrowRange = 0f;
                }
            }
        }
        range = cachedPathArrowRange;
        return range > 0f;
    }

    /// <summary>
    /// Lets other callers apply the same range adjustment to their own gravity and lifetime values,
    /// using the shared cached stat.
    /// </summary>
    internal static void ApplyLivePathArrowRange(ref float gravity, ref float lifetime)
    {
        if (!TryGetPathArrowRange(out var range))
            return;
        ApplyPathArrowRange(ref gravity, ref lifetime, range);
    }

    /// <summary>
    /// Fails unless both types are loaded, Stat is an enum and the static get_S getter exists. On
    /// success the boxed enum value is built from PathArrowRangeStatId.
    /// </summary>
    private static bool ResolvePathStatAccessor()
    {
        var tamingHunting = FindLoadedType("PassiveTree.TamingHunting");
        var statType = FindLoadedType("PassiveTree.Stat");
        if (tamingHunting == null || statType == null || !statType.IsEnum)
            return false;
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        pathStatSetGetter = tamingHunting.GetMethod("get_S", flags, null, Type.EmptyTypes, null);
        if (pathStatSetGetter == null)
            return false;
        pathArrowRangeStat = Enum.ToObject(statType, PathArrowRangeStatId);
        return true;
    }

    private static void ApplyPathArrowRange(ref float gravity, ref float ttl, float range)
    {
        BowTrajectoryMath.ApplyPathArrowRange(ref gravity, ref ttl, range);
    }
}
