/*
 * Builds typed delegates from reflected fields, properties and methods, checking each member's
 * shape first so that a changed game type fails at setup rather than at call time. Mismatches
 * throw InvalidOperationException, and null inputs throw ArgumentNullException. Instance methods
 * become open delegates through MethodInfo.CreateDelegate. Field, property and method access is
 * compiled into DynamicMethods associated with this module with skipVisibility, so non-public
 * members can be reached without per-call reflection. Struct getters take the struct by value and
 * load the field through its address; object-based wrappers take a UnityEngine.Object and cast it
 * to the declaring type before calling.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

/// <summary>Reflection-to-delegate conversions in one place: a delegate is built only after the structural check passes.</summary>
internal static class ScaleExperimentalEmit
{
    /// <summary>
    /// Accepts only non-static, fully constructed methods; the delegate is open, so its first
    /// parameter receives the instance, e.g. Action&lt;CharacterAnimations&gt; for a parameterless
    /// instance method, and a signature that does not match TDelegate makes CreateDelegate throw.
    /// </summary>
    internal static TDelegate CreateDelegate<TDelegate>(MethodInfo method) where TDelegate : Delegate
    {
        if (method is null)
        {
            throw new ArgumentNullException(nameof(method));
        }
        if (method.IsStatic || method.ContainsGenericParameters)
        {
            throw new InvalidOperationException(
                "Unexpected method structure: " + method.Name);
        }
        return (TDelegate)method.CreateDelegate(typeof(TDelegate));
    }

    /// <summary>
    /// The field must be declared on TInstance itself, not a base type, and be exactly TValue; the
    /// body is ldarg.0, ldfld, ret, so a null instance raises NullReferenceException when the
    /// getter is called.
    /// </summary>
    internal static Func<TInstance, TValue> CreateFieldGetter<TInstance, TValue>(FieldInfo field)
    {
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }
        if (field.IsStatic || field.DeclaringType != typeof(TInstance) ||
            field.FieldType != typeof(TValue))
        {
            throw new InvalidOperationException(
                "Unexpected field structure: " + field.Name);
        }

        // skipVisibility lets the emitted ldfld read non-public fields.
        var dynamic = new DynamicMethod(
            "PSO_GetField_" + field.Name,
            typeof(TValue),
            new[] { typeof(TInstance) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<TInstance, TValue>)dynamic.CreateDelegate(typeof(Func<TInstance, TValue>));
    }

    /// <summary>
    /// Returns the transform of element 0 of a one-dimensional Component array field, or null when
    /// the array is null, empty, or holds a null reference at index 0.
    /// </summary>
    internal static Func<TInstance, Transform> CreateFirstElementTransformGetter<TInstance>(
        FieldInfo arrayField)
    {
        if (arrayField is null)
        {
            throw new ArgumentNullException(nameof(arrayField));
        }
        if (arrayField.IsStatic || arrayField.DeclaringType != typeof(TInstance))
        {
            throw new InvalidOperationException(
                "Unexpected field owner for " + arrayField.Name);
        }

        var arrayType = arrayField.FieldType;
        if (!arrayType.IsArray || arrayType.GetArrayRank() != 1)
        {
            throw new InvalidOperationException(
                arrayField.Name + " is not a single-rank array");
        }
        // Value-type elements are refused because the IL loads elements with ldelem.ref and tests
        // them against null.
        var componentType = arrayType.GetElementType();
        if (componentType is null || componentType.IsValueType ||
            !typeof(UnityEngine.Component).IsAssignableFrom(componentType))
        {
            throw new InvalidOperationException(
                arrayField.Name + " is not a Component array");
        }

        // The getter is looked up on UnityEngine.Component and invoked with callvirt, so any
        // Component subtype stored in the array works.
        var transformProperty = typeof(UnityEngine.Component).GetProperty(
            "transform", BindingFlags.Instance | BindingFlags.Public);
        var transformGetter = transformProperty != null
            ? transformProperty.GetGetMethod(false)
            : null;
        if (transformProperty == null || transformGetter == null ||
            transformProperty.PropertyType != typeof(UnityEngine.Transform))
        {
            throw new InvalidOperationException("Component.transform structure mismatch");
        }

        var dynamic = new DynamicMethod(
            "PSO_FirstTransform_" + arrayField.Name,
            typeof(UnityEngine.Transform),
            new[] { typeof(TInstance) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        var fail = il.DefineLabel();
        var array = il.DeclareLocal(arrayType);
        var first = il.DeclareLocal(componentType);

        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, arrayField);
        il.Emit(OpCodes.Stloc, array);

        // No elements, or a null first element, both take the fail label.
        il.Emit(OpCodes.Ldloc, array);
        // The null-array branch comes first so ldlen never runs on a null reference.
        il.Emit(OpCodes.Brfalse, fail);
        il.Emit(OpCodes.Ldloc, array);
        // The length is narrowed to int32 and a zero length branches to fail; with length 3, flow
        // continues to load element 0.
        il.Emit(OpCodes.Ldlen);
        il.Emit(OpCodes.Conv_I4);
        il.Emit(OpCodes.Brfalse, fail);
        il.Emit(OpCodes.Ldloc, array);
        il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ldelem_Ref);
        il.Emit(OpCodes.Stloc, first);

        il.Emit(OpCodes.Ldloc, first);
        // This is a plain reference test, not Unity's overloaded equality, so only a true null
        // reference takes the fail path.
        il.Emit(OpCodes.Brfalse, fail);
        il.Emit(OpCodes.Ldloc, first);
        il.Emit(OpCodes.Callvirt, transformGetter);
        il.Emit(OpCodes.Ret);

        // Shared exit for the three failure branches, returning null.
        il.MarkLabel(fail);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Ret);
        return (Func<TInstance, UnityEngine.Transform>)
            dynamic.CreateDelegate(typeof(Func<TInstance, UnityEngine.Transform>));
    }

    /// <summary>
    /// Reads a field from a struct passed by value; a field that is not Vector3 is converted
    /// through the single public static op_Implicit from its own type to Vector3, and having none
    /// or more than one throws.
    /// </summary>
    internal static Func<TStruct, UnityEngine.Vector3> CreateStructVector3FieldGetter<TStruct>(
        FieldInfo field) where TStruct : struct
    {
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }
        if (field.IsStatic || field.DeclaringType != typeof(TStruct))
        {
            throw new InvalidOperationException(
                "Unexpected field owner for " + field.Name);
        }

        MethodInfo conversion = null;
        if (field.FieldType != typeof(UnityEngine.Vector3))
        {
            // Exactly one direct static implicit conversion to Vector3.
            foreach (var method in field.FieldType.GetMethods(
                BindingFlags.Static | BindingFlags.Public))
            {
                if (method.Name != "op_Implicit" ||
                    method.ReturnType != typeof(UnityEngine.Vector3))
                {
                    continue;
                }
                var parameters = method.GetParameters();
                // Only operators declared on the field type that take exactly that type count; an
                // op_Implicit from some other source type is ignored.
                if (parameters.Length == 1 && parameters[0].ParameterType == field.FieldType)
                {
                    if (conversion != null)
                    {
                        throw new InvalidOperationException(
                            "Ambiguous Vector3 conversion for " + field.FieldType.FullName);
                    }
                    conversion = method;
                }
            }
            if (conversion == null)
            {
                throw new InvalidOperationException(
                    field.FieldType.FullName + " has no implicit Vector3 conversion");
            }
        }

        var dynamic = new DynamicMethod(
            "PSO_GetStructV3_" + field.Name,
            typeof(UnityEngine.Vector3),
            new[] { typeof(TStruct) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        // ldarga.s loads the argument's address so ldfld reads the field directly from the
        // by-value struct copy.
        il.Emit(OpCodes.Ldarga_S, (byte)0);
        il.Emit(OpCodes.Ldfld, field);
        if (conversion != null)
        {
            // The conversion operator is static, so it is invoked with call rather than callvirt.
            il.Emit(OpCodes.Call, conversion);
        }
        il.Emit(OpCodes.Ret);
        return (Func<TStruct, UnityEngine.Vector3>)
            dynamic.CreateDelegate(typeof(Func<TStruct, UnityEngine.Vector3>));
    }

    /// <summary>
    /// Same shape as the Vector3 struct getter but with no conversion step: the field must already
    /// be exactly Quaternion.
    /// </summary>
    internal static Func<TStruct, UnityEngine.Quaternion> CreateStructQuaternionFieldGetter<TStruct>(
        FieldInfo field) where TStruct : struct
    {
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }
        if (field.IsStatic || field.DeclaringType != typeof(TStruct) ||
            field.FieldType != typeof(UnityEngine.Quaternion))
        {
            throw new InvalidOperationException(
                "Unexpected field structure: " + field.Name);
        }

        var dynamic = new DynamicMethod(
            "PSO_GetStructQ_" + field.Name,
            typeof(UnityEngine.Quaternion),
            new[] { typeof(TStruct) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarga_S, (byte)0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<TStruct, UnityEngine.Quaternion>)
            dynamic.CreateDelegate(typeof(Func<TStruct, UnityEngine.Quaternion>));
    }

    /// <summary>
    /// Wraps a Vector3 property getter as Func&lt;UnityEngine.Object, Vector3&gt;; castclass throws
    /// InvalidCastException for an object of another type, and a null argument passes the cast but
    /// fails at callvirt with NullReferenceException.
    /// </summary>
    internal static Func<UnityEngine.Object, UnityEngine.Vector3> CreateVector3Getter(
        Type declaringType, PropertyInfo property)
    {
        var getter = RequireGetter(declaringType, property, typeof(UnityEngine.Vector3));
        var dynamic = new DynamicMethod(
            "PSO_GetV3_" + property.Name,
            typeof(UnityEngine.Vector3),
            new[] { typeof(UnityEngine.Object) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, declaringType);
        il.Emit(OpCodes.Callvirt, getter);
        il.Emit(OpCodes.Ret);
        return (Func<UnityEngine.Object, UnityEngine.Vector3>)
            dynamic.CreateDelegate(typeof(Func<UnityEngine.Object, UnityEngine.Vector3>));
    }

    /// <summary>
    /// Quaternion counterpart of CreateVector3Getter, with the same cast and null behaviour.
    /// </summary>
    internal static Func<UnityEngine.Object, UnityEngine.Quaternion> CreateQuaternionGetter(
        Type declaringType, PropertyInfo property)
    {
        var getter = RequireGetter(declaringType, property, typeof(UnityEngine.Quaternion));
        var dynamic = new DynamicMethod(
            "PSO_GetQ_" + property.Name,
            typeof(UnityEngine.Quaternion),
            new[] { typeof(UnityEngine.Object) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, declaringType);
        il.Emit(OpCodes.Callvirt, getter);
        il.Emit(OpCodes.Ret);
        return (Func<UnityEngine.Object, UnityEngine.Quaternion>)
            dynamic.CreateDelegate(typeof(Func<UnityEngine.Object, UnityEngine.Quaternion>));
    }

    /// <summary>
    /// Shared checks for both property wrappers: declared on declaringType itself, exactly the
    /// expected type, no index parameters, a non-static getter of any visibility, and a
    /// UnityEngine.Object owner, since the wrapper's parameter is typed UnityEngine.Object.
    /// </summary>
    private static MethodInfo RequireGetter(
        Type declaringType, PropertyInfo property, Type expected)
    {
        if (declaringType is null)
        {
            throw new ArgumentNullException(nameof(declaringType));
        }
        if (property is null)
        {
            throw new ArgumentNullException(nameof(property));
        }
        if (property.DeclaringType != declaringType || property.PropertyType != expected ||
            property.GetIndexParameters().Length != 0)
        {
            throw new InvalidOperationException(
                "Unexpected property structure: " + property.Name);
        }
        // Passing true accepts non-public getters; the emitted method's skipVisibility allows
        // calling them.
        var getter = property.GetGetMethod(true);
        if (getter == null || getter.IsStatic)
        {
            throw new InvalidOperationException(
                property.Name + " getter is unavailable");
        }
        if (!typeof(UnityEngine.Object).IsAssignableFrom(declaringType))
        {
            throw new InvalidOperationException(
                declaringType.FullName + " is not a UnityEngine.Object");
        }
        return getter;
    }

    /// <summary>
    /// Wraps an instance void method taking (Vector3, enum) as an action whose enum argument is an
    /// int, requiring int as the enum's underlying type so the value can be passed through without
    /// conversion; the cast and null behaviour match the property wrappers.
    /// </summary>
    internal static Action<UnityEngine.Object, UnityEngine.Vector3, int> CreateVector3EnumAction(
        Type declaringType, MethodInfo target)
    {
        if (declaringType is null)
        {
            throw new ArgumentNullException(nameof(declaringType));
        }
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        if (target.DeclaringType != declaringType || target.IsStatic ||
            target.ReturnType != typeof(void) || target.ContainsGenericParameters)
        {
            throw new InvalidOperationException(
                "Unexpected method structure: " + target.Name);
        }
        var parameters = target.GetParameters();
        if (parameters.Length != 2 || parameters[0].ParameterType != typeof(UnityEngine.Vector3) ||
            !parameters[1].ParameterType.IsEnum ||
            Enum.GetUnderlyingType(parameters[1].ParameterType) != typeof(int))
        {
            throw new InvalidOperationException(
                "Unexpected parameter structure: " + target.Name);
        }
        if (!typeof(UnityEngine.Object).IsAssignableFrom(declaringType))
        {
            throw new InvalidOperationException(
                declaringType.FullName + " is not a UnityEngine.Object");
        }

        var dynamic = new DynamicMethod(
            "PSO_CallV3Enum_" + target.Name,
            typeof(void),
            new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Vector3), typeof(int) },
            typeof(ScaleExperimentalEmit).Module,
            skipVisibility: true);
        var il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, declaringType);
        il.Emit(OpCodes.Ldarg_1);
        // The int argument is forwarded unchanged, which fits an int-backed enum parameter without
        // any conversion instruction.
        il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Callvirt, target);
        il.Emit(OpCodes.Ret);
        return (Action<UnityEngine.Object, UnityEngine.Vector3, int>)
            dynamic.CreateDelegate(
                typeof(Action<UnityEngine.Object, UnityEngine.Vector3, int>));
    }
}
