/*
 * Guards CharacterRopeHandling.Climbing with a prefix that lets the climb step run only when the
 * held rope has a climbing API and a non-empty segment list. When the API or segments are missing,
 * it skips the step for that frame and copies ropeClimbNormal into ropeClimbWorldNormal.
 * Initialize checks the needed character, data, rope and climbing-API members and stores the
 * accessor for the private character field. Until Initialize has stored that accessor, or after
 * Reset, Prefix lets Climbing run untouched. Cases it cannot judge, such as a missing character,
 * data, rope or photonView, also leave Climbing to run as normal.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using PhotonView = Photon.Pun.PhotonView;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Stability;

internal static class RopeSegmentGuardPatch
{
    private static AccessTools.FieldRef<CharacterRopeHandling, Character>? _character;

    internal static void Initialize()
    {
        ResolveAndValidateTarget();
        var characterField = StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterRopeHandling), "character", typeof(Character));
        // The accessor is built for a non-public field; a public field is treated as a structural
        // change and rejected.
        if (characterField.IsPublic)
        {
            throw new InvalidOperationException("CharacterRopeHandling.character is no longer a private instance field");
        }

        StabilityPatchValidation.RequireInstanceField(typeof(Character), nameof(Character.data), typeof(CharacterData));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.heldRope), typeof(Rope));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.isRopeClimbing), typeof(bool));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.ropePercent), typeof(float));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.ropeClimbWorldNormal), typeof(Vector3));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.ropeClimbWorldUp), typeof(Vector3));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.ropeClimbNormal), typeof(Vector3));
        StabilityPatchValidation.RequireInstanceField(typeof(Rope), "climbingAPI", typeof(RopeClimbingAPI));
        var photonViewProperty = typeof(Rope).GetProperty("photonView",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var photonViewGetter = photonViewProperty?.GetGetMethod(nonPublic: true);
        // The photonView getter must be an instance, non-indexed getter whose return type's full
        // name is Photon.Pun.PhotonView; anything else throws.
        bool photonViewValid = photonViewProperty != null
            && photonViewGetter != null
            && !photonViewGetter.IsStatic
            && photonViewProperty.GetIndexParameters().Length == 0
            && photonViewGetter.ReturnType.FullName == "Photon.Pun.PhotonView";
        if (!photonViewValid)
        {
            throw new InvalidOperationException("Rope.photonView failed structural self-check");
        }

        StabilityPatchValidation.RequireInstanceMethod(typeof(Rope), nameof(Rope.GetRopeSegments),
            typeof(System.Collections.Generic.List<Transform>), Type.EmptyTypes, true);
        StabilityPatchValidation.RequireInstanceMethod(typeof(RopeClimbingAPI), nameof(RopeClimbingAPI.GetUp),
            typeof(Vector3), new[] { typeof(float) }, true);
        StabilityPatchValidation.RequireInstanceMethod(typeof(RopeClimbingAPI), nameof(RopeClimbingAPI.GetSegmentFromPercent),
            typeof(Transform), new[] { typeof(float) }, true);
        var characterRef = AccessTools.FieldRefAccess<CharacterRopeHandling, Character>(characterField);
        if (characterRef is null)
        {
            throw new InvalidOperationException("RopeSegmentGuard accessor creation failed");
        }

        _character = characterRef;
    }

    /// <summary>
    /// Climbing is matched without requiring it to be public, unlike the other targets in this
    /// folder.
    /// </summary>
    internal static MethodInfo ResolveAndValidateTarget()
    {
        return StabilityPatchValidation.RequireInstanceMethod(
            typeof(CharacterRopeHandling), nameof(CharacterRopeHandling.Climbing), typeof(void),
            Type.EmptyTypes, false);
    }

    internal static void Reset()
    {
        _character = null;
    }

    internal static bool Prefix(CharacterRopeHandling __instance)
    {
        AccessTools.FieldRef<CharacterRopeHandling, Character>? characterRef = _character;
        if (characterRef is null)
        {
            RateLimitedDiagnostics.Hit("RopeSegmentGuard.accessors-unavailable");
            return true;
        }

        var character = characterRef(__instance);
        // Data is read only when the character is present, so both null cases fall into the single
        // check below and Climbing still runs.
        var data = character != null ? character.data : null;
        if (character == null || data == null)
        {
            RateLimitedDiagnostics.Hit("RopeSegmentGuard.character-unavailable");
            return true;
        }

        var rope = data.heldRope;
        // No held rope, or a rope without a photonView, is left entirely to Climbing without a
        // diagnostic.
        if (rope == null || rope.photonView == null)
            return true;

        if (rope.climbingAPI == null)
        {
            RateLimitedDiagnostics.Hit("RopeSegmentGuard.climbingAPI-null");
            return Defer(data);
        }

        // Segments are fetched only after the climbing API has been confirmed present; a null list
        // and an empty list take separate diagnostics but the same deferral.
        var segments = rope.GetRopeSegments();
        if (segments == null)
        {
            RateLimitedDiagnostics.Hit("RopeSegmentGuard.segments-null");
            return Defer(data);
        }

        if (segments.Count == 0)
        {
            RateLimitedDiagnostics.Hit("RopeSegmentGuard.segments-empty");
            return Defer(data);
        }

        return true;
    }

    /// <summary>
    /// Skipping Climbing leaves its per-frame writes undone; copying ropeClimbNormal into
    /// ropeClimbWorldNormal keeps the world-space normal equal to the local normal for that frame.
    /// </summary>
    private static bool Defer(CharacterData data)
    {
        data.ropeClimbWorldNormal = data.ropeClimbNormal;
        return false;
    }
}
