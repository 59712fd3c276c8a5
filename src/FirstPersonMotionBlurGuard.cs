/*
 * Switches off the motion blur of a post-processing behaviour, found by reflection on the target
 * camera, for the time between BeginRender and EndRender, then writes the original enabled value
 * back. BeginRender looks for the behaviour type and component, retrying at most every 5 seconds
 * of unscaled time. It then reads the behaviour's profile and that profile's motionBlur model, and
 * binds compiled delegates to the model's enabled property. It records the original value once and
 * forces it false. EndRender for the same camera restores it, and Reset restores and also forgets
 * the camera, behaviour, profile and model.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CameraCull;

internal sealed class FirstPersonMotionBlurGuard
{
    private Camera camera;
    private Component behaviour;
    private object profile;
    private object model;
    private Type behaviourType;
    private Type enabledType;
    private FieldInfo profileField;
    private FieldInfo motionField;
    private Func<object, bool> readEnabled;
    private Action<object, bool> writeEnabled;
    private bool applied;
    private bool originalEnabled;
    private float nextLookup;

    /// <summary>
    /// True only when this guard captured an original value of true, meaning blur was actually
    /// turned off by it.
    /// </summary>
    internal bool Suppressed => applied && originalEnabled;

    internal void BeginRender(Camera target, bool enabled)
    {
        if (!enabled || !target)
        {
            Reset();
            return;
        }
        // A new camera restores the previous camera's model before tracking starts over.
        if (camera != target)
        {
            Reset();
            camera = target;
        }
        if (!behaviour)
        {
            // Throttles the search: a failed lookup at 10 s blocks retries until 15 s.
            if (Time.unscaledTime < nextLookup) return;
            nextLookup = Time.unscaledTime + 5f;
            // behaviourType survives Reset, so the assembly scan runs only until the type is found
            // once.
            if (behaviourType == null)
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    behaviourType = assembly.GetType(
                        "UnityEngine.PostProcessing.PostProcessingBehaviour", false);
                    if (behaviourType != null) break;
                }
            if (behaviourType == null) return;
            behaviour = target.GetComponent(behaviourType);
            profileField = behaviourType.GetField("profile",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
        if (!behaviour || profileField == null) return;
        var currentProfile = CameraRuntimeAccess.Read(profileField, behaviour);
        // A replaced profile gets its old model restored before the new model is read, so the old
        // model does not stay disabled.
        if (!ReferenceEquals(profile, currentProfile))
        {
            Restore();
            profile = currentProfile;
            motionField = profile?.GetType().GetField("motionBlur",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            model = CameraRuntimeAccess.Read(motionField, profile);
            // Delegates are rebuilt only when the model's type differs from the one last bound.
            if (model != null && enabledType != model.GetType())
                BindEnabled(model.GetType());
        }
        if (model == null || readEnabled == null || writeEnabled == null) return;
        // The original is taken once per cycle, so repeated BeginRender calls without EndRender do
        // not record the forced false as the original.
        if (!applied)
        {
            originalEnabled = readEnabled(model);
            applied = true;
        }
        if (readEnabled(model)) writeEnabled(model, false);
    }

    /// <summary>
    /// Compiles two small methods that cast the object argument to the property's declaring type
    /// and call the getter or setter, with visibility checks skipped so non-public accessors work.
    /// If there is no bool enabled property with both accessors, both delegates stay null and
    /// BeginRender stops before touching the model.
    /// </summary>
    private void BindEnabled(Type type)
    {
        enabledType = type;
        readEnabled = null;
        writeEnabled = null;
        var property = type.GetProperty("enabled",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var get = property?.GetGetMethod(true);
        var set = property?.GetSetMethod(true);
        if (property?.PropertyType != typeof(bool) || get == null || set == null) return;
        var read = new System.Reflection.Emit.DynamicMethod("FirstPersonReadMotionBlur",
            typeof(bool), new[] { typeof(object) }, typeof(FirstPersonMotionBlurGuard), true);
        var readIl = read.GetILGenerator();
        readIl.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        readIl.Emit(System.Reflection.Emit.OpCodes.Castclass, get.DeclaringType);
        readIl.Emit(System.Reflection.Emit.OpCodes.Callvirt, get);
        readIl.Emit(System.Reflection.Emit.OpCodes.Ret);
        readEnabled = (Func<object, bool>)read.CreateDelegate(typeof(Func<object, bool>));
        var write = new System.Reflection.Emit.DynamicMethod("FirstPersonWriteMotionBlur",
            typeof(void), new[] { typeof(object), typeof(bool) },
            typeof(FirstPersonMotionBlurGuard), true);
        var writeIl = write.GetILGenerator();
        writeIl.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        writeIl.Emit(System.Reflection.Emit.OpCodes.Castclass, set.DeclaringType);
        writeIl.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
        writeIl.Emit(System.Reflection.Emit.OpCodes.Callvirt, set);
        writeIl.Emit(System.Reflection.Emit.OpCodes.Ret);
        writeEnabled = (Action<object, bool>)write.CreateDelegate(typeof(Action<object, bool>));
    }

    internal void EndRender(Camera target)
    {
        if (target == camera) Restore();
    }

    private void Restore()
    {
        // Writes only when the value differs, and clears applied in every case so the next
        // BeginRender captures afresh.
        if (applied && model != null && writeEnabled != null &&
            readEnabled(model) != originalEnabled) writeEnabled(model, originalEnabled);
        applied = false;
    }

    internal void Reset()
    {
        Restore();
        camera = null;
        behaviour = null;
        profile = model = null;
        // Zero lets the next BeginRender search immediately instead of waiting out the 5 s
        // throttle.
        nextLookup = 0f;
    }
}
