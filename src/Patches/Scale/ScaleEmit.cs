/*
 * Builds delegates at runtime with DynamicMethod that read instance fields, call property
 * accessors reached through a field, count a collection, or hash a list of nested Unity object
 * references. Each factory first validates the reflected members it is given and throws
 * ArgumentNullException or InvalidOperationException before any IL is emitted, so a mismatch
 * surfaces when the delegate is created rather than when it is called. Every dynamic method is
 * attached to this class's module with visibility checks skipped, which lets the emitted body read
 * private fields and call non-public accessors. Enum properties cross the delegate boundary as
 * plain int values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal static class ScaleEmit
    {
        /// <summary>
        /// The field must be an instance field declared exactly on TInstance, so a field inherited
        /// from a base class is rejected. Because the field type is already assignable to
        /// UnityEngine.Object, the loaded reference is returned with no cast. A null instance
        /// argument makes ldfld throw NullReferenceException.
        /// </summary>
        internal static Func<TInstance, UnityEngine.Object> CreateUnityObjectFieldGetter<TInstance>(FieldInfo field)
        {
            if (field == null) throw new ArgumentNullException("field");
            if (field.IsStatic || field.DeclaringType != typeof(TInstance))
                throw new InvalidOperationException("Unexpected field owner for " + field.Name);
            if (!typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                throw new InvalidOperationException(field.Name + " is not a UnityEngine.Object field");

            // The final true argument skips JIT visibility checks, which is what allows ldfld on a
            // non-public field of a type outside this assembly.
            DynamicMethod method = new DynamicMethod(
                "PSO_Get_" + field.Name, typeof(UnityEngine.Object),
                new Type[] { typeof(TInstance) }, typeof(ScaleEmit).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<TInstance, UnityEngine.Object>)method.CreateDelegate(typeof(Func<TInstance, UnityEngine.Object>));
        }

        /// <summary>
        /// The emitted body loads the object held in the field and calls the property getter on it.
        /// The enum result stays on the stack as its underlying int, which RequireAccessor
        /// guarantees. If the field holds null, the callvirt throws NullReferenceException.
        /// </summary>
        internal static Func<TInstance, int> CreateEnumPropertyGetterViaField<TInstance>(
            FieldInfo field, PropertyInfo property)
        {
            MethodInfo getter = RequireAccessor(field, property, false);
            DynamicMethod method = new DynamicMethod(
                "PSO_GetEnum_" + property.Name, typeof(int),
                new Type[] { typeof(TInstance) }, typeof(ScaleEmit).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return (Func<TInstance, int>)method.CreateDelegate(typeof(Func<TInstance, int>));
        }

        /// <summary>
        /// The int argument is passed straight to the enum setter with no range check, so values
        /// that name no enum member are stored as they are.
        /// </summary>
        internal static Action<TInstance, int> CreateEnumPropertySetterViaField<TInstance>(
            FieldInfo field, PropertyInfo property)
        {
            MethodInfo setter = RequireAccessor(field, property, true);
            DynamicMethod method = new DynamicMethod(
                "PSO_SetEnum_" + property.Name, typeof(void),
                new Type[] { typeof(TInstance), typeof(int) }, typeof(ScaleEmit).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, setter);
            il.Emit(OpCodes.Ret);
            return (Action<TInstance, int>)method.CreateDelegate(typeof(Action<TInstance, int>));
        }

        /// <summary>
        /// Returns -1 when the field is null, which keeps a missing collection distinct from an
        /// empty one (0). Count is looked up as a public instance property on the field's declared
        /// type and must be typed int.
        /// </summary>
        internal static Func<TInstance, int> CreateCollectionCountGetter<TInstance>(FieldInfo field)
        {
            if (field == null) throw new ArgumentNullException("field");
            if (field.IsStatic || field.DeclaringType != typeof(TInstance))
                throw new InvalidOperationException("Unexpected field owner for " + field.Name);

            PropertyInfo countProperty = field.FieldType.GetProperty(
                "Count", BindingFlags.Public | BindingFlags.Instance);
            MethodInfo getter = countProperty == null ? null : countProperty.GetGetMethod(false);
            if (countProperty == null || getter == null || countProperty.PropertyType != typeof(int))
                throw new InvalidOperationException(field.Name + " has no int Count property");

            DynamicMethod method = new DynamicMethod(
                "PSO_Count_" + field.Name, typeof(int),
                new Type[] { typeof(TInstance) }, typeof(ScaleEmit).Module, true);
            ILGenerator il = method.GetILGenerator();
            Label notNull = il.DefineLabel();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            // The duplicate is needed because brtrue consumes one copy; the remaining copy is
            // either the target of the Count call or is popped before -1 is pushed.
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Brtrue_S, notNull);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ldc_I4_M1);
            il.Emit(OpCodes.Ret);
            il.MarkLabel(notNull);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return (Func<TInstance, int>)method.CreateDelegate(typeof(Func<TInstance, int>));
        }

        /// <summary>
        /// Carries the four methods that ResolveNestedObjectAccessors has validated, so emission
        /// works only with members that are already known to fit together.
        /// </summary>
        private sealed class NestedAccessorMethods
        {
            internal MethodInfo CountGetter;
            internal MethodInfo ItemGetter;
            internal MethodInfo ObjectGetter;
            internal MethodInfo InstanceIdGetter;
        }

        /// <summary>
        /// Validates the whole access chain before anything is emitted: the list field is declared
        /// on TInstance and is exactly List&lt;T&gt; of a reference type T. The element field is
        /// declared on T and holds a UnityEngine.Object. The property is declared on a type that
        /// the element field's value can be assigned to, has no parameters, and returns a
        /// UnityEngine.Object. A non-public getter is accepted.
        /// </summary>
        private static NestedAccessorMethods ResolveNestedObjectAccessors<TInstance>(
            FieldInfo listField, FieldInfo elementField, PropertyInfo objectProperty)
        {
            if (listField == null) throw new ArgumentNullException("listField");
            if (elementField == null) throw new ArgumentNullException("elementField");
            if (objectProperty == null) throw new ArgumentNullException("objectProperty");
            if (listField.IsStatic || listField.DeclaringType != typeof(TInstance))
                throw new InvalidOperationException("Unexpected field owner for " + listField.Name);

            Type listType = listField.FieldType;
            if (!listType.IsGenericType || listType.GetGenericTypeDefinition() != typeof(List<>))
                throw new InvalidOperationException(listField.Name + " is not a List<>");

            Type elementType = listType.GetGenericArguments()[0];
            // A reference element type is required because the emitted loop null-tests each
            // element with brfalse and reads elementField with ldfld on an object reference.
            if (elementType.IsValueType)
                throw new InvalidOperationException(listField.Name + " element type must be a reference type");
            if (elementField.IsStatic || elementField.DeclaringType != elementType)
                throw new InvalidOperationException(elementField.Name + " is not declared on the element type");
            if (!typeof(UnityEngine.Object).IsAssignableFrom(elementField.FieldType))
                throw new InvalidOperationException(elementField.Name + " is not a UnityEngine.Object field");
            if (!objectProperty.DeclaringType.IsAssignableFrom(elementField.FieldType))
                throw new InvalidOperationException(objectProperty.Name + " is not reachable from " + elementField.Name);
            if (!typeof(UnityEngine.Object).IsAssignableFrom(objectProperty.PropertyType)
                || objectProperty.GetIndexParameters().Length != 0)
                throw new InvalidOperationException(objectProperty.Name + " is not a parameterless UnityEngine.Object property");
            MethodInfo objectGetter = objectProperty.GetGetMethod(true);
            if (objectGetter == null || objectGetter.IsStatic)
                throw new InvalidOperationException(objectProperty.Name + " getter is unavailable");

            // Both accessors come from the closed List<T> type, so Item is the public int-indexed
            // getter and the emitted loop can call it with the current index.
            PropertyInfo countProperty = listType.GetProperty(
                "Count", BindingFlags.Public | BindingFlags.Instance);
            MethodInfo countGetter = countProperty == null ? null : countProperty.GetGetMethod(false);
            PropertyInfo itemProperty = listType.GetProperty(
                "Item", BindingFlags.Public | BindingFlags.Instance);
            MethodInfo itemGetter = itemProperty == null ? null : itemProperty.GetGetMethod(false);
            if (countGetter == null || itemGetter == null || countProperty.PropertyType != typeof(int))
                throw new InvalidOperationException(listField.Name + " has no usable Count/Item accessors");

            // GetInstanceID is resolved here so that the emitted body can call it through
            // callvirt. The check on its return type keeps the hash arithmetic on int.
            MethodInfo instanceIdGetter = typeof(UnityEngine.Object).GetMethod(
                "GetInstanceID", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (instanceIdGetter == null || instanceIdGetter.ReturnType != typeof(int))
                throw new InvalidOperationException("UnityEngine.Object.GetInstanceID structure mismatch");

            return new NestedAccessorMethods
            {
                CountGetter = countGetter,
                ItemGetter = itemGetter,
                ObjectGetter = objectGetter,
                InstanceIdGetter = instanceIdGetter
            };
        }

        /// <summary>
        /// The second argument is returned unchanged when the list field is null or has Count 0.
        /// Otherwise the hash starts at 17 and, for each element whose reference and object are
        /// both non-null, becomes 31 * hash + instance ID, wrapping silently on overflow. Example:
        /// IDs 5 and 8 give 31*17+5 = 532, then 31*532+8 = 16500. When every element is skipped,
        /// the result is 17 and not the fallback.
        /// </summary>
        internal static Func<TInstance, int, int> CreateAllElementsNestedObjectIdHash<TInstance>(
            FieldInfo listField, FieldInfo elementField, PropertyInfo objectProperty)
        {
            NestedAccessorMethods accessors =
                ResolveNestedObjectAccessors<TInstance>(listField, elementField, objectProperty);
            Type listType = listField.FieldType;
            Type elementType = listType.GetGenericArguments()[0];
            Type referenceType = elementField.FieldType;
            Type objectType = objectProperty.PropertyType;

            DynamicMethod method = new DynamicMethod(
                "PSO_AllNestedObjectIdHash_" + listField.Name, typeof(int),
                new Type[] { typeof(TInstance), typeof(int) }, typeof(ScaleEmit).Module, true);
            ILGenerator il = method.GetILGenerator();

            Label badCollection = il.DefineLabel();
            Label loopBegin = il.DefineLabel();
            Label loopEnd = il.DefineLabel();
            Label continueStep = il.DefineLabel();
            // The locals carry the exact reflected types, so the ldfld and callvirt instructions
            // below operate on correctly typed values.
            LocalBuilder list = il.DeclareLocal(listType);
            LocalBuilder count = il.DeclareLocal(typeof(int));
            LocalBuilder index = il.DeclareLocal(typeof(int));
            LocalBuilder hash = il.DeclareLocal(typeof(int));
            LocalBuilder element = il.DeclareLocal(elementType);
            LocalBuilder reference = il.DeclareLocal(referenceType);
            LocalBuilder obj = il.DeclareLocal(objectType);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, listField);
            il.Emit(OpCodes.Stloc, list);
            il.Emit(OpCodes.Ldloc, list);
            il.Emit(OpCodes.Brfalse, badCollection);
            il.Emit(OpCodes.Ldloc, list);
            il.Emit(OpCodes.Callvirt, accessors.CountGetter);
            il.Emit(OpCodes.Stloc, count);
            il.Emit(OpCodes.Ldloc, count);
            il.Emit(OpCodes.Brfalse, badCollection);

            il.Emit(OpCodes.Ldc_I4, 17);
            il.Emit(OpCodes.Stloc, hash);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc, index);

            il.MarkLabel(loopBegin);
            il.Emit(OpCodes.Ldloc, index);
            il.Emit(OpCodes.Ldloc, count);
            // bge is a signed comparison. Since the indexer is read from 0 up to Count - 1, items
            // must not be removed while the delegate runs.
            il.Emit(OpCodes.Bge, loopEnd);
            il.Emit(OpCodes.Ldloc, list);
            il.Emit(OpCodes.Ldloc, index);
            il.Emit(OpCodes.Callvirt, accessors.ItemGetter);
            il.Emit(OpCodes.Stloc, element);
            il.Emit(OpCodes.Ldloc, element);
            // Each brfalse tests the raw reference only, so Unity's overloaded null equality for
            // destroyed objects is not applied. A null at any level skips the element, but the
            // index still advances.
            il.Emit(OpCodes.Brfalse, continueStep);
            il.Emit(OpCodes.Ldloc, element);
            il.Emit(OpCodes.Ldfld, elementField);
            il.Emit(OpCodes.Stloc, reference);
            il.Emit(OpCodes.Ldloc, reference);
            il.Emit(OpCodes.Brfalse, continueStep);
            il.Emit(OpCodes.Ldloc, reference);
            il.Emit(OpCodes.Callvirt, accessors.ObjectGetter);
            il.Emit(OpCodes.Stloc, obj);
            il.Emit(OpCodes.Ldloc, obj);
            il.Emit(OpCodes.Brfalse, continueStep);

            il.Emit(OpCodes.Ldc_I4, 31);
            il.Emit(OpCodes.Ldloc, hash);
            il.Emit(OpCodes.Mul);
            il.Emit(OpCodes.Ldloc, obj);
            il.Emit(OpCodes.Callvirt, accessors.InstanceIdGetter);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, hash);

            il.MarkLabel(continueStep);
            il.Emit(OpCodes.Ldloc, index);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, index);
            il.Emit(OpCodes.Br, loopBegin);

            il.MarkLabel(loopEnd);
            il.Emit(OpCodes.Ldloc, hash);
            il.Emit(OpCodes.Ret);

            // This label sits after the loop's ret, so it is reached only by the two branches
            // taken on a null list or a zero count.
            il.MarkLabel(badCollection);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ret);

            return (Func<TInstance, int, int>)method.CreateDelegate(typeof(Func<TInstance, int, int>));
        }

        /// <summary>
        /// Matches a closed List&lt;T&gt; whose single type argument has the given FullName,
        /// compared ordinally. This lets callers identify an element type without referencing it. A
        /// null type, a non-generic type, and the open List&lt;&gt; definition all return false.
        /// </summary>
        internal static bool IsClosedGenericListOf(Type type, string elementTypeFullName)
        {
            if (type == null || !type.IsGenericType || type.IsGenericTypeDefinition)
                return false;
            if (type.GetGenericTypeDefinition() != typeof(List<>))
                return false;
            Type[] args = type.GetGenericArguments();
            return args.Length == 1 && string.Equals(args[0].FullName, elementTypeFullName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Shared check for the enum accessor factories. The field must be an instance field, the
        /// property must be declared on a type the field's value can be assigned to, and the
        /// property type must be an enum backed by int. The requested accessor may be non-public
        /// but must not be static.
        /// </summary>
        private static MethodInfo RequireAccessor(FieldInfo field, PropertyInfo property, bool wantSetter)
        {
            if (field == null) throw new ArgumentNullException("field");
            if (property == null) throw new ArgumentNullException("property");
            if (field.IsStatic) throw new InvalidOperationException(field.Name + " must be an instance field");
            if (!property.DeclaringType.IsAssignableFrom(field.FieldType))
                throw new InvalidOperationException(
                    property.Name + " is not reachable through field " + field.Name);
            if (!property.PropertyType.IsEnum
                || Enum.GetUnderlyingType(property.PropertyType) != typeof(int))
                throw new InvalidOperationException(property.Name + " is not an int-backed enum");

            MethodInfo accessor = wantSetter ? property.GetSetMethod(true) : property.GetGetMethod(true);
            if (accessor == null || accessor.IsStatic)
                throw new InvalidOperationException(property.Name + " accessor is unavailable");
            return accessor;
        }
    }
}
