/*
 * Harmony prefix for Bodypart.AddMovementForce(float) that skips the original when movementForce
 * times the character's worldMovementInput_Lerp is the zero vector. Initialize validates the
 * target and the related force and rig members, then stores an accessor for Bodypart.character.
 * Prefix falls back to the original whenever the accessor, the character or its data is missing.
 * Reset clears the accessor.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale;

internal static class BodypartMovementForceIdentityPatch
{
    /// <summary>
    /// Null until Initialize succeeds, and null again after Reset.
    /// </summary>
    private static AccessTools.FieldRef<Bodypart, Character>? _character;

    internal static void Initialize()
    {
        // The target is checked before the members it relies on.
        ResolveAndValidateTarget();

        var characterField = ScaleValidation.RequireInstanceField(typeof(Bodypart), "character", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "worldMovementInput_Lerp", typeof(Vector3));
        ScaleValidation.RequireInstanceMethod(
            typeof(Bodypart),
            "AddForce",
            typeof(void),
            new[] { typeof(Vector3), typeof(ForceMode) },
            requirePublic: false);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "ApplyForces", typeof(void), Type.EmptyTypes);
        ScaleValidation.RequireInstanceField(typeof(Bodypart), "forcesToAdd", typeof(Vector3));
        var rigField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(Bodypart), "rig", "UnityEngine.Rigidbody");
        ScaleValidation.RequireInstancePropertyByTypeName(rigField.FieldType, "isKinematic", typeof(bool).FullName!);
        ScaleValidation.RequireInstancePropertyByTypeName(rigField.FieldType, "mass", typeof(float).FullName!);

        var accessor = AccessTools.FieldRefAccess<Bodypart, Character>(characterField);
        if (accessor is null)
        {
            throw new InvalidOperationException("BodypartMovementForceIdentity FieldRef creation failed");
        }

        _character = accessor;
    }

    internal static MethodInfo ResolveAndValidateTarget() => ScaleValidation.RequireInstanceMethod(
        typeof(Bodypart),
        "AddMovementForce",
        typeof(void),
        new[] { typeof(float) });

    internal static void Reset() => _character = null;

    /// <summary>
    /// __runOriginal is Harmony's flag for whether an earlier prefix already chose to skip the
    /// original, and returning false keeps that decision.
    /// </summary>
    internal static bool Prefix(Bodypart __instance, float movementForce, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        var characterAccessor = _character;
        if (characterAccessor is null || __instance == null)
        {
            return true;
        }

        var character = characterAccessor(__instance);
        // Unity's overloaded == also treats a destroyed Character as null here.
        if (character == null)
        {
            return true;
        }

        var data = character.data;
        if (data == null)
        {
            return true;
        }

        var input = data.worldMovementInput_Lerp;
        // Example: movementForce 5 with input (0, 0, 0) gives the zero vector, so the original is
        // skipped. With input (0.2, 0, 0) it gives (1, 0, 0), so the original runs.
        var vector = movementForce * input;
        // Each component is compared on its own, so a NaN component counts as nonzero and the
        // original still runs.
        return vector.x != 0f || vector.y != 0f || vector.z != 0f;
    }
}
