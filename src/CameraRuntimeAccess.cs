/*
 * Reads fields, properties and parameterless methods, calls methods with one or two arguments, and
 * reads or writes float fields through delegates built once per member and kept in static
 * dictionaries. Each builder emits a DynamicMethod whose IL casts or unboxes the receiver for
 * instance members, loads or calls the member, and boxes value results where the delegate returns
 * object. If emitting or delegate creation throws, the builder returns a reflection-based delegate
 * instead. Read and the zero-argument Call share one builder, so Warm can register a single
 * delegate in both caches, while TryValue and ReadFloat keep typed caches that return exact-type
 * values unboxed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CameraCull
{
    // Member lookups are compiled once into cached delegates; when emitting fails, plain reflection
    // is used instead. Static and instance members use the original invocation semantics.
    internal static class CameraRuntimeAccess
    {
        /// <summary>
        /// This cache is keyed by field, property or method, and its delegates take the instance as
        /// object, which they ignore for static members.
        /// </summary>
        private static readonly Dictionary<MemberInfo, Func<object, object>> readers = new Dictionary<MemberInfo, Func<object, object>>();
        private static readonly Dictionary<FieldInfo, Func<object, float>> floats = new Dictionary<FieldInfo, Func<object, float>>();
        private static readonly Dictionary<FieldInfo, Action<object, float>> writers = new Dictionary<FieldInfo, Action<object, float>>();
        private static readonly Dictionary<MethodInfo, Func<object, object>> calls = new Dictionary<MethodInfo, Func<object, object>>();
        /// <summary>
        /// The delegate always takes three objects and ignores the argument slots the method does
        /// not use.
        /// </summary>
        private static readonly Dictionary<MethodInfo, Func<object, object, object, object>> argumentCalls = new Dictionary<MethodInfo, Func<object, object, object, object>>();

        // Value readers retain the field's static type, so the value does not pass through a box.
        private static class Values<T> where T : struct
        {
            /// <summary>
            /// Each value type T gets its own dictionary, because every generic instantiation of
            /// this nested class has its own static field.
            /// </summary>
            internal static readonly Dictionary<MemberInfo, Func<object, T>> Readers = new Dictionary<MemberInfo, Func<object, T>>();
        }

        // Members of exactly type T use a cached typed reader; any other member is read boxed and
        // accepted only when the value is a T.
        internal static bool TryValue<T>(MemberInfo member, object instance, out T value) where T : struct
        {
            value = default(T);
            if (member == null) return false;

            // This is a field's type, or the return type of a method or property getter, and it is
            // null when the member is none of these.
            Type memberType = (member as FieldInfo)?.FieldType ?? (member as MethodInfo ?? (member as PropertyInfo)?.GetGetMethod(true))?.ReturnType;
            if (memberType != typeof(T))
            {
                // A type mismatch takes the boxed path, so an int field read as float yields false
                // rather than a converted value.
                object boxed = Read(member, instance);
                if (!(boxed is T typed)) return false;
                value = typed;
                return true;
            }

            // The typed reader is built on first use and then reused for this member and T.
            if (!Values<T>.Readers.TryGetValue(member, out Func<object, T> read))
                Values<T>.Readers.Add(member, read = CreateValueReader<T>(member));

            value = read(instance);
            return true;
        }

        // Exact typed access avoids boxing. The fallback remains the plain reflection read.
        private static Func<object, T> CreateValueReader<T>(MemberInfo member) where T : struct
        {
            try
            {
                FieldInfo field = member as FieldInfo;
                MethodInfo getter = member as MethodInfo ?? (member as PropertyInfo)?.GetGetMethod(true);
                // Passing true for skipVisibility, with this owner type, lets the IL reach private
                // members of other types.
                DynamicMethod method = new DynamicMethod("CameraValue_" + member.Name, typeof(T), new[] { typeof(object) }, typeof(CameraRuntimeAccess), true);
                ILGenerator il = method.GetILGenerator();
                // Static members need no receiver, so argument 0 is ignored for them.
                if (!(field?.IsStatic ?? getter.IsStatic))
                {
                    il.Emit(OpCodes.Ldarg_0);
                    // Unbox yields a pointer into the boxed struct, so the load or call works on
                    // the boxed instance itself; a reference receiver of the wrong type fails the
                    // cast with InvalidCastException.
                    il.Emit(member.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, member.DeclaringType);
                }
                // Fields are loaded directly, and getters use call or callvirt by the same rule as
                // the argument calls.
                if (field != null) il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, field);
                else il.Emit(getter.IsStatic || !getter.IsVirtual || getter.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, getter);
                il.Emit(OpCodes.Ret);
                return (Func<object, T>)method.CreateDelegate(typeof(Func<object, T>));
            }
            catch
            {
                // The fallback unboxes the reflection result to T.
                return obj => (T)Read(member, obj);
            }
        }

        // Fields and supported zero-argument methods resolve identically. The member's
        // static/instance distinction and declaring receiver type are captured when the delegate is
        // created, so callers keep the same invocation target as the original reflection lookup.
        internal static object Read(MemberInfo member, object instance)
        {
            // A null member reads as null without touching the cache.
            if (member == null) return null;
            if (!readers.TryGetValue(member, out Func<object, object> read))
                readers.Add(member, read = CreateReader(member));
            return read(instance);
        }

        internal static float Number(MemberInfo member, object instance)
        {
            FieldInfo field = member as FieldInfo;
            // Float fields take the unboxed path; other values are converted from their boxed
            // form, so an int 3 becomes 3f and a null result becomes 0.
            if (field != null && field.FieldType == typeof(float))
            {
                // Use the typed float-field cache directly for this case.
                return ReadFloat(field, instance, 0f);
            }

            // Other members are converted from the boxed value.
            return Convert.ToSingle(Read(member, instance));
        }

        internal static object Call(MethodInfo method, object instance)
        {
            if (method == null) return null;
            if (!calls.TryGetValue(method, out Func<object, object> call))
                calls.Add(method, call = CreateZeroCall(method));
            return call(instance);
        }

        // A zero-argument method already has the same cached receiver/return contract as a field
        // read. Parameterized methods retain their reflection call exactly.
        private static Func<object, object> CreateZeroCall(MethodInfo method)
        {
            // Zero-argument methods reuse CreateReader, whose IL also turns a void result into
            // null.
            return method.GetParameters().Length == 0 ? CreateReader(method) : obj => method.Invoke(obj, null);
        }

        // Methods with one or two arguments are compiled on the first call; the instance receiver is
        // used only for instance methods and the arguments are passed in declaration order.
        internal static object Call(MethodInfo method, object instance, object argument, object second = null)
        {
            if (method == null) return null;
            if (!argumentCalls.TryGetValue(method, out Func<object, object, object, object> call))
                argumentCalls.Add(method, call = CreateArgumentCall(method));
            return call(instance, argument, second);
        }

        private static Func<object, object, object, object> CreateArgumentCall(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            try
            {
                // A method with no parameters or more than two, or with any by-ref parameter or
                // return, throws here and falls back to Invoke in the catch.
                if (parameters.Length < 1 || parameters.Length > 2 || method.ReturnType.IsByRef) throw new NotSupportedException();
                foreach (ParameterInfo parameter in parameters) if (parameter.ParameterType.IsByRef) throw new NotSupportedException();

                DynamicMethod generated = new DynamicMethod("CameraCall_" + method.Name, typeof(object), new[] { typeof(object), typeof(object), typeof(object) }, typeof(CameraRuntimeAccess), true);
                ILGenerator il = generated.GetILGenerator();
                if (!method.IsStatic)
                {
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(method.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, method.DeclaringType);
                }
                for (int index = 0; index < parameters.Length; index++)
                {
                    il.Emit(index == 0 ? OpCodes.Ldarg_1 : OpCodes.Ldarg_2);
                    // Unbox.any turns a boxed argument into a value-type parameter, and reference
                    // parameters are cast; for a method taking (int, string), argument one becomes
                    // an int and argument two a string.
                    il.Emit(parameters[index].ParameterType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, parameters[index].ParameterType);
                }
                // Callvirt lets overrides dispatch for virtual methods on reference types; static,
                // non-virtual and struct methods use call, which is the form a struct receiver
                // pointer needs.
                il.Emit(method.IsStatic || !method.IsVirtual || method.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, method);
                // A void result becomes null and value results are boxed, so every call returns
                // object.
                if (method.ReturnType == typeof(void)) il.Emit(OpCodes.Ldnull);
                else if (method.ReturnType.IsValueType) il.Emit(OpCodes.Box, method.ReturnType);
                il.Emit(OpCodes.Ret);
                return (Func<object, object, object, object>)generated.CreateDelegate(typeof(Func<object, object, object, object>));
            }
            catch
            {
                // The fallback passes one argument to a one-parameter method and both arguments
                // otherwise.
                return (obj, first, last) => method.Invoke(obj, parameters.Length == 1 ? new[] { first } : new[] { first, last });
            }
        }

        private static Func<object, object> CreateReader(MemberInfo member)
        {
            try
            {
                FieldInfo field = member as FieldInfo;
                MethodInfo getter = member as MethodInfo ?? (member as PropertyInfo)?.GetGetMethod(true);
                // Anything other than a field or a parameterless getter or method with a
                // non-by-ref return is sent by this throw to the reflection fallback.
                if (field == null && (getter == null || getter.GetParameters().Length != 0 || getter.ReturnType.IsByRef)) throw new NotSupportedException();

                Type type = field?.FieldType ?? getter.ReturnType;
                DynamicMethod method = new DynamicMethod("CameraRead_" + member.Name, typeof(object), new[] { typeof(object) }, typeof(CameraRuntimeAccess), true);
                ILGenerator il = method.GetILGenerator();

                if (!(field?.IsStatic ?? getter.IsStatic))
                {
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(member.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, member.DeclaringType);
                }
                if (field != null)
                    il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, field);
                else
                    il.Emit(getter.IsStatic || !getter.IsVirtual || getter.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, getter);

                if (type == typeof(void)) il.Emit(OpCodes.Ldnull);
                else if (type.IsValueType) il.Emit(OpCodes.Box, type);
                il.Emit(OpCodes.Ret);
                return (Func<object, object>)method.CreateDelegate(typeof(Func<object, object>));
            }
            catch
            {
                // The fallback chooses by member kind, and a member that is none of the three
                // always reads as null.
                FieldInfo field = member as FieldInfo;
                if (field != null) return obj => field.GetValue(obj);
                PropertyInfo property = member as PropertyInfo;
                if (property != null) return obj => property.GetValue(obj, null);
                MethodInfo method = member as MethodInfo;
                return method != null ? (Func<object, object>)(obj => method.Invoke(obj, null)) : obj => null;
            }
        }

        // Float fields are read through a cached typed delegate; other field types are read boxed
        // and fall back when the value is not a float.
        internal static float ReadFloat(FieldInfo field, object instance, float fallback)
        {
            if (field == null) return fallback;
            // Non-float fields bypass the cache, and the boxed value counts only when it really is
            // a float, so a double field returns the fallback.
            if (field.FieldType != typeof(float))
                return field.GetValue(instance) is float boxed ? boxed : fallback;
            if (!floats.TryGetValue(field, out Func<object, float> read))
                floats.Add(field, read = CreateFloatReader(field));
            return read(instance);
        }

        private static Func<object, float> CreateFloatReader(FieldInfo field)
        {
            try
            {
                DynamicMethod method = new DynamicMethod("CameraFloat_" + field.Name, typeof(float), new[] { typeof(object) }, typeof(CameraRuntimeAccess), true);
                ILGenerator il = method.GetILGenerator();
                // The receiver is cast to the declaring type, or unboxed for a value type. Static fields need no receiver.
                if (!field.IsStatic)
                {
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(field.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, field.DeclaringType);
                }
                il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, field);
                il.Emit(OpCodes.Ret);
                return (Func<object, float>)method.CreateDelegate(typeof(Func<object, float>));
            }
            catch
            {
                // The fallback unboxes the reflection value as a float.
                return obj => (float)field.GetValue(obj);
            }
        }

        internal static void WriteFloat(FieldInfo field, object instance, float value)
        {
            if (field == null) return;
            // Non-float fields go straight to reflection SetValue, uncached and without the
            // equality check.
            if (field.FieldType != typeof(float)) { field.SetValue(instance, value); return; }
            // The writer is cached before the comparison; because NaN equals nothing, a field
            // currently holding NaN is always rewritten.
            if (!writers.TryGetValue(field, out Action<object, float> write))
                writers.Add(field, write = CreateFloatWriter(field));

            // Skip the store when the current value is already equal.
            if (ReadFloat(field, instance, float.NaN) != value) write(instance, value);
        }

        private static Action<object, float> CreateFloatWriter(FieldInfo field)
        {
            try
            {
                DynamicMethod method = new DynamicMethod("CameraWrite_" + field.Name, typeof(void), new[] { typeof(object), typeof(float) }, typeof(CameraRuntimeAccess), true);
                ILGenerator il = method.GetILGenerator();
                if (!field.IsStatic)
                {
                    il.Emit(OpCodes.Ldarg_0);
                    // For a struct declaring type, the store lands in the boxed instance that was
                    // passed in.
                    il.Emit(field.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, field.DeclaringType);
                }
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(field.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, field);
                il.Emit(OpCodes.Ret);
                return (Action<object, float>)method.CreateDelegate(typeof(Action<object, float>));
            }
            catch
            {
                return (obj, number) => field.SetValue(obj, number);
            }
        }

        internal static void Warm(MemberInfo member)
        {
            if (member == null) return;
            // The read delegate is prebuilt for fields, properties and parameterless methods;
            // methods with parameters get nothing here and are compiled on their first Call.
            if (!(member is MethodInfo method) || method.GetParameters().Length == 0)
                if (!readers.ContainsKey(member)) readers.Add(member, CreateReader(member));
            // The zero-argument call cache receives the same delegate object as the reader cache,
            // which is what CreateZeroCall would build.
            if (member is MethodInfo zeroMethod && zeroMethod.GetParameters().Length == 0 && !calls.ContainsKey(zeroMethod)) calls.Add(zeroMethod, readers[member]);
            if (member is FieldInfo field && field.FieldType == typeof(float))
            {
                if (!floats.ContainsKey(field)) floats.Add(field, CreateFloatReader(field));
                // Read-only and const fields get a reader but no writer.
                if (!field.IsInitOnly && !field.IsLiteral && !writers.ContainsKey(field)) writers.Add(field, CreateFloatWriter(field));
            }
        }
    }
}
