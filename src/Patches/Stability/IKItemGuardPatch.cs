using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Stability;

/// <summary>
/// Hand-item IK guard for CharacterAnimations.ConfigureIK.
/// The original reads the held item's Hand_L/Hand_R children and the
/// CharacterItems left/right item position and rotation.
///
/// The guard is structural only: it admits character + refs + data + currentItem != null
/// and checks the held item's transform for the Hand_L and Hand_R children.
/// Missing the Hand_L child: ConfigureIK is skipped for this frame.
/// Missing only Hand_R: the left-hand IK target is written here and the original is skipped.
/// With both children present: the original runs unchanged.
/// </summary>
internal static class IKItemGuardPatch
{
    /// <summary>
    /// These are null until Initialize succeeds and again after Reset. Prefix treats a null
    /// character accessor as "let the original run".
    /// </summary>
    private static AccessTools.FieldRef<CharacterAnimations, Character>? _character;
    private static Func<CharacterItems, Item, Vector3>? _getItemPosLeft;
    private static Func<CharacterItems, Item, Quaternion>? _getItemRotLeft;

    internal static void Initialize()
    {
        // Resolving the target first makes Initialize throw if ConfigureIK's signature no longer
        // matches, before any member check or accessor is built.
        var target = ResolveAndValidateTarget();

        // Verify the members the guard reads.
        var characterField = StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterAnimations), "character", typeof(Character));
        // A public field is taken as a changed layout, so initialization throws instead of
        // patching.
        if (characterField.IsPublic)
        {
            throw new InvalidOperationException("CharacterAnimations.character is no longer a private instance field");
        }

        // The right-hand members are only checked here and never called by this class. The
        // accessors built below cover just the left hand.
        StabilityPatchValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
        StabilityPatchValidation.RequireInstanceField(typeof(Character.CharacterRefs), "IKHandTargetLeft", typeof(Transform));
        StabilityPatchValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        StabilityPatchValidation.RequireInstanceProperty(typeof(CharacterData), "currentItem", typeof(Item), requirePublicGetter: true);
        StabilityPatchValidation.RequireInstanceField(typeof(Character.CharacterRefs), "IKHandTargetRight", typeof(Transform));
        var getItemPosLeftMethod = StabilityPatchValidation.RequireInstanceMethod(typeof(CharacterItems), "GetItemPosLeft",
            typeof(Vector3), new[] { typeof(Item) }, false);
        var getItemRotLeftMethod = StabilityPatchValidation.RequireInstanceMethod(typeof(CharacterItems), "GetItemRotLeft",
            typeof(Quaternion), new[] { typeof(Item) }, false);
        StabilityPatchValidation.RequireInstanceMethod(typeof(CharacterItems), "GetItemPosRight", typeof(Vector3),
            new[] { typeof(Item) }, false);
        StabilityPatchValidation.RequireInstanceMethod(typeof(CharacterItems), "GetItemRotRight", typeof(Quaternion),
            new[] { typeof(Item) }, false);
        StabilityPatchValidation.RequireInstanceField(typeof(Character.CharacterRefs), "items", typeof(CharacterItems));
        StabilityPatchValidation.RequireInstanceField(typeof(Character.CharacterRefs), "animationItemTransform", typeof(Transform));

        // Non-public members are included in the lookup, so a member with another type, an indexer
        // or a static getter fails the self-check.
        var transformProperty = typeof(Item).GetProperty("transform",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var transformGetter = transformProperty?.GetGetMethod(nonPublic: true);
        if (transformProperty is null || transformProperty.PropertyType != typeof(Transform)
            || transformProperty.GetIndexParameters().Length != 0 || transformGetter is null || transformGetter.IsStatic)
        {
            throw new InvalidOperationException("Item.transform failed structural self-check");
        }

        // Create the accessors used by the prefix.
        var characterFieldRef = AccessTools.FieldRefAccess<CharacterAnimations, Character>(characterField);
        // An open-instance Func binds the instance method's receiver to its first parameter, so
        // each call passes the CharacterItems explicitly.
        var getItemPosLeft = (Func<CharacterItems, Item, Vector3>)getItemPosLeftMethod.CreateDelegate(
            typeof(Func<CharacterItems, Item, Vector3>));
        var getItemRotLeft = (Func<CharacterItems, Item, Quaternion>)getItemRotLeftMethod.CreateDelegate(
            typeof(Func<CharacterItems, Item, Quaternion>));
        // The statics are assigned only after all three accessors exist, so a throw anywhere above
        // leaves them as they were.
        if (characterFieldRef is null || getItemPosLeft is null || getItemRotLeft is null)
        {
            throw new InvalidOperationException("IKItemGuard accessor creation failed");
        }

        _character = characterFieldRef;
        _getItemPosLeft = getItemPosLeft;
        _getItemRotLeft = getItemRotLeft;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return StabilityPatchValidation.RequireInstanceMethod(
            typeof(CharacterAnimations), "ConfigureIK", typeof(void), Type.EmptyTypes, requirePublic: true);
    }

    internal static void Reset()
    {
        _character = null;
        _getItemPosLeft = null;
        _getItemRotLeft = null;
    }

    /// <summary>
    /// Returning true runs ConfigureIK and false skips it. Every null precondition returns true,
    /// and only the Hand_L and Hand_R checks below skip the original.
    /// </summary>
    internal static bool Prefix(CharacterAnimations __instance)
    {
        // A missing accessor leaves the original untouched.
        AccessTools.FieldRef<CharacterAnimations, Character>? characterRef = _character;
        if (characterRef is null)
        {
            RateLimitedDiagnostics.Hit("IKItemGuard.accessors-unavailable");
            return true;
        }

        var character = characterRef(__instance);

        // Destroyed Unity objects compare equal to null here.
        if (character == null || character.refs is null || character.data == null)
        {
            return true;
        }

        // This target is checked before any Find because the Hand_R branch writes to it.
        if (character.refs.IKHandTargetLeft == null)
        {
            return true;
        }

        var currentItem = character.data.currentItem;
        if (currentItem == null)
        {
            return true;
        }

        // Missing Hand_L child: skip ConfigureIK for this frame.
        if (currentItem.transform.Find("Hand_L") == null)
        {
            RateLimitedDiagnostics.Hit("IKItemGuard.left-hand-node-missing");
            return false;
        }

        // Missing only the Hand_R child: write the left hand here and skip the original.
        if (currentItem.transform.Find("Hand_R") == null)
        {
            // The helper always returns false, so in this case the original never runs.
            return ReproduceLeftHandWrites(character, currentItem);
        }

        // Both children exist: the original must run.
        return true;
    }

    // Writes the left-hand IK target from CharacterItems.GetItemPosLeft/GetItemRotLeft.
    private static bool ReproduceLeftHandWrites(Character character, Item item)
    {
        var getItemPosLeft = _getItemPosLeft;
        var getItemRotLeft = _getItemRotLeft;
        // The null-forgiving operator only quiets the compiler. The == null check below still
        // catches a destroyed target.
        var ikLeft = character.refs.IKHandTargetLeft!;
        var items = character.refs.items;
        var anchor = character.refs.animationItemTransform;
        // If any piece is missing the original is still skipped, since Hand_R is already known to
        // be absent.
        if (getItemPosLeft is null || getItemRotLeft is null || ikLeft == null || items == null || anchor == null)
        {
            RateLimitedDiagnostics.Hit("IKItemGuard.left-hand-write-unavailable");
            return false;
        }

        // An exception from the game methods is counted, and the original is skipped all the same.
        try
        {
            var pos = getItemPosLeft(items, item);
            var rot = getItemRotLeft(items, item);
            // The final pose is pos and rot either way, because SetPositionAndRotation sets the
            // rotation again.
            ikLeft.rotation = rot;
            ikLeft.SetPositionAndRotation(pos, rot);
        }
        catch (Exception)
        {
            RateLimitedDiagnostics.Hit("IKItemGuard.left-hand-write-failed");
            return false;
        }

        // This is counted on success, so the diagnostic tallies frames handled with only Hand_L
        // present.
        RateLimitedDiagnostics.Hit("IKItemGuard.right-hand-node-missing");
        return false;
    }
}
