/*
 * Caches the float result of the light-volume alpha sampler per grid cell, using a Harmony prefix
 * and postfix pair. Initialize checks the target's signature and the members it reads, then builds
 * typed delegates over those members. Prefix and Postfix each call TryResolve to derive the same
 * cell key and lightmap texture from the instance and position. Prefix either answers from the
 * cache and skips the original, or lets it run; Postfix stores the result only when the original
 * ran and the texture still matches the generation Prefix recorded. Reset drops all state, after
 * which both hooks fall through to the original.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale;

/// <summary>
/// Memoizes LightVolume.SamplePositionAlpha per voxel of the light-volume grid.
///
/// The grid offset, ray spacing and lightmap texture are read through IL-emitted
/// accessors created at Initialize. The voxel key is the truncated grid index,
/// packed with 21 bits per axis. Indices outside the signed 21-bit domain, and
/// NaN or infinite values, bypass caching and run the original method.
///
/// The lightmap texture identity acts as the cache generation: when it changes,
/// the cache is cleared. The cache holds at most MaxEntries values and is cleared
/// when full.
/// </summary>
internal static class LightVolumeSampleCachePatch
{
    private const string LightVolumeTypeName = "LightVolume";
    private const string CompressableLightMapTypeName = "Peak.CompressableLightMap";
    private const string Texture3DTypeName = "UnityEngine.Texture3D";
    private const int MaxEntries = 1024;
    /// <summary>
    /// Shifts the signed index range [-2^20, 2^20-1] into [0, 2^21-1] so each axis fits 21 unsigned
    /// bits; three axes use 63 bits, leaving the long's sign bit clear.
    /// </summary>
    private const int KeyBias = 1 << 20;
    private const int KeyMax = (1 << 20) - 1;
    private const long KeyMask = (1L << 21) - 1L;

    private static Func<object, Vector3> _gridOffset;
    private static Func<object, float> _raySpacing;
    private static Func<object, UnityEngine.Object> _lightmap;
    /// <summary>
    /// Null means not initialized or reset; both hooks read it into a local once and fall through
    /// when it is null.
    /// </summary>
    private static Dictionary<long, float> _cache;
    /// <summary>
    /// Compared by reference only, and set only in Prefix, so Postfix never starts a new
    /// generation.
    /// </summary>
    private static UnityEngine.Object _generationTexture;

    /// <summary>
    /// Every check runs before any static field is assigned, so a throw leaves the previous state,
    /// which is null after Reset, and the hooks stay inert.
    /// </summary>
    internal static void Initialize()
    {
        var target = ResolveAndValidateTarget();
        var owner = target.DeclaringType;
        var parameters = target.GetParameters();
        // Harmony binds hook arguments by parameter name, so Prefix and Postfix receive the
        // position only while the first parameter is still called worldPos.
        if (parameters.Length != 2
            || !string.Equals(parameters[0].Name, "worldPos", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "LightVolume.SamplePositionAlpha no longer takes a first parameter named worldPos");
        }

        var gridOffsetField = ScaleValidation.RequireInstanceField(owner, "gridOffset", typeof(Vector3));
        var raySpacingField = ScaleValidation.RequireInstanceField(owner, "raySpacing", typeof(float));
        var lightMapDataField = ScaleValidation.RequireInstanceFieldByTypeName(owner, "lightMapData",
            CompressableLightMapTypeName);
        // The lightmap getter loads the field's address with ldflda and calls the property getter
        // on it in place, which needs a value-type field.
        if (!lightMapDataField.FieldType.IsValueType)
        {
            throw new InvalidOperationException(
                "LightVolume.lightMapData is no longer a struct");
        }

        // Only the presence and signature of these two methods are checked; the returned
        // MethodInfo values are not kept.
        ScaleValidation.RequireInstanceMethodByTypeNames(owner,
            "WorldPosToLightmapCoords", "UnityEngine.Vector3", new[] { "UnityEngine.Vector3" });
        ScaleValidation.RequireInstanceMethodByTypeNames(owner, "SamplePosition", "UnityEngine.Color",
            new[] { "UnityEngine.Vector3", typeof(bool).FullName });

        var textureProperty = ScaleValidation.RequireInstancePropertyByTypeName(lightMapDataField.FieldType,
            "Uncompressed", Texture3DTypeName, false);
        var textureType = textureProperty.PropertyType;
        var getPixelMethod = textureType.GetMethod("GetPixel",
            BindingFlags.Public | BindingFlags.Instance, null,
            new[] { typeof(int), typeof(int), typeof(int) }, null);
        if (getPixelMethod == null || getPixelMethod.IsStatic
            || !string.Equals(getPixelMethod.ReturnType.FullName, "UnityEngine.Color", StringComparison.Ordinal))
        {
            throw new MissingMethodException(textureType.FullName, "GetPixel(int, int, int)");
        }

        var gridOffset = EmitVector3Field(owner, gridOffsetField);
        var raySpacing = EmitFloatField(owner, raySpacingField);
        var lightmap = EmitLightmapGetter(owner, lightMapDataField, textureProperty);
        if (gridOffset == null || raySpacing == null || lightmap == null)
        {
            throw new InvalidOperationException("LightVolumeSampleCache accessor creation failed");
        }

        _gridOffset = gridOffset;
        _raySpacing = raySpacing;
        _lightmap = lightmap;
        // Capacity is set to MaxEntries because the dictionary is cleared before it can grow
        // beyond that.
        _cache = new Dictionary<long, float>(MaxEntries);
        _generationTexture = null;
    }

    /// <summary>
    /// Throws when the type or the float SamplePositionAlpha(Vector3, bool) instance method cannot
    /// be found.
    /// </summary>
    internal static MethodInfo ResolveAndValidateTarget()
    {
        var type = AccessTools.TypeByName(LightVolumeTypeName);
        if (type == null)
        {
            throw new TypeLoadException("LightVolume type not found");
        }

        return ScaleValidation.RequireInstanceMethodByTypeNames(type,
            "SamplePositionAlpha", typeof(float).FullName, new[] { "UnityEngine.Vector3", typeof(bool).FullName });
    }

    internal static void Reset()
    {
        _gridOffset = null;
        _raySpacing = null;
        _lightmap = null;
        _cache = null;
        _generationTexture = null;
    }

    /// <summary>
    /// Returning false skips the original and makes __result the cached value. Only the position
    /// and texture form the key; the target's bool argument is not read.
    /// </summary>
    internal static bool Prefix(object __instance, Vector3 worldPos, ref float __result)
    {
        var cache = _cache;
        if (cache == null)
        {
            return true;
        }

        if (!TryResolve(__instance, worldPos, out var key, out var texture))
        {
            return true;
        }

        if (!ReferenceEquals(_generationTexture, texture))
        {
            cache.Clear();
            _generationTexture = texture;
        }

        if (cache.TryGetValue(key, out var cachedAlpha))
        {
            __result = cachedAlpha;
            return false;
        }

        // Clearing before a miss runs lets Postfix add one entry: at 1023 entries the next insert
        // reaches 1024, and the miss after that clears, so the count stays at or below MaxEntries.
        if (cache.Count >= MaxEntries)
        {
            cache.Clear();
        }

        return true;
    }

    /// <summary>
    /// __runOriginal is false when a prefix skipped the original, in which case __result already
    /// came from the cache.
    /// </summary>
    internal static void Postfix(object __instance, Vector3 worldPos, float __result, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return;
        }

        var cache = _cache;
        if (cache == null)
        {
            return;
        }

        if (!TryResolve(__instance, worldPos, out var key, out var texture))
        {
            return;
        }

        // A texture that differs from the recorded generation is not stored, so no value is filed
        // under another texture's generation.
        if (!ReferenceEquals(_generationTexture, texture))
        {
            return;
        }

        cache[key] = __result;
    }

    /// <summary>
    /// The cell index is (worldPos - gridOffset) / raySpacing + 0.5, truncated per axis. With
    /// offset zero, spacing 2 and worldPos (3, -3, 0.9), the grid position is (2, -1, 0.95) and the
    /// indices are (2, -1, 0).
    /// </summary>
    private static bool TryResolve(object instance, Vector3 worldPos,
        out long key, out UnityEngine.Object texture)
    {
        key = 0;
        texture = null;
        var gridOffsetAccessor = _gridOffset;
        var raySpacingAccessor = _raySpacing;
        var lightmapAccessor = _lightmap;
        if (gridOffsetAccessor == null || raySpacingAccessor == null || lightmapAccessor == null
            || instance == null)
        {
            return false;
        }

        var raySpacing = raySpacingAccessor(instance);
        // The negated comparison also rejects NaN, since any comparison with NaN is false; zero or
        // negative spacing is rejected too.
        if (!(raySpacing > 0f) || float.IsInfinity(raySpacing))
        {
            return false;
        }

        var lightmap = lightmapAccessor(instance);
        if (lightmap == null)
        {
            return false;
        }

        var gridPosition = (worldPos - gridOffsetAccessor(instance)) / raySpacing
                           + 0.5f * Vector3.one;

        if (!TryTruncate(gridPosition.x, out var gridX)
            || !TryTruncate(gridPosition.y, out var gridY)
            || !TryTruncate(gridPosition.z, out var gridZ))
        {
            return false;
        }

        // The lightmap texture identity serves as the cache generation.
        texture = lightmap;
        key = PackKey(gridX, gridY, gridZ);
        return true;
    }

    /// <summary>
    /// The int cast truncates toward zero, so every value strictly between -1 and 1 yields index 0.
    /// </summary>
    private static bool TryTruncate(float value, out int result)
    {
        result = 0;
        // NaN and values beyond the int range are rejected before the cast.
        if (float.IsNaN(value) || value <= -2.147483e+09f
            || value >= 2.147483e+09f)
        {
            return false;
        }

        var truncated = (int)value;
        // Keeps each index inside the 21-bit signed domain; 1048576 fails here because KeyMax is
        // 1048575.
        if (truncated < -KeyBias || truncated > KeyMax)
        {
            return false;
        }

        result = truncated;
        return true;
    }

    /// <summary>
    /// Lays out x in bits 42 to 62, y in bits 21 to 41 and z in bits 0 to 20. For (2, -1, 0) the
    /// biased parts are 1048578, 1048575 and 1048576.
    /// </summary>
    private static long PackKey(int x, int y, int z)
    {
        var keyX = (x + (long)KeyBias) & KeyMask;
        var keyY = (y + (long)KeyBias) & KeyMask;
        var keyZ = (z + (long)KeyBias) & KeyMask;
        return (keyX << 42) | (keyY << 21) | keyZ;
    }

    private static Func<object, Vector3> EmitVector3Field(Type owner, FieldInfo field)
    {
        // The final true argument skips visibility checks, so the emitted code can read a
        // non-public field; castclass throws InvalidCastException when the object is not the owner
        // type.
        var method = new DynamicMethod("PSO_LightVolumeGridOffset", typeof(Vector3),
            new[] { typeof(object) }, typeof(LightVolumeSampleCachePatch).Module, true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, owner);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);

        return (Func<object, Vector3>)method.CreateDelegate(typeof(Func<object, Vector3>));
    }

    private static Func<object, float> EmitFloatField(Type owner, FieldInfo field)
    {
        // Same shape as the grid-offset reader, loading the float spacing field instead.
        var method = new DynamicMethod("PSO_LightVolumeRaySpacing", typeof(float),
            new[] { typeof(object) }, typeof(LightVolumeSampleCachePatch).Module, true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, owner);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);

        return (Func<object, float>)method.CreateDelegate(typeof(Func<object, float>));
    }

    private static Func<object, UnityEngine.Object> EmitLightmapGetter(
        Type owner, FieldInfo field, PropertyInfo property)
    {
        // Non-public getters are accepted; a missing or static getter fails initialization.
        var getter = property.GetGetMethod(true);
        if (getter == null || getter.IsStatic)
        {
            throw new MissingMethodException(property.DeclaringType?.FullName, property.Name);
        }

        var method = new DynamicMethod("PSO_LightVolumeLightmap", typeof(UnityEngine.Object),
            new[] { typeof(object) }, typeof(LightVolumeSampleCachePatch).Module, true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, owner);
        // The getter is called with call on the field's address, so it runs on the struct stored
        // in the instance rather than on a copy.
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Call, getter);
        il.Emit(OpCodes.Ret);

        return (Func<object, UnityEngine.Object>)method.CreateDelegate(
            typeof(Func<object, UnityEngine.Object>));
    }
}
