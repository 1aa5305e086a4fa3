/*
 * Replaces the per-frame animation update with a reduced version for characters that
 * RemoteRagdollLod marks for downgrade. Initialize checks that the members the reduced path
 * touches exist with the expected types. It then caches field accessors, a SetAnimSpeed delegate
 * and two animator parameter hashes, and takes a RemoteRagdollLod hold. Reset clears that cache
 * and releases the hold only if one was taken. Prefix runs the original Update whenever a cached
 * accessor or a required reference is missing, so incomplete setup falls back to normal behaviour
 * rather than skipping work.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

/// <summary>CharacterAnimations.Update: for a downgraded remote character, skips the original and runs an excerpt of its tail.</summary>
internal static class RemoteRagdollLodAnimatorPatch
{
    /// <summary>
    /// Set by Initialize and read by Prefix every frame; null before a successful Initialize and
    /// again after Reset, which Prefix treats as a reason to run the original Update.
    /// </summary>
    private static AccessTools.FieldRef<CharacterAnimations, Character> _character;
    private static AccessTools.FieldRef<CharacterAnimations, bool> _emoting;
    private static AccessTools.FieldRef<CharacterAnimations, float> _sinceEmoteStart;
    private static Action<CharacterAnimations> _setAnimSpeed;
    private static int _emoteHash;
    private static int _inWaterHash;
    /// <summary>
    /// True only between a successful Initialize and Reset, so each Acquire is matched by exactly
    /// one Release.
    /// </summary>
    private static bool _acquired;

    internal static void Initialize()
    {
        // Checks the patched Update method before the members that the replacement path reads.
        ResolveAndValidateTarget();

        var characterField = ScaleValidation.RequireInstanceField(
            typeof(CharacterAnimations), "character", typeof(Character));
        var emotingField = ScaleValidation.RequireInstanceField(
            typeof(CharacterAnimations), "emoting", typeof(bool));
        var sinceEmoteStartField = ScaleValidation.RequireInstanceField(
            typeof(CharacterAnimations), "sinceEmoteStart", typeof(float));
        // The results of these checks are not kept; Prefix reaches these members through ordinary
        // compiled member access.
        ScaleValidation.RequireInstanceField(
            typeof(Character.CharacterRefs), "animator", typeof(Animator));
        ScaleValidation.RequireStaticMethod(
            typeof(Animator), nameof(Animator.StringToHash), typeof(int),
            new[] { typeof(string) }, true);
        ScaleValidation.RequireInstanceMethod(
            typeof(Animator), nameof(Animator.SetBool), typeof(void),
            new[] { typeof(int), typeof(bool) }, true);
        ScaleValidation.RequireInstanceMethod(
            typeof(Animator), nameof(Animator.SetFloat), typeof(void),
            new[] { typeof(int), typeof(float) }, true);
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(typeof(Character), "input", typeof(CharacterInput));
        ScaleValidation.RequireInstanceField(
            typeof(Character), "refs", typeof(Character.CharacterRefs));
        ScaleValidation.RequireInstanceField(
            typeof(Character.CharacterRefs), "animationPositionTransform", typeof(Transform));
        ScaleValidation.RequireInstanceField(
            typeof(Character.CharacterRefs), "hip", typeof(Bodypart));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "myersDistance", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "inWater", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterAnimations), "throwTime", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "sinceGrounded", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterInput), "movementInput", typeof(Vector2));
        ScaleValidation.RequireInstanceField(typeof(CharacterInput), "jumpWasPressed", typeof(bool));
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterAnimations), "LateUpdate", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterAnimations), "HandleIK", typeof(void), Type.EmptyTypes, false);
        var setAnimSpeed = ScaleValidation.RequireInstanceMethod(
            typeof(CharacterAnimations), "SetAnimSpeed", typeof(void), Type.EmptyTypes, false);

        var character = AccessTools.FieldRefAccess<CharacterAnimations, Character>(characterField);
        var emoting = AccessTools.FieldRefAccess<CharacterAnimations, bool>(emotingField);
        var sinceEmoteStart =
            AccessTools.FieldRefAccess<CharacterAnimations, float>(sinceEmoteStartField);
        var setAnimSpeedDelegate =
            ScaleExperimentalEmit.CreateDelegate<Action<CharacterAnimations>>(setAnimSpeed);
        // Any accessor that fails to build aborts Initialize before Acquire, so a failed setup
        // leaves no hold for Reset to release.
        if (character == null || emoting == null || sinceEmoteStart == null ||
            setAnimSpeedDelegate == null)
        {
            throw new InvalidOperationException(
                "RemoteRagdollLodAnimator FieldRef creation failed");
        }

        var emoteHash = Animator.StringToHash("Emote");
        var inWaterHash = Animator.StringToHash("InWater");
        // The hold is taken only after every check and accessor build has succeeded, and _acquired
        // is set right after it so Reset knows to release.
        RemoteRagdollLod.Acquire();
        _acquired = true;
        _character = character;
        _emoting = emoting;
        _sinceEmoteStart = sinceEmoteStart;
        _setAnimSpeed = setAnimSpeedDelegate;
        _emoteHash = emoteHash;
        _inWaterHash = inWaterHash;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return ScaleValidation.RequireInstanceMethod(
            typeof(CharacterAnimations), "Update", typeof(void), Type.EmptyTypes, false);
    }

    /// <summary>
    /// Clearing the accessors means a later Prefix call sees a null _character and lets the
    /// original Update run.
    /// </summary>
    internal static void Reset()
    {
        _character = null;
        _emoting = null;
        _sinceEmoteStart = null;
        _setAnimSpeed = null;
        _emoteHash = 0;
        _inWaterHash = 0;
        if (_acquired)
        {
            _acquired = false;
            RemoteRagdollLod.Release();
        }
    }

    /// <summary>
    /// Returns false to skip CharacterAnimations.Update and true to let it run; if an earlier
    /// prefix already skipped the original, this one keeps it skipped and does nothing.
    /// </summary>
    internal static bool Prefix(CharacterAnimations __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        // The static is read once so the null check and the call use the same delegate.
        var accessor = _character;
        if (accessor == null)
        {
            RateLimitedDiagnostics.Hit("RemoteRagdollLodAnimator.accessor-unavailable");
            return true;
        }

        var character = accessor(__instance);
        if (character == null)
        {
            RateLimitedDiagnostics.Hit("RemoteRagdollLodAnimator.character-null");
            return true;
        }

        // Characters that are not downgraded get the full original Update.
        if (!RemoteRagdollLod.ShouldDowngrade(character))
        {
            return true;
        }

        var data = character.data;
        var refs = character.refs;
        var setAnimSpeed = _setAnimSpeed;
        var emoting = _emoting;
        var sinceEmoteStart = _sinceEmoteStart;
        // If anything the reduced path needs is missing, the full Update runs instead of a partial
        // one.
        if (data == null || refs == null || refs.animationPositionTransform == null ||
            setAnimSpeed == null || emoting == null || sinceEmoteStart == null)
        {
            return true;
        }

        var hip = refs.hip;
        var animator = refs.animator;
        if (hip == null || hip.transform == null || animator == null || character.input == null)
        {
            return true;
        }

        // Reduced tail: pins the animation position to the hip, refreshes anim speed, counts down
        // throw time, ends finished emotes and passes inWater to the animator.
        refs.animationPositionTransform.position = hip.transform.position;
        setAnimSpeed(__instance);

        var deltaTime = Time.deltaTime;
        // throwTime counts down by frame time and is clamped at zero; e.g. 0.01 minus a deltaTime
        // of 0.016 gives -0.006, which is set to 0.
        __instance.throwTime -= deltaTime;
        if (__instance.throwTime <= 0f)
        {
            __instance.throwTime = 0f;
        }

        // The emote timer advances every frame, whether or not an emote is playing.
        sinceEmoteStart(__instance) += deltaTime;
        if (emoting(__instance))
        {
            var since = sinceEmoteStart(__instance);
            // An emote ends after more than 2 s, or after more than 0.7 s if movement input
            // exceeds 0.1, jump was pressed, or the character has been ungrounded over 0.2 s; e.g.
            // at 1.0 s with input magnitude 0.5 it ends, while at 1.0 s standing grounded it
            // continues.
            if (since > 2f || (since > 0.7f &&
                (character.input.movementInput.magnitude > 0.1f ||
                 character.input.jumpWasPressed ||
                 data.sinceGrounded > 0.2f)))
            {
                animator.SetBool(_emoteHash, false);
                emoting(__instance) = false;
            }
        }

        // SetFloat reads inWater before it is overwritten below, so the animator receives the
        // value the data held when Prefix began.
        animator.SetFloat(_inWaterHash, data.inWater);
        // A downgraded character gets these fixed values every frame: myersDistance 1000 and
        // inWater 1.
        data.myersDistance = 1000f;
        data.inWater = 1f;
        return false;
    }
}
