/*
 * Harmony prefix for Bodypart.Drag(float, bool) that skips the original call when the drag it
 * would apply comes out to exactly 1. Initialize checks the target and the members involved, then
 * stores a field accessor for Bodypart.character. Prefix reads that accessor, and while it is null
 * the original runs. Reset clears it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale;

internal static class BodypartDragIdentityPatch
{
    private const string RigidbodyTypeName = "UnityEngine.Rigidbody";

    /// <summary>
    /// Set only at the end of Initialize, after every check has passed. While it is null, Prefix
    /// always lets the original run.
    /// </summary>
    private static AccessTools.FieldRef<Bodypart, Character>? _character;

    internal static void Initialize()
    {
        // Resolving the target first means a missing Drag overload stops Initialize before any
        // other member is checked.
        ResolveAndValidateTarget();

        // Only the character field's FieldInfo is kept. The other checks confirm that the data,
        // ragdoll-control and rig members exist with the expected types.
        var characterField = ScaleValidation.RequireInstanceField(typeof(Bodypart), "character", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "currentRagdollControll", typeof(float));
        var rigField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(Bodypart), "rig", RigidbodyTypeName);
        ScaleValidation.RequireInstancePropertyByTypeName(rigField.FieldType, "isKinematic", typeof(bool).FullName!);
        ScaleValidation.RequireInstancePropertyByTypeName(rigField.FieldType, "linearVelocity", "UnityEngine.Vector3");
        ScaleValidation.RequireInstancePropertyByTypeName(rigField.FieldType, "angularVelocity", "UnityEngine.Vector3");

        var accessor = AccessTools.FieldRefAccess<Bodypart, Character>(characterField);
        if (accessor is null)
        {
            throw new InvalidOperationException("BodypartDragIdentity FieldRef creation failed");
        }

        _character = accessor;
    }

    internal static MethodInfo ResolveAndValidateTarget() => ScaleValidation.RequireInstanceMethod(
        typeof(Bodypart),
        "Drag",
        typeof(void),
        new[] { typeof(float), typeof(bool) });

    internal static void Reset() => _character = null;

    /// <summary>
    /// Under Harmony's prefix rules, returning false skips Bodypart.Drag and returning true runs it
    /// unchanged.
    /// </summary>
    internal static bool Prefix(Bodypart __instance, float drag, bool ignoreRagdoll)
    {
        // Read once, so the null check and the later call use the same accessor.
        var characterAccessor = _character;
        if (characterAccessor is null || __instance == null)
        {
            return true;
        }

        float effectiveDrag = drag;
        // When ignoreRagdoll is set, the passed drag is compared to 1 directly.
        if (!ignoreRagdoll)
        {
            var character = characterAccessor(__instance);
            if (character is null)
            {
                return true;
            }

            var data = character.data;
            if (data is null)
            {
                return true;
            }

            // Preserve original floating-point order, then suppress only the exact no-op.
            effectiveDrag = Mathf.Lerp(1f, drag, data.currentRagdollControll);
        }

        // Mathf.Lerp clamps its factor to 0..1. With drag 0.8, a control of 0.5 gives 0.9 and the
        // original runs, while a control of 0 gives exactly 1 and the original is skipped.
        return effectiveDrag != 1f;
    }
}
