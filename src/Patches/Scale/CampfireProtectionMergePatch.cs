/*
 * Harmony prefix that takes over Campfire.ApplyCampfireProtection with its own pass. It rebuilds
 * the campfire's characters-in-radius list from the player roster and tells OrbFogHandler whether
 * every living player is near the fire. It then gives the local character the campfire's static
 * no-hunger affliction when that character is near the fire or no PlayerHandler exists. Initialize
 * checks the members involved and stores three reflection accessors. While any accessor or the
 * roster is missing, Prefix lets the original run instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;
using Zorro.Core;

namespace PeakSafeOptimizer.Patches.Scale;

internal static class CampfireProtectionMergePatch
{
    /// <summary>
    /// Accessors for two private Campfire fields and the static s_CampfireBuff. All three are set
    /// together at the end of Initialize and cleared together by Reset.
    /// </summary>
    private static AccessTools.FieldRef<Campfire, List<Character>>? _charactersInRadius;
    private static AccessTools.FieldRef<Campfire, float>? _timebuffLastApplied;
    private static AccessTools.FieldRef<Affliction_NoHunger>? _campfireBuffGetter;

    internal static void Initialize()
    {
        ResolveAndValidateTarget();

        var charactersInRadiusField = ScaleValidation.RequireInstanceField(
            typeof(Campfire), "_charactersInRadius", typeof(List<Character>));
        var timebuffField = ScaleValidation.RequireInstanceField(
            typeof(Campfire), "_timebuffLastApplied", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(Campfire), "moraleBoostRadius", typeof(float));
        ScaleValidation.RequireInheritedInstanceProperty(typeof(Campfire), "transform", typeof(Transform));

        // s_CampfireBuff is static and non-public, so it is looked up directly. It must have the
        // exact Affliction_NoHunger type before a static accessor is built for it.
        var campfireBuffField = typeof(Campfire).GetField(
            "s_CampfireBuff",
            BindingFlags.Static | BindingFlags.NonPublic);
        if (campfireBuffField is null ||
            !campfireBuffField.IsStatic ||
            campfireBuffField.FieldType != typeof(Affliction_NoHunger))
        {
            throw new InvalidOperationException(
                "Campfire.s_CampfireBuff failed structural self-check");
        }

        // These checks cover the roster, character data, affliction and fog members that the
        // prefix calls directly.
        ScaleValidation.RequireStaticField(
            typeof(Character), "localCharacter", typeof(Character));
        ScaleValidation.RequireStaticProperty(typeof(PlayerHandler), "Exists", typeof(bool));
        ScaleValidation.RequireStaticMethod(
            typeof(PlayerHandler),
            "GetAllPlayerCharacters",
            typeof(List<Character>),
            Type.EmptyTypes,
            requirePublic: false);
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(
            typeof(Character), "refs", typeof(Character.CharacterRefs));
        ScaleValidation.RequireInstanceField(
            typeof(Character.CharacterRefs), "afflictions", typeof(CharacterAfflictions));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "dead", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(Character), "Center", typeof(Vector3));
        ScaleValidation.RequireInstanceProperty(
            typeof(CharacterAfflictions), "canGetHungry", typeof(bool));
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterAfflictions),
            "AddAffliction",
            typeof(void),
            new[] { typeof(Affliction), typeof(bool) },
            requirePublic: false);
        ScaleValidation.RequireStaticProperty(
            typeof(Singleton<OrbFogHandler>), "Instance", typeof(OrbFogHandler));
        ScaleValidation.RequireInstanceProperty(
            typeof(OrbFogHandler), "PlayersAreResting", typeof(bool));

        var campfireBuffAccessor = AccessTools.StaticFieldRefAccess<Affliction_NoHunger>(campfireBuffField);
        var charactersAccessor = AccessTools.FieldRefAccess<Campfire, List<Character>>(charactersInRadiusField);
        var timebuffAccessor = AccessTools.FieldRefAccess<Campfire, float>(timebuffField);
        // The fields are assigned only after all three accessors exist, so Prefix never sees a
        // partial set from this call.
        if (campfireBuffAccessor is null || charactersAccessor is null || timebuffAccessor is null)
        {
            throw new InvalidOperationException("CampfireProtectionMerge accessor creation failed");
        }

        _charactersInRadius = charactersAccessor;
        _timebuffLastApplied = timebuffAccessor;
        _campfireBuffGetter = campfireBuffAccessor;
    }

    internal static MethodInfo ResolveAndValidateTarget() => ScaleValidation.RequireInstanceMethod(
        typeof(Campfire),
        "ApplyCampfireProtection",
        typeof(void),
        Type.EmptyTypes);

    internal static void Reset()
    {
        _charactersInRadius = null;
        _timebuffLastApplied = null;
        _campfireBuffGetter = null;
    }

    internal static bool Prefix(Campfire __instance)
    {
        // Each accessor is read once, so the checks and the later calls see the same value.
        var charactersAccessor = _charactersInRadius;
        var timebuffAccessor = _timebuffLastApplied;
        var campfireBuffAccessor = _campfireBuffGetter;
        Affliction? campfireBuff = null;
        if (campfireBuffAccessor is not null)
        {
            // The buff is fetched on every call, and a null buff sends the call back to the
            // original.
            campfireBuff = campfireBuffAccessor();
        }

        if (charactersAccessor is null || timebuffAccessor is null || campfireBuff is null)
        {
            RateLimitedDiagnostics.Hit("CampfireProtectionMerge.accessors-unavailable");
            return true;
        }

        var charactersInRadius = charactersAccessor(__instance);
        if (charactersInRadius is null)
        {
            RateLimitedDiagnostics.Hit("CampfireProtectionMerge.charactersInRadius-null");
            return true;
        }

        // Starts true and becomes false once any living player is out of range. With no
        // PlayerHandler it stays true.
        var playersAreResting = true;
        // The campfire's own list is emptied and refilled on each call, not replaced.
        charactersInRadius.Clear();

        var playerHandlerExists = PlayerHandler.Exists;
        if (playerHandlerExists)
        {
            var allPlayerCharacters = PlayerHandler.GetAllPlayerCharacters();
            if (allPlayerCharacters is null)
            {
                RateLimitedDiagnostics.Hit("CampfireProtectionMerge.roster-null");
                return true;
            }

            var campfirePosition = __instance.transform.position;
            var moraleBoostRadius = __instance.moraleBoostRadius;
            for (var index = 0; index < allPlayerCharacters.Count; index++)
            {
                var character = allPlayerCharacters[index];
                // Null entries, characters without data and dead characters are skipped. They
                // neither join the list nor stop the players from counting as resting.
                if (character == null || character.data == null || character.data.dead)
                {
                    continue;
                }

                var characterCenter = character.Center;
                // Written as not-greater-than, so a player exactly on the radius counts as in
                // range. A NaN distance also counts as in range, because the comparison is then
                // false.
                var isInRange = !(Vector3.Distance(
                    campfirePosition,
                    characterCenter) > moraleBoostRadius);
                if (isInRange)
                {
                    charactersInRadius.Add(character);
                }
                else
                {
                    playersAreResting = false;
                }
            }
        }

        var orbFogHandler = Singleton<OrbFogHandler>.Instance;
        // Unity's bool conversion skips a missing or destroyed handler.
        if (orbFogHandler)
        {
            orbFogHandler.PlayersAreResting = playersAreResting;
        }

        var localCharacter = Character.localCharacter;
        // Contains scans the list rebuilt by this call, so only characters added now count.
        var localCharacterCloseToFire = localCharacter != null &&
                                        charactersInRadius.Contains(localCharacter);
        // With no PlayerHandler the list stays empty, yet the buff path still runs for the local
        // character.
        if (playerHandlerExists is false || localCharacterCloseToFire)
        {
            if (localCharacter == null || localCharacter.refs == null)
            {
                RateLimitedDiagnostics.Hit("CampfireProtectionMerge.localCharacter-null");
                // Returning false here still skips the original, although the list and the resting
                // state were already updated.
                return false;
            }

            if (localCharacter.refs.afflictions == null)
            {
                RateLimitedDiagnostics.Hit("CampfireProtectionMerge.afflictions-null");
                return false;
            }

            var afflictions = localCharacter.refs.afflictions;
            // While the character can get hungry, the buff is applied on every call. Otherwise it
            // is applied only when more than 2 seconds have passed since the last stamp. Example:
            // with a stamp of 10.0, a call at 12.5 applies it (2.5 > 2) and a call at 11.9 does
            // not.
            if (afflictions.canGetHungry || Time.time - timebuffAccessor(__instance) > 2f)
            {
                afflictions.AddAffliction(campfireBuff, false);
                // The ref accessor writes the stamp straight into the campfire's private field.
                timebuffAccessor(__instance) = Time.time;
            }
        }

        // Every path that reaches this point skips the original.
        return false;
    }
}
