using System;
using System.Reflection;
using PeakSafeOptimizer.Diagnostics;
using Zorro.Core;

namespace PeakSafeOptimizer.Patches.Stability;

/// <summary>
/// Guard in front of the vanilla Action_ShowBinocularOverlay.TestLookAtSun.
/// When the active biome is Mesa and the sun is bright, vanilla reads
/// DayNightManager.instance, its sun, MainCamera.instance, the local
/// character's Center (through its torso bodypart) and the
/// AchievementManager singleton. During loading some of these references
/// may not exist yet.
///
/// The prefix returns false only when a rendering Mesa frame would read an
/// absent reference, or when the biome query itself throws. In every other
/// case (no local character, non-Mesa biome, dim sun, all references present)
/// vanilla runs unchanged. Rejections are only counted through the
/// rate-limited diagnostics.
/// </summary>
internal static class BinocularSunGuardPatch
{
    internal static void Initialize()
    {
        // Called for its throw. A target that no longer matches fails initialization, and every
        // check below fails the same way.
        _ = ResolveAndValidateTarget();
        StabilityPatchValidation.RequireInstanceMethod(
            typeof(MapHandler),
            "GetCurrentBiome",
            typeof(Biome.BiomeType),
            Type.EmptyTypes,
            requirePublic: true);
        // The only branch that reaches the render checks is Mesa; without that member the guard is
        // refused at initialization.
        if (!Enum.IsDefined(typeof(Biome.BiomeType), Biome.BiomeType.Mesa))
        {
            throw new InvalidOperationException(
                "Biome.BiomeType.Mesa is no longer defined");
        }

        // DeclaredOnly plus the type checks reject an inherited or retyped singleton field, since
        // the prefix reads it directly.
        FieldInfo? dayNightInstance = typeof(DayNightManager).GetField(
            "instance",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        if (dayNightInstance is null ||
            !dayNightInstance.IsStatic ||
            dayNightInstance.DeclaringType != typeof(DayNightManager) ||
            dayNightInstance.FieldType != typeof(DayNightManager))
        {
            throw new InvalidOperationException(
                "DayNightManager.instance failed structural self-check");
        }

        StabilityPatchValidation.RequireInstanceField(
            typeof(DayNightManager),
            "sun",
            typeof(UnityEngine.Light));

        FieldInfo? mainCameraInstance = typeof(MainCamera).GetField(
            "instance",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        if (mainCameraInstance is null ||
            !mainCameraInstance.IsStatic ||
            mainCameraInstance.DeclaringType != typeof(MainCamera) ||
            mainCameraInstance.FieldType != typeof(MainCamera))
        {
            throw new InvalidOperationException(
                "MainCamera.instance failed structural self-check");
        }

        StabilityPatchValidation.RequireInstanceMethod(
            typeof(AchievementManager),
            "ThrowAchievement",
            typeof(void),
            new[] { typeof(ACHIEVEMENTTYPE) },
            requirePublic: false);

        FieldInfo? localCharacter = typeof(Character).GetField(
            "localCharacter",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        if (localCharacter is null ||
            !localCharacter.IsStatic ||
            localCharacter.DeclaringType != typeof(Character) ||
            localCharacter.FieldType != typeof(Character))
        {
            throw new InvalidOperationException(
                "Character.localCharacter failed structural self-check");
        }

        StabilityPatchValidation.RequireInstanceProperty(
            typeof(Character),
            "Center",
            typeof(UnityEngine.Vector3),
            requirePublicGetter: true);
        StabilityPatchValidation.RequireInstanceField(
            typeof(Character),
            "refs",
            typeof(Character.CharacterRefs));
        StabilityPatchValidation.RequireInstanceField(
            typeof(Character.CharacterRefs),
            "ragdoll",
            typeof(CharacterRagdoll));
        StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterRagdoll),
            "partDict",
            typeof(System.Collections.Generic.Dictionary<BodypartType, Bodypart>));

        PropertyInfo? bodypartTransform = typeof(Bodypart).GetProperty(
            "transform",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // The getter may be non-public but must be an instance getter with no index parameters,
        // matching the torso.transform read in TorsoIsAvailable.
        MethodInfo? bodypartTransformGetter = bodypartTransform?.GetGetMethod(nonPublic: true);
        if (bodypartTransform is null ||
            bodypartTransform.PropertyType != typeof(UnityEngine.Transform) ||
            bodypartTransform.GetIndexParameters().Length != 0 ||
            bodypartTransformGetter is null ||
            bodypartTransformGetter.IsStatic)
        {
            throw new InvalidOperationException(
                "Bodypart.transform failed structural self-check");
        }

        if (!Enum.IsDefined(typeof(BodypartType), BodypartType.Torso))
        {
            throw new InvalidOperationException(
                "BodypartType.Torso is no longer defined");
        }
    }

    internal static MethodInfo ResolveAndValidateTarget() =>
        StabilityPatchValidation.RequireInstanceMethod(
            typeof(Action_ShowBinocularOverlay),
            "TestLookAtSun",
            typeof(void),
            Type.EmptyTypes,
            requirePublic: false);

    internal static void Reset()
    {
        // Stateless: nothing to reset.
    }

    /// <summary>
    /// True runs the vanilla method unchanged. False skips it, and only
    /// when the biome is Mesa and a reference vanilla would read is absent
    /// (DayNightManager.instance, its sun, MainCamera.instance, the torso,
    /// the AchievementManager), or when the biome query throws.
    /// </summary>
    internal static bool Prefix()
    {
        Character? local = Character.localCharacter;
        // Unity's bool test also treats a destroyed object as missing.
        if (!local)
        {
            return true; // vanilla returns, nothing is rendered
        }

        MapHandler? mapHandler = Singleton<MapHandler>.Instance;
        // Unlike a missing character, a missing MapHandler is counted and the call skipped.
        if (!mapHandler)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.mapHandler-unavailable");
            return false; // vanilla would throw querying the biome
        }

        Biome.BiomeType biome;
        try
        {
            // Any exception from the query skips the call instead of propagating out of the
            // prefix.
            biome = mapHandler.GetCurrentBiome();
        }
        catch (Exception)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.biome-query-failed");
            return false; // vanilla would throw at the same point
        }

        if (biome != Biome.BiomeType.Mesa)
        {
            return true; // nothing renders, vanilla returns. No warning.
        }

        // Checks follow the order vanilla reads, so early returns never consult later references.
        DayNightManager? dayNight = DayNightManager.instance;
        if (!dayNight)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.dayNightManager-unavailable");
            return false;
        }

