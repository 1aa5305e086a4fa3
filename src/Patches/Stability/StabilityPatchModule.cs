/*
 * Registers four stability patches, each as an id with a factory that builds its definition from
 * an initializer, a target resolver, a Harmony prefix named Prefix and a reset.
 * StabilityPatchValidation provides reflection checks that consider only members declared directly
 * on the given type. Each check returns the field, property or method it found, and throws when
 * that member is absent or has a different shape.
 */
using System;
using System.Reflection;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Stability
{
    internal sealed class StabilityPatchModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            // Each call registers a factory rather than a finished definition; the definition is
            // built only when the context invokes it.
            context.Register(PatchId.RunBasedValues, () => new PatchDefinition(
                PatchId.RunBasedValues,
                RunBasedValuesPatch.Initialize,
                RunBasedValuesPatch.ResolveAndValidateTarget,
                () => new HarmonyLib.HarmonyMethod(typeof(RunBasedValuesPatch), "Prefix"),
                reset: RunBasedValuesPatch.Reset));
            context.Register(PatchId.Parachute, () => new PatchDefinition(
                PatchId.Parachute,
                ParachutePatch.Initialize,
                ParachutePatch.ResolveAndValidateTarget,
                () => new HarmonyLib.HarmonyMethod(typeof(ParachutePatch), "Prefix"),
                reset: ParachutePatch.Reset));
            context.Register(PatchId.BinocularSunGuard, () => new PatchDefinition(
                PatchId.BinocularSunGuard,
                BinocularSunGuardPatch.Initialize,
                BinocularSunGuardPatch.ResolveAndValidateTarget,
                () => new HarmonyLib.HarmonyMethod(typeof(BinocularSunGuardPatch), "Prefix"),
                reset: BinocularSunGuardPatch.Reset));
            context.Register(PatchId.ItemOptimizerDeregisterGuard, () => new PatchDefinition(
                PatchId.ItemOptimizerDeregisterGuard,
                ItemOptimizerDeregisterGuardPatch.Initialize,
                ItemOptimizerDeregisterGuardPatch.ResolveAndValidateTarget,
                () => new HarmonyLib.HarmonyMethod(typeof(ItemOptimizerDeregisterGuardPatch), "Prefix"),
                reset: ItemOptimizerDeregisterGuardPatch.Reset));
        }
    }

    internal static class StabilityPatchValidation
    {
        /// <summary>
        /// DeclaredOnly excludes inherited members; both visibilities are searched, and visibility
        /// is checked afterwards where it is required.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private const BindingFlags DeclaredStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Throws MissingFieldException when no declared field has this name, and
        /// InvalidOperationException when the field is static or its type is not exactly fieldType,
        /// so a subtype does not match.
        /// </summary>
        internal static FieldInfo RequireInstanceField(
            Type declaringType,
            string name,
            Type fieldType)
        {
            FieldInfo field = declaringType.GetField(name, DeclaredInstance);
            if (field == null)
                throw new MissingFieldException(declaringType.FullName, name);
            if (field.DeclaringType != declaringType || field.IsStatic || field.FieldType != fieldType)
                throw new InvalidOperationException("Unexpected field structure for " + declaringType.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// Accepts only a non-indexed property of exactly propertyType with a non-static,
        /// non-generic getter. The getter may be non-public only when requirePublicGetter is false,
        /// and every failure, including absence, throws InvalidOperationException.
        /// </summary>
        internal static PropertyInfo RequireInstanceProperty(
            Type declaringType,
            string name,
            Type propertyType,
            bool requirePublicGetter = true)
        {
            PropertyInfo property = declaringType.GetProperty(name, DeclaredInstance);
            // GetGetMethod(true) also returns a non-public getter, which is then judged by
            // requirePublicGetter.
            MethodInfo getter = property != null ? property.GetGetMethod(true) : null;
            if (property == null ||
                property.DeclaringType != declaringType ||
                property.PropertyType != propertyType ||
                property.GetIndexParameters().Length != 0 ||
                getter == null ||
                getter.IsStatic ||
                getter.ContainsGenericParameters ||
                (requirePublicGetter && !getter.IsPublic))
            {
                throw new InvalidOperationException("Unexpected property structure for " + declaringType.FullName + "." + name);
            }
            return property;
        }

        /// <summary>
        /// GetMethod picks the overload by parameter types. The result must then be declared here,
        /// non-static, return exactly returnType, have no open generics and, by default, be public.
        /// </summary>
        internal static MethodInfo RequireInstanceMethod(
            Type declaringType,
            string name,
            Type returnType,
            Type[] parameterTypes,
            bool requirePublic = true)
        {
            MethodInfo method = declaringType.GetMethod(name, DeclaredInstance, null, parameterTypes, null);
            if (method == null)
                throw new MissingMethodException(declaringType.FullName, name);
            if (method.DeclaringType != declaringType ||
                method.IsStatic ||
                method.ReturnType != returnType ||
                method.ContainsGenericParameters ||
                (requirePublic && !method.IsPublic))
            {
                throw new InvalidOperationException("Unexpected method structure for " + declaringType.FullName + "." + name);
            }

            // Parameters are checked again one by one for exact type, and each mismatch reports
            // its index.
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != parameterTypes.Length)
                throw new InvalidOperationException("Unexpected parameter count for " + declaringType.FullName + "." + name);
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].ParameterType != parameterTypes[i])
                    throw new InvalidOperationException("Unexpected parameter " + i + " for " + declaringType.FullName + "." + name);
            return method;
        }

        /// <summary>
        /// Applies the same exact-type checks as RequireInstanceMethod, but requires IsStatic
        /// instead of rejecting it.
        /// </summary>
        internal static MethodInfo RequireStaticMethod(
            Type declaringType,
            string name,
            Type returnType,
            Type[] parameterTypes,
            bool requirePublic = true)
        {
            MethodInfo method = declaringType.GetMethod(name, DeclaredStatic, null, parameterTypes, null);
            if (method == null)
                throw new MissingMethodException(declaringType.FullName, name);
            if (method.DeclaringType != declaringType ||
                !method.IsStatic ||
                method.ReturnType != returnType ||
                method.ContainsGenericParameters ||
                (requirePublic && !method.IsPublic))
            {
                throw new InvalidOperationException("Unexpected static method structure for " + declaringType.FullName + "." + name);
            }

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != parameterTypes.Length)
                throw new InvalidOperationException("Unexpected parameter count for " + declaringType.FullName + "." + name);
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].ParameterType != parameterTypes[i])
                    throw new InvalidOperationException("Unexpected parameter " + i + " for " + declaringType.FullName + "." + name);
            return method;
        }
    }
}
