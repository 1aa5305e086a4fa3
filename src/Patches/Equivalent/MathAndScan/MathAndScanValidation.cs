/*
 * Reflection checks confirm that a game type still declares a field, property or method with the
 * exact shape a patch expects. Each helper searches only members declared on the owner itself,
 * public or nonpublic. It throws MissingFieldException or MissingMethodException when nothing is
 * found. It throws InvalidOperationException when the member found has the wrong static-ness,
 * type, return type, genericity or parameter list. The two method helpers share ValidateMethod and
 * differ only in the binding flags and static flag they pass.
 */
using System;
using System.Reflection;

namespace PeakSafeOptimizer.Patches.Equivalent.MathAndScan
{
    internal static class MathAndScanValidation
    {
        /// <summary>
        /// DeclaredOnly excludes inherited members, so a member that lives on a base class is
        /// reported as missing rather than found.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Instance
            | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags DeclaredStatic = BindingFlags.Static | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static FieldInfo RequireInstanceField(Type owner, string name, Type fieldType)
        {
            FieldInfo field = owner.GetField(name, DeclaredInstance);
            if (field == null)
            {
                throw new MissingFieldException(owner.FullName, name);
            }
            // Type comparisons are exact: a field typed as a base or derived class of fieldType
            // fails.
            if (field.DeclaringType != owner || field.IsStatic || field.FieldType != fieldType)
            {
                throw new InvalidOperationException(
                    "Unexpected field structure: " + owner.FullName + "." + name);
            }
            return field;
        }

        internal static FieldInfo RequireStaticField(Type owner, string name, Type fieldType)
        {
            FieldInfo field = owner.GetField(name, DeclaredStatic);
            if (field == null)
            {
                throw new MissingFieldException(owner.FullName, name);
            }
            if (field.DeclaringType != owner || !field.IsStatic
                || field.FieldType != fieldType)
            {
                throw new InvalidOperationException(
                    "Unexpected static field structure: " + owner.FullName + "." + name);
            }
            return field;
        }

        internal static PropertyInfo RequireInstanceProperty(
            Type owner, string name, Type propertyType)
        {
            PropertyInfo property = owner.GetProperty(name, DeclaredInstance);
            // GetGetMethod(true) accepts nonpublic getters. A property with only a setter yields a
            // null getter and fails the check below.
            MethodInfo getter = property != null ? property.GetGetMethod(true) : null;
            // A nonzero index-parameter count rejects indexers, so only plain properties pass.
            if (property == null || property.DeclaringType != owner
                || property.PropertyType != propertyType
                || property.GetIndexParameters().Length != 0 || getter == null
                || getter.IsStatic)
            {
                throw new InvalidOperationException(
                    "Unexpected property structure: " + owner.FullName + "." + name);
            }
            return property;
        }

        internal static MethodInfo RequireInstanceMethod(
            Type owner, string name, Type returnType, Type[] parameterTypes, bool requirePublic)
        {
            // The parameter-type array selects one overload. ValidateMethod then rechecks the
            // result rather than relying on the lookup alone.
            MethodInfo method = owner.GetMethod(name, DeclaredInstance, null, parameterTypes, null);
            ValidateMethod(method, owner, name, returnType, parameterTypes, false, requirePublic);
            return method;
        }

        internal static MethodInfo RequireStaticMethod(
            Type owner, string name, Type returnType, Type[] parameterTypes, bool requirePublic)
        {
            MethodInfo method = owner.GetMethod(name, DeclaredStatic, null, parameterTypes, null);
            ValidateMethod(method, owner, name, returnType, parameterTypes, true, requirePublic);
            return method;
        }

        private static void ValidateMethod(
            MethodInfo method, Type owner, string name, Type returnType,
            Type[] parameterTypes, bool requireStatic, bool requirePublic)
        {
            if (method == null)
            {
                throw new MissingMethodException(owner.FullName, name);
            }
            // ContainsGenericParameters rejects open generic methods. requirePublic false lets
            // private methods pass; true demands a public one.
            if (method.DeclaringType != owner || method.IsStatic != requireStatic
                || method.ReturnType != returnType || method.ContainsGenericParameters
                || (requirePublic && !method.IsPublic))
            {
                throw new InvalidOperationException(
                    "Unexpected method structure: " + owner.FullName + "." + name);
            }
            ParameterInfo[] parameters = method.GetParameters();
            // The count is compared first so the per-index loop can index both arrays safely. For
            // example, expecting {Vector3, Vector3}, a method taking (Vector3, Vector2) fails at
            // index 1.
            if (parameters.Length != parameterTypes.Length)
            {
                throw new InvalidOperationException(
                    "Unexpected parameter count: " + owner.FullName + "." + name);
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType != parameterTypes[i])
                {
                    throw new InvalidOperationException(
                        "Unexpected parameter " + i + ": " + owner.FullName + "." + name);
                }
            }
        }
    }
}
