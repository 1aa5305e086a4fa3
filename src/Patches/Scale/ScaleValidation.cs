/*
 * Looks up reflected fields, properties and methods on an owner type and throws when the member is
 * absent or its shape differs from what the caller expects. An absent name gives
 * MissingFieldException or MissingMethodException. A name that is found but has the wrong type,
 * staticness, declaring type or signature gives InvalidOperationException with the owner and
 * member named. Types are compared either as Type objects or by FullName string, the latter for
 * types the caller cannot reference directly. Most lookups are restricted to members declared on
 * the owner itself.
 */
using System;
using System.Reflection;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal static class ScaleValidation
    {
        /// <summary>
        /// DeclaredOnly keeps members inherited from base types out of these lookups, so only
        /// members the owner itself declares can match.
        /// </summary>
        private const BindingFlags DeclaredInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags DeclaredStatic =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static FieldInfo RequireInstanceField(Type owner, string name, Type fieldType)
        {
            FieldInfo field = owner.GetField(name, DeclaredInstance);
            if (field == null)
                throw new MissingFieldException(owner.FullName, name);
            if (field.DeclaringType != owner || field.IsStatic || field.FieldType != fieldType)
                throw new InvalidOperationException("Unexpected field structure: " + owner.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// Compares the field type by FullName. For a closed generic type, FullName includes
        /// assembly-qualified type arguments, so the expected string must be written in that same
        /// form.
        /// </summary>
        internal static FieldInfo RequireInstanceFieldByTypeName(Type owner, string name, string fieldTypeFullName)
        {
            FieldInfo field = owner.GetField(name, DeclaredInstance);
            if (field == null)
                throw new MissingFieldException(owner.FullName, name);
            if (field.DeclaringType != owner || field.IsStatic
                || !string.Equals(field.FieldType.FullName, fieldTypeFullName, StringComparison.Ordinal))
                throw new InvalidOperationException("Unexpected field structure: " + owner.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// This lookup does not use DeclaredOnly, so an inherited property is accepted. The setter
        /// is checked only when requireSetter is true. If GetProperty finds more than one property
        /// with the name, it throws AmbiguousMatchException.
        /// </summary>
        internal static PropertyInfo RequireInstancePropertyByTypeName(
            Type owner, string name, string propertyTypeFullName, bool requireSetter = false)
        {
            PropertyInfo property = owner.GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo getter = property == null ? null : property.GetGetMethod(true);
            MethodInfo setter = property == null ? null : property.GetSetMethod(true);
            if (property == null || getter == null || getter.IsStatic || property.GetIndexParameters().Length != 0
                || !string.Equals(property.PropertyType.FullName, propertyTypeFullName, StringComparison.Ordinal)
                || (requireSetter && (setter == null || setter.IsStatic)))
                throw new InvalidOperationException("Unexpected property structure: " + owner.FullName + "." + name);
            return property;
        }

        /// <summary>
        /// Scans every declared instance method by hand because the parameter types are given as
        /// names rather than Type objects. A candidate must match the name ordinally, be
        /// non-generic, and match the return type and each parameter type by FullName. No match
        /// throws MissingMethodException and two matches throw InvalidOperationException. Passing
        /// no parameter names matches only parameterless overloads, and a by-ref parameter's
        /// FullName ends in "&amp;".
        /// </summary>
        internal static MethodInfo RequireInstanceMethodByTypeNames(
            Type owner, string name, string returnTypeFullName, params string[] parameterTypeFullNames)
        {
            MethodInfo[] candidates = owner.GetMethods(DeclaredInstance);
            MethodInfo result = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                MethodInfo method = candidates[i];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal) || method.IsStatic
                    || method.ContainsGenericParameters
                    || !string.Equals(method.ReturnType.FullName, returnTypeFullName, StringComparison.Ordinal))
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != parameterTypeFullNames.Length)
                    continue;
                bool match = true;
                for (int j = 0; j < parameters.Length; j++)
                {
                    if (!string.Equals(parameters[j].ParameterType.FullName, parameterTypeFullNames[j], StringComparison.Ordinal))
                    {
                        match = false;
                        break;
                    }
                }
                if (!match)
                    continue;
                if (result != null)
                    throw new InvalidOperationException("Ambiguous method structure: " + owner.FullName + "." + name);
                result = method;
            }
            if (result == null)
                throw new MissingMethodException(owner.FullName, name);
            return result;
        }

        /// <summary>
        /// Static counterpart of RequireInstanceField: the field must be declared on the owner, be
        /// static, and have exactly the given Type.
        /// </summary>
        internal static FieldInfo RequireStaticField(Type owner, string name, Type fieldType)
        {
            FieldInfo field = owner.GetField(name, DeclaredStatic);
            if (field == null)
                throw new MissingFieldException(owner.FullName, name);
            if (field.DeclaringType != owner || !field.IsStatic || field.FieldType != fieldType)
                throw new InvalidOperationException("Unexpected static field structure: " + owner.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// The property must be declared on the owner, have exactly the given Type, take no index
        /// parameters, and expose a non-static getter, which may be non-public.
        /// </summary>
        internal static PropertyInfo RequireInstanceProperty(Type owner, string name, Type propertyType)
        {
            PropertyInfo property = owner.GetProperty(name, DeclaredInstance);
            MethodInfo getter = property == null ? null : property.GetGetMethod(true);
            if (property == null || property.DeclaringType != owner || property.PropertyType != propertyType
                || property.GetIndexParameters().Length != 0 || getter == null || getter.IsStatic)
                throw new InvalidOperationException("Unexpected property structure: " + owner.FullName + "." + name);
            return property;
        }

        internal static PropertyInfo RequireStaticProperty(Type owner, string name, Type propertyType)
        {
            PropertyInfo property = owner.GetProperty(name, DeclaredStatic);
            MethodInfo getter = property == null ? null : property.GetGetMethod(true);
            if (property == null || property.DeclaringType != owner || property.PropertyType != propertyType
                || property.GetIndexParameters().Length != 0 || getter == null || !getter.IsStatic)
                throw new InvalidOperationException("Unexpected static property structure: " + owner.FullName + "." + name);
            return property;
        }

        /// <summary>
        /// Unlike RequireInstanceProperty, this performs no DeclaringType check and no DeclaredOnly
        /// filter, so a property defined on a base type satisfies it.
        /// </summary>
        internal static PropertyInfo RequireInheritedInstanceProperty(Type owner, string name, Type propertyType)
        {
            PropertyInfo property = owner.GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo getter = property == null ? null : property.GetGetMethod(true);
            if (property == null || property.PropertyType != propertyType
                || property.GetIndexParameters().Length != 0 || getter == null || getter.IsStatic)
                throw new InvalidOperationException("Unexpected inherited property structure: " + owner.FullName + "." + name);
            return property;
        }

        internal static MethodInfo RequireInstanceMethod(
            Type owner, string name, Type returnType, Type[] parameterTypes, bool requirePublic = false)
        {
            // GetMethod narrows the overload by parameter types. Validate then re-checks each
            // parameter type exactly instead of relying on that lookup alone.
            MethodInfo method = owner.GetMethod(name, DeclaredInstance, null, parameterTypes, null);
            Validate(method, owner, name, returnType, parameterTypes, false, requirePublic);
            return method;
        }

        internal static MethodInfo RequireStaticMethod(
            Type owner, string name, Type returnType, Type[] parameterTypes, bool requirePublic = false)
        {
            MethodInfo method = owner.GetMethod(name, DeclaredStatic, null, parameterTypes, null);
            Validate(method, owner, name, returnType, parameterTypes, true, requirePublic);
            return method;
        }

        /// <summary>
        /// Checks run in this order: existence, then declaring type, staticness, exact return type,
        /// genericity and optional publicness, then parameter count, then each parameter type. The
        /// exception message names the first parameter index that differs.
        /// </summary>
        private static void Validate(
            MethodInfo method, Type owner, string name, Type returnType, Type[] parameterTypes,
            bool requireStatic, bool requirePublic)
        {
            if (method == null)
                throw new MissingMethodException(owner.FullName, name);
            if (method.DeclaringType != owner || method.IsStatic != requireStatic
                || method.ReturnType != returnType || method.ContainsGenericParameters
                || (requirePublic && !method.IsPublic))
                throw new InvalidOperationException("Unexpected method structure: " + owner.FullName + "." + name);
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != parameterTypes.Length)
                throw new InvalidOperationException("Unexpected parameter count: " + owner.FullName + "." + name);
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType != parameterTypes[i])
                    throw new InvalidOperationException(string.Format(
                        "Unexpected parameter {0}: {1}.{2}", i, owner.FullName, name));
            }
        }
    }
}
