/*
 * Makes sure both run-based dictionaries in a SerializableRunBasedValues struct exist before
 * SerializeRunBasedValues writes them. Initialize checks that the type is still a non-enum struct,
 * reachable through AchievementManager.runBasedValueData. It also checks that its two dictionary
 * fields are writable, then builds struct field-ref accessors for them. The void prefix then swaps
 * any null dictionary for an empty one and always lets serialization run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using Zorro.Core.Serizalization;

namespace PeakSafeOptimizer.Patches.Stability;

/// <summary>
/// Replaces null RunBasedValues dictionaries with empty ones before they are serialized.
/// </summary>
internal static class RunBasedValuesPatch
{
    private static AccessTools.StructFieldRef<SerializableRunBasedValues, Dictionary<RUNBASEDVALUETYPE, int>>? _ints;
    private static AccessTools.StructFieldRef<SerializableRunBasedValues, Dictionary<RUNBASEDVALUETYPE, float>>? _floats;

    internal static void Initialize()
    {
        var structType = typeof(SerializableRunBasedValues);
        // StructFieldRefAccess works only on value types, so a class or enum here throws before
        // any accessor is built.
        if (!structType.IsValueType || structType.IsEnum)
        {
            throw new InvalidOperationException("SerializableRunBasedValues is no longer a non-enum value type");
        }
        StabilityPatchValidation.RequireInstanceProperty(typeof(AchievementManager), "runBasedValueData", structType, requirePublicGetter: true);
        var intsField = StabilityPatchValidation.RequireInstanceField(
            structType, "runBasedInts", typeof(Dictionary<RUNBASEDVALUETYPE, int>));
        var floatsField = StabilityPatchValidation.RequireInstanceField(
            structType, "runBasedFloats", typeof(Dictionary<RUNBASEDVALUETYPE, float>));
        // Prefix assigns new dictionaries through these refs, so readonly fields are rejected up
        // front.
        if (intsField.IsInitOnly || floatsField.IsInitOnly)
        {
            throw new InvalidOperationException("RunBasedValues dictionary fields are unexpectedly readonly");
        }

        var intsRef = AccessTools.StructFieldRefAccess<SerializableRunBasedValues, Dictionary<RUNBASEDVALUETYPE, int>>(intsField);
        var floatsRef = AccessTools.StructFieldRefAccess<SerializableRunBasedValues, Dictionary<RUNBASEDVALUETYPE, float>>(floatsField);
        if (intsRef is null || floatsRef is null)
        {
            throw new InvalidOperationException("RunBasedValues StructFieldRef accessor creation failed");
        }

        _ints = intsRef;
        _floats = floatsRef;
    }

    internal static System.Reflection.MethodInfo ResolveAndValidateTarget()
    {
        return StabilityPatchValidation.RequireInstanceMethod(
            typeof(SerializableRunBasedValues),
            nameof(SerializableRunBasedValues.SerializeRunBasedValues),
            typeof(void),
            new[] { typeof(BinarySerializer) },
            requirePublic: true);
    }

    internal static void Reset()
    {
        _ints = null;
        _floats = null;
    }

    /// <summary>
    /// `ref __instance` makes the field refs point into the caller's struct itself, so the new
    /// dictionaries are what SerializeRunBasedValues then sees. The `!` means this assumes
    /// Initialize has already stored both accessors.
    /// </summary>
    internal static void Prefix(ref SerializableRunBasedValues __instance)
    {
        // Each field is checked on its own: if only runBasedInts is null, only it is replaced and
        // only its diagnostic fires, while runBasedFloats keeps its entries.
        if (_ints!(ref __instance) == null)
        {
            _ints!(ref __instance) = new Dictionary<RUNBASEDVALUETYPE, int>();
            RateLimitedDiagnostics.Hit("RunBasedValues.runBasedInts-null");
        }
        if (_floats!(ref __instance) == null)
        {
            _floats!(ref __instance) = new Dictionary<RUNBASEDVALUETYPE, float>();
            RateLimitedDiagnostics.Hit("RunBasedValues.runBasedFloats-null");
        }
    }
}
