/*
 * Guards the emote wheel update against missing references on the local character. The module
 * registers a prefix-only patch definition whose factory is passed to the context. Initialize
 * resolves the target and checks by reflection every field and property the guard relies on,
 * throwing when one is missing or has another type. Prefix walks the same chain the update reads
 * and skips it only when a needed reference is absent; it holds no state, so Reset has nothing to
 * do.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Stability;

internal sealed class EmoteWheelGuardModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        // The definition is built by a lambda, so it is created only when the context invokes it.
        context.Register(
            PatchId.EmoteWheelGuard,
            () => new PatchDefinition(
                PatchId.EmoteWheelGuard,
                initialize: EmoteWheelGuardPatch.Initialize,
                resolveTarget: EmoteWheelGuardPatch.ResolveAndValidateTarget,
                prefix: () => new HarmonyMethod(
                    typeof(EmoteWheelGuardPatch),
                    nameof(EmoteWheelGuardPatch.Prefix)),
                postfix: null,
                transpiler: null,
                finalizer: null,
                reset: EmoteWheelGuardPatch.Reset));
    }
}

/// <summary>
/// Guard in front of GUIManager.UpdateEmoteWheel. Vanilla reads the local
/// character's data, and unless the character is dead its refs.stats, and
/// where emoting is possible its input. The prefix skips the update only
/// when one of those references is missing; otherwise vanilla runs
/// unchanged. Rejections are only counted through the rate-limited
/// diagnostics.
/// </summary>
internal static class EmoteWheelGuardPatch
{
    internal static void Initialize()
    {
        // The target is resolved first, so a missing UpdateEmoteWheel fails before any member
        // checks run.
        _ = ResolveAndValidateTarget();

        // DeclaredOnly with Public and Static: the field must be declared on Character itself, not
        // inherited.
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

        StabilityPatchValidation.RequireInstanceField(
            typeof(Character),
            "data",
            typeof(CharacterData));
        StabilityPatchValidation.RequireInstanceField(
            typeof(Character),
            "refs",
            typeof(Character.CharacterRefs));
        StabilityPatchValidation.RequireInstanceField(
            typeof(Character.CharacterRefs),
            "stats",
            typeof(CharacterStats));
        StabilityPatchValidation.RequireInstanceField(
            typeof(Character),
            "input",
            typeof(CharacterInput));
        StabilityPatchValidation.RequireInstanceProperty(
            typeof(CharacterData),
            "dead",
            typeof(bool),
            requirePublicGetter: true);
        StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterStats),
            "won",
            typeof(bool));
        // A non-public getter is accepted here, unlike the dead property, which must be public.
        StabilityPatchValidation.RequireInstanceProperty(
            typeof(GUIManager),
            "canEmote",
            typeof(bool),
            requirePublicGetter: false);
        StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterInput),
            "emoteIsPressed",
            typeof(bool));
        StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterData),
            "usingEmoteWheel",
            typeof(bool));
    }

    internal static MethodInfo ResolveAndValidateTarget() =>
        StabilityPatchValidation.RequireInstanceMethod(
            typeof(GUIManager),
            "UpdateEmoteWheel",
            typeof(void),
            Type.EmptyTypes,
            requirePublic: false);

    /// <summary>
    /// No fields are kept between calls, so there is nothing to clear.
    /// </summary>
    internal static void Reset()
    {
        // Stateless: nothing to reset.
    }

    /// <summary>
    /// True runs the vanilla method unchanged. False skips it, only when a
    /// reference vanilla would dereference on this frame is missing.
    /// </summary>
    internal static bool Prefix()
    {
        Character? local = Character.localCharacter;
        if (!local)
        {
            RateLimitedDiagnostics.Hit(
                "EmoteWheelGuard.localCharacter-unavailable");
            return false;
        }

        CharacterData? data = local.data;
        // A plain reference check: data is not tested with the implicit bool test used for the
        // character.
        if (data is null)
        {
            RateLimitedDiagnostics.Hit(
                "EmoteWheelGuard.data-unavailable");
            return false;
        }

        bool mayEmote;
        // A dead character cannot emote, so refs and stats are never read; a dead character with
        // null refs still runs the update.
        if (data.dead)
        {
            mayEmote = false;
        }
        else
        {
            Character.CharacterRefs? refs = local.refs;
            if (refs is null)
            {
                RateLimitedDiagnostics.Hit(
                    "EmoteWheelGuard.refs-unavailable");
                return false;
            }

            CharacterStats? stats = refs.stats;
            if (stats is null)
            {
                RateLimitedDiagnostics.Hit(
                    "EmoteWheelGuard.stats-unavailable");
                return false;
            }

            // A character that has won cannot emote, so its input is not required.
            mayEmote = !stats.won;
        }

        // Input is only needed when emoting is possible. Example: alive, not won, input null gives
        // false; alive, won, input null gives true.
        if (mayEmote && local.input is null)
        {
            RateLimitedDiagnostics.Hit(
                "EmoteWheelGuard.input-unavailable");
            return false;
        }

        return true;
    }
}
