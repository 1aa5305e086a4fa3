/*
 * Rebuilds CharacterData.UpdateHasParachute as a Harmony prefix that nearly always returns false,
 * so its own result replaces the game method's. The prefix first clears hasParachute,
 * currentParachuteSlot and currentParachuteItem. It then looks for a parachute in a fixed order
 * and stops at the first hit: the held item's tag, then each non-empty inventory slot's prefab,
 * then the active backpack visuals. Initialize must run first: it checks every member the prefix
 * reads and stores the two character accessors. Without them the prefix hands control back to the
 * game method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Stability;

/// <summary>
/// Replacement prefix for CharacterData.UpdateHasParachute that checks the held item,
/// the inventory slots and the backpack visuals while tolerating destroyed or missing
/// references along the way.
/// </summary>
internal static class ParachutePatch
{
    /// <summary>
    /// Reads the private-or-public `character` field of the CharacterData being updated; null until
    /// Initialize succeeds and again after Reset.
    /// </summary>
    private static AccessTools.FieldRef<CharacterData, Character>? _character;
    /// <summary>
    /// Reads the backpack handler's own `character` field, so the backpack step can confirm the
    /// handler belongs to the same character.
    /// </summary>
    private static AccessTools.FieldRef<CharacterBackpackHandler, Character>? _handlerCharacter;

    internal static void Initialize()
    {
        var characterField = StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterData), "character", typeof(Character));
        var handlerCharacterField = StabilityPatchValidation.RequireInstanceField(
            typeof(CharacterBackpackHandler), "character", typeof(Character));
        ValidateCharacterStructure();
        ValidateCharacterDataStructure();
        ValidateInventoryStructure();
        ValidateBackpackStructure();
        ValidateEngineMembers();

        var characterRef = AccessTools.FieldRefAccess<CharacterData, Character>(characterField);
        var handlerCharacterRef = AccessTools.FieldRefAccess<CharacterBackpackHandler, Character>(handlerCharacterField);
        if (characterRef is null || handlerCharacterRef is null)
        {
            throw new InvalidOperationException("Parachute FieldRef accessor creation failed");
        }

        _character = characterRef;
        _handlerCharacter = handlerCharacterRef;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return StabilityPatchValidation.RequireInstanceMethod(
            typeof(CharacterData), nameof(CharacterData.UpdateHasParachute), typeof(void),
            Type.EmptyTypes, requirePublic: true);
    }

    internal static void Reset()
    {
        _character = null;
        _handlerCharacter = null;
    }

    /// <summary>
    /// Harmony passes __runOriginal as false when an earlier prefix has already chosen to skip the
    /// method; this prefix then also skips and writes nothing.
    /// </summary>
    internal static bool Prefix(CharacterData __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        AccessTools.FieldRef<CharacterData, Character>? characterRef = _character;
        // Without the accessor, returning true lets the game method compute the flags itself.
        if (characterRef is null)
        {
            RateLimitedDiagnostics.Hit("Parachute.accessors-unavailable");
            return true;
        }

        var character = characterRef(__instance);
        // For the scoutmaster the method is skipped before the fields are cleared, so whatever
        // parachute state the data already held is kept.
        if (character != null && character.isScoutmaster)
        {
            return false;
        }

        // Clearing first means every early `return false` below leaves the character with no
        // parachute. For example, a missing player or a failed player lookup ends with
        // hasParachute false.
        __instance.hasParachute = false;
        __instance.currentParachuteSlot = null;
        __instance.currentParachuteItem = null;
        if (character == null)
        {
            RateLimitedDiagnostics.Hit("Parachute.character-null-or-destroyed");
            return false;
        }

        var data = character.data;
        if (data == null)
        {
            RateLimitedDiagnostics.Hit("Parachute.characterData-null-or-destroyed");
            return false;
        }

        var heldItem = data.currentItem;
        if (heldItem != null)
        {
            // A held item whose gameObject is missing is only counted; the search goes on to the
            // inventory slots instead of stopping.
            var heldObject = heldItem.gameObject;
            if (heldObject == null)
            {
                RateLimitedDiagnostics.Hit("Parachute.held-gameObject-null-or-destroyed");
            }
            else if (heldObject.CompareTag("Parachute"))
            {
                __instance.currentParachuteItem = heldItem;
                __instance.hasParachute = true;
                return false;
            }
        }

        Player? player;
        // Any exception from the player getter is caught and counted, and the method ends with the
        // cleared state instead of propagating the error.
        try
        {
            player = character.player;
        }
        catch (Exception)
        {
            RateLimitedDiagnostics.Hit("Parachute.player-lookup-failed");
            return false;
        }

        if (player is null)
        {
            // A null player is expected for bots, so only non-bot characters record a diagnostic;
            // both cases end with no parachute.
            if (!character.isBot)
            {
                RateLimitedDiagnostics.Hit("Parachute.player-null-or-destroyed");
            }
            return false;
        }

        var itemSlots = player.itemSlots;
        if (itemSlots is null)
        {
            RateLimitedDiagnostics.Hit("Parachute.itemSlots-null");
            return false;
        }

        // Slots are scanned in array order and the first parachute-tagged prefab wins. For
        // example, with parachutes in slots 1 and 3, currentParachuteSlot becomes slot 1 and
        // currentParachuteItem stays null.
        foreach (var slot in itemSlots)
        {
            if (slot is null)
            {
                RateLimitedDiagnostics.Hit("Parachute.slot-null");
                continue;
            }
            // Empty slots are skipped before their prefab is read; null slots and missing prefabs
            // or gameObjects are counted and skipped, never fatal.
            if (slot.IsEmpty()) continue;
            var item = slot.prefab;
            if (item == null)
            {
                RateLimitedDiagnostics.Hit("Parachute.nonempty-prefab-null-or-destroyed");
            }
            else if (item.gameObject == null)
            {
                RateLimitedDiagnostics.Hit("Parachute.prefab-gameObject-null-or-destroyed");
            }
            else if (item.CompareTag("Parachute"))
            {
                __instance.currentParachuteSlot = slot;
                __instance.hasParachute = true;
                return false;
            }
        }

        var refs = character.refs;
        if (refs is null)
        {
            RateLimitedDiagnostics.Hit("Parachute.characterRefs-null");
            return false;
        }

        var handler = refs.backpackHandler;
        if (handler == null)
        {
            RateLimitedDiagnostics.Hit("Parachute.backpackHandler-null-or-destroyed");
            return false;
        }

        // If this accessor is missing, returning true runs the game method after the fields above
        // were already cleared, so that method decides the final values.
        AccessTools.FieldRef<CharacterBackpackHandler, Character>? handlerCharacterRef = _handlerCharacter;
        if (handlerCharacterRef is null)
        {
            RateLimitedDiagnostics.Hit("Parachute.accessors-unavailable");
            return true;
        }

        // The handler must report this exact character as its owner; a null or different owner
        // ends the search with no parachute.
        var handlerCharacter = handlerCharacterRef(handler);
        if (handlerCharacter == null || handlerCharacter != character)
        {
            RateLimitedDiagnostics.Hit("Parachute.backpackHandler-owner-invalid");
            return false;
        }

        // No backpack slot ends the search with no parachute, before the visuals are asked.
        if (player.backpackSlot is null)
        {
            RateLimitedDiagnostics.Hit("Parachute.backpackSlot-null");
            return false;
        }

        var visuals = handler.activeBackpackVisuals;
        // ContainsParachute fills `parachute` through its out parameter. A hit sets only
        // currentParachuteItem; currentParachuteSlot stays null for backpack parachutes.
        if (visuals != null && visuals.ContainsParachute(out var parachute))
        {
            __instance.currentParachuteItem = parachute;
            __instance.hasParachute = true;
        }
        // Every path reaching here skips the game method, whether or not the backpack held a
        // parachute.
        return false;
    }

    /// <summary>
    /// Each Validate helper throws InvalidOperationException on the first member whose name, type
    /// or accessibility no longer matches what the prefix reads.
    /// </summary>
    private static void ValidateCharacterStructure()
    {
        StabilityPatchValidation.RequireInstanceField(typeof(Character), nameof(Character.isScoutmaster), typeof(bool));
        StabilityPatchValidation.RequireInstanceField(typeof(Character), nameof(Character.isBot), typeof(bool));
        StabilityPatchValidation.RequireInstanceField(typeof(Character), nameof(Character.data), typeof(CharacterData));
        StabilityPatchValidation.RequireInstanceProperty(typeof(Character), nameof(Character.player), typeof(Player), requirePublicGetter: true);
        StabilityPatchValidation.RequireInstanceField(typeof(Character), nameof(Character.refs), typeof(Character.CharacterRefs));
    }

    private static void ValidateCharacterDataStructure()
    {
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.hasParachute), typeof(bool));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.currentParachuteSlot), typeof(ItemSlot));
        StabilityPatchValidation.RequireInstanceField(typeof(CharacterData), nameof(CharacterData.currentParachuteItem), typeof(Item));
        StabilityPatchValidation.RequireInstanceProperty(typeof(CharacterData), nameof(CharacterData.currentItem), typeof(Item), requirePublicGetter: true);
    }

    private static void ValidateInventoryStructure()
    {
        StabilityPatchValidation.RequireInstanceField(typeof(Player), nameof(Player.itemSlots), typeof(ItemSlot[]));
        StabilityPatchValidation.RequireInstanceField(typeof(Player), nameof(Player.backpackSlot), typeof(BackpackSlot));
        StabilityPatchValidation.RequireInstanceMethod(typeof(ItemSlot), nameof(ItemSlot.IsEmpty), typeof(bool),
            Type.EmptyTypes, true);
        StabilityPatchValidation.RequireInstanceProperty(typeof(ItemSlot), nameof(ItemSlot.prefab), typeof(Item), requirePublicGetter: true);
    }

    private static void ValidateBackpackStructure()
    {
        StabilityPatchValidation.RequireInstanceField(typeof(Character.CharacterRefs),
            nameof(Character.CharacterRefs.backpackHandler), typeof(CharacterBackpackHandler));
        StabilityPatchValidation.RequireInstanceProperty(typeof(CharacterBackpackHandler),
            nameof(CharacterBackpackHandler.activeBackpackVisuals), typeof(BackpackOnBackVisuals), requirePublicGetter: true);
        StabilityPatchValidation.RequireInstanceField(typeof(BackpackSlot),
            nameof(BackpackSlot.backpackType), typeof(BackpackSlot.BackpackType));
        // MakeByRefType matches ref, in and out parameters alike, so the parameter flags are
        // checked afterwards to insist on a plain out parameter.
        var visualsMethod = StabilityPatchValidation.RequireInstanceMethod(typeof(BackpackVisuals),
            nameof(BackpackVisuals.ContainsParachute), typeof(bool), new[] { typeof(Item).MakeByRefType() }, true);
        var parameter = visualsMethod.GetParameters()[0];
        if (!parameter.IsOut || parameter.IsIn)
        {
            throw new InvalidOperationException("BackpackVisuals.ContainsParachute parameter is no longer an out Item");
        }
    }

    private static void ValidateEngineMembers()
    {
        var gameObject = typeof(Item).GetProperty(
            nameof(UnityEngine.Behaviour.gameObject),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var getter = gameObject?.GetGetMethod(nonPublic: true);
        if (gameObject is null || gameObject.PropertyType != typeof(GameObject)
            || gameObject.GetIndexParameters().Length != 0 || getter is null || getter.IsStatic)
        {
            throw new InvalidOperationException("Item.gameObject failed structural self-check");
        }

        // The prefix calls CompareTag on a GameObject for the held item and directly on Item for
        // slot prefabs, so both overloads are checked.
        var compareTag = typeof(GameObject).GetMethod(
            nameof(GameObject.CompareTag),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(string) }, null);
        if (compareTag is null || compareTag.IsStatic || compareTag.ReturnType != typeof(bool))
        {
            throw new InvalidOperationException("GameObject.CompareTag failed structural self-check");
        }

        var itemCompareTag = typeof(Item).GetMethod(
            nameof(GameObject.CompareTag),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(string) }, null);
        if (itemCompareTag is null || itemCompareTag.IsStatic || itemCompareTag.ReturnType != typeof(bool))
        {
            throw new InvalidOperationException("Item.CompareTag failed structural self-check");
        }
    }
}