        UnityEngine.Light? sun = dayNight.sun;
        if (!sun)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.sun-unavailable");
            return false;
        }

        // Below 5 the camera, torso and achievement checks are skipped and vanilla runs. For
        // example, 4.9 returns true and 5.0 continues.
        if (sun.intensity < 5f)
        {
            return true; // dim sun, nothing renders, vanilla returns
        }

        // Only now, on a frame that would really render: vanilla goes on to
        // read the main camera, Character.Center and the achievement manager.
        if (!MainCamera.instance)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.mainCamera-unavailable");
            return false;
        }

        if (!TorsoIsAvailable(local))
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.center-unavailable");
            return false; // Center would subscript a null Bodypart
        }

        AchievementManager? achievements =
            Singleton<AchievementManager>.Instance;
        if (!achievements)
        {
            RateLimitedDiagnostics.Hit(
                "BinocularSunGuard.achievementManager-unavailable");
            return false; // vanilla would throw raising the achievement
        }

        return true; // provable render frame, vanilla unchanged
    }

    /// <summary>
    /// Follows the chain Character.Center reads: Character.refs, then
    /// refs.ragdoll, then partDict's Torso Bodypart, then its transform.
    /// A missing Torso key is a miss, never a default.
    /// </summary>
    private static bool TorsoIsAvailable(Character local)
    {
        // refs is tested by reference. ragdoll, torso and transform use Unity's bool test, which
        // also catches destroyed objects.
        Character.CharacterRefs? refs = local.refs;
        CharacterRagdoll? ragdoll = refs is null ? null : refs.ragdoll;
        if (!ragdoll)
        {
            return false;
        }

        System.Collections.Generic.Dictionary<BodypartType, Bodypart>? parts =
            ragdoll.partDict;
        if (parts is null ||
            !parts.TryGetValue(BodypartType.Torso, out Bodypart torso) ||
            !torso)
        {
            return false;
        }

        // The implicit bool conversion is true only for a live Transform.
        return torso.transform;
    }
}
