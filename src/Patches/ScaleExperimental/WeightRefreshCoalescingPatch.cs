/*
 * Coalesces repeated calls to CharacterItems.RefreshAllCharacterCarryWeightRPC made within one
 * frame while the inputs the signature covers are unchanged. The prefix hashes the player roster,
 * held and backpack items, carried players, sticky items, thorns and the ascent damage multiplier
 * into one integer. The original runs on the first call, when the frame has advanced, or when the
 * signature differs from the stored one. The three static fields record the last call that was let
 * through. Initialize, Reset and every fallback path clear them, so the next call after any
 * failure runs. A call is skipped only when every lookup succeeds and both frame and signature
 * match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental
{
    /// <summary>
    /// Hands the coalescing patch to the module context as a factory lambda that pairs the
    /// initializer, the target resolver, the prefix method and the reset callback.
    /// </summary>
    internal sealed class WeightRefreshCoalescingModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.WeightRefreshCoalescing, () => new PatchDefinition(
                PatchId.WeightRefreshCoalescing,
                WeightRefreshCoalescingPatch.Initialize,
                WeightRefreshCoalescingPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(
                    typeof(WeightRefreshCoalescingPatch), "Prefix"),
                reset: WeightRefreshCoalescingPatch.Reset));
        }
    }

    internal static class WeightRefreshCoalescingPatch
    {
        /// <summary>
        /// False means no refresh is on record, so the next call always runs the original
        /// regardless of frame or signature.
        /// </summary>
        private static bool _hasRun;
        /// <summary>
        /// Time.frameCount at the last call that was let through. It is compared for equality only.
        /// </summary>
        private static int _lastRefreshFrame;
        /// <summary>
        /// Signature of the inputs at the last call that was let through.
        /// </summary>
        private static int _lastSignature;

        internal static void Initialize()
        {
            // Every check below throws on a mismatch, so the state is cleared only once all of
            // them pass.
            ResolveAndValidateTarget();
            ScaleValidation.RequireStaticMethod(
                typeof(PlayerHandler), "GetAllPlayerCharacters", typeof(List<Character>),
                Type.EmptyTypes, true);
            ScaleValidation.RequireStaticProperty(
                typeof(PlayerHandler), "Exists", typeof(bool));
            ScaleValidation.RequireInstanceField(
                typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "afflictions", typeof(CharacterAfflictions));
            ScaleValidation.RequireInstanceField(
                typeof(CharacterAfflictions), "physicalThorns", typeof(List<ThornOnMe>));
            ScaleValidation.RequireInstanceField(
                typeof(ThornOnMe), "stuckIn", typeof(bool));
            ScaleValidation.RequireInstanceField(
                typeof(ThornOnMe), "type", typeof(int));
            ScaleValidation.RequireInstanceMethod(
                typeof(ThornOnMe), "GetThornDamage", typeof(int),
                Type.EmptyTypes, true);
            ScaleValidation.RequireStaticProperty(
                typeof(Ascents), "etcDamageMultiplier", typeof(float));
            ScaleValidation.RequireInstanceMethod(
                typeof(CharacterAfflictions), "UpdateWeight", typeof(void),
                Type.EmptyTypes, false);
            ScaleValidation.RequireInstanceProperty(
                typeof(Character), "player", typeof(Player));
            ScaleValidation.RequireInstanceField(
                typeof(Character), "data", typeof(CharacterData));
            ScaleValidation.RequireInstanceField(
                typeof(Player), "itemSlots", typeof(ItemSlot[]));
            ScaleValidation.RequireInstanceField(
                typeof(Player), "backpackSlot", typeof(BackpackSlot));
            ScaleValidation.RequireInstanceMethod(
                typeof(Player), "GetItemSlot", typeof(ItemSlot), new Type[] { typeof(byte) }, true);
            ScaleValidation.RequireInstanceProperty(
                typeof(ItemSlot), "prefab", typeof(Item));
            ScaleValidation.RequireInstanceProperty(
                typeof(ItemSlot), "data", typeof(ItemInstanceData));
            ScaleValidation.RequireInstanceField(
                typeof(BackpackSlot), "backpackType", typeof(BackpackSlot.BackpackType));
            ScaleValidation.RequireInstanceMethod(
                typeof(BackpackSlot), "IsEmpty", typeof(bool), Type.EmptyTypes, true);
            ScaleValidation.RequireInstanceField(
                typeof(BackpackData), "itemSlots", typeof(ItemSlot[]));
            ScaleValidation.RequireInstanceField(
                typeof(CharacterData), "carriedPlayer", typeof(Character));
            ScaleValidation.RequireInstanceField(
                typeof(CharacterData), "currentStickyItem", typeof(StickyItemComponent));
            ScaleValidation.RequireInstanceProperty(
                typeof(CharacterData), "isSkeleton", typeof(bool));
            ScaleValidation.RequireStaticField(
                typeof(StickyItemComponent), "ALL_STUCK_ITEMS", typeof(List<StickyItemComponent>));
            ScaleValidation.RequireInstanceProperty(
                typeof(StickyItemComponent), "stuckToCharacter", typeof(Character));
            ScaleValidation.RequireInstanceField(
                typeof(StickyItemComponent), "addWeightToStuckPlayer", typeof(int));
            ScaleValidation.RequireInstanceField(
                typeof(StickyItemComponent), "addThornsToStuckPlayer", typeof(int));
            // BackpackData is the key TryComputeSignature uses to read backpack contents, so the
            // key must still exist in the enum.
            if (!Enum.IsDefined(typeof(DataEntryKey), DataEntryKey.BackpackData))
            {
                throw new InvalidOperationException(
                    "DataEntryKey.BackpackData is no longer defined");
            }

            _hasRun = false;
            _lastRefreshFrame = 0;
            _lastSignature = 0;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(CharacterItems), "RefreshAllCharacterCarryWeightRPC", typeof(void),
                Type.EmptyTypes, true);
        }

        internal static void Reset()
        {
            _hasRun = false;
            _lastRefreshFrame = 0;
            _lastSignature = 0;
        }

        /// <summary>
        /// Takes no parameters because the decision uses only global game state, not the
        /// CharacterItems instance being called.
        /// </summary>
        internal static bool Prefix()
        {
            // Without a PlayerHandler the roster cannot be read, so the record is cleared and the
            // original runs.
            if (!PlayerHandler.Exists)
            {
                _hasRun = false;
                _lastRefreshFrame = 0;
                _lastSignature = 0;
                return true;
            }

            List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
            if (characters == null)
            {
                RateLimitedDiagnostics.Hit("WeightRefreshCoalescing.roster-null");
                _hasRun = false;
                _lastRefreshFrame = 0;
                _lastSignature = 0;
                return true;
            }
            int frame = Time.frameCount;
            int signature;
            // A failed signature means some object it needs was null. Instead of comparing partial
            // data, the record is cleared and the original runs.
            if (!TryComputeSignature(characters, out signature))
            {
                _hasRun = false;
                _lastRefreshFrame = 0;
                _lastSignature = 0;
                return true;
            }

            // Two calls in frame 120 with signature S show the rule. The first finds _hasRun
            // false, records 120 and S, and runs. The second matches both values and is skipped. A
            // call in frame 121 runs again because the frame changed.
            if (!_hasRun || frame != _lastRefreshFrame || signature != _lastSignature)
            {
                _hasRun = true;
                _lastRefreshFrame = frame;
                _lastSignature = signature;
                return true;
            }

            // The earlier call in this frame already refreshed with identical inputs, so the
            // original is skipped.
            return false;
        }

        /// <summary>
        /// Folds values into a running hash by repeatedly multiplying by 31 and adding, starting
        /// from 17. It returns false as soon as a required object is null, leaving signature at 0.
        /// </summary>
        private static bool TryComputeSignature(List<Character> characters, out int signature)
        {
            signature = 0;
            // Wraps on overflow instead of throwing, even if overflow checking is enabled for the
            // build. With two characters, the first step gives 17 * 31 + 2 = 529.
            unchecked
            {
                int value = 17;
                int count = characters.Count;
                value = (value * 31) + count;
                // Hashing the float's bit pattern means any change to the multiplier, however
                // small, changes the signature.
                value = (value * 31) + BitConverter.SingleToInt32Bits(Ascents.etcDamageMultiplier);
                // The global list of stuck items is hashed before any character. Each item
                // contributes the character it is stuck to (0 if none) and its weight and thorn
                // values.
                List<StickyItemComponent> stickyItems = StickyItemComponent.ALL_STUCK_ITEMS;
                if (stickyItems == null)
                {
                    return false;
                }

                value = (value * 31) + stickyItems.Count;
                for (int stickyIndex = 0; stickyIndex < stickyItems.Count; stickyIndex++)
                {
                    StickyItemComponent stickyItem = stickyItems[stickyIndex];
                    if (stickyItem == null)
                    {
                        return false;
                    }

                    Character stuckToCharacter = stickyItem.stuckToCharacter;
                    value = (value * 31) + (stuckToCharacter != null
                        ? stuckToCharacter.GetInstanceID() : 0);
                    value = (value * 31) + stickyItem.addWeightToStuckPlayer;
                    value = (value * 31) + stickyItem.addThornsToStuckPlayer;
                }

                for (int index = 0; index < count; index++)
                {
                    Character character = characters[index];
                    if (character == null)
                    {
                        return false;
                    }

                    CharacterData data = character.data;
                    Player player = character.player;
                    if (data == null || player == null)
                    {
                        return false;
                    }

                    // Instance IDs make the signature depend on which character sits at each
                    // roster position, so reordering the roster changes it.
                    value = (value * 31) + character.GetInstanceID();
                    ItemSlot[] held = player.itemSlots;
                    if (held == null)
                    {
                        return false;
                    }

                    // Each slot adds its prefab's ID or 0 when empty. Only prefab identity is
                    // hashed, not per-item instance data.
                    value = (value * 31) + held.Length;
                    for (int heldIndex = 0; heldIndex < held.Length; heldIndex++)
                    {
                        ItemSlot slot = held[heldIndex];
                        if (slot == null)
                        {
                            return false;
                        }

                        Item prefab = slot.prefab;
                        value = (value * 31) + (prefab != null ? prefab.GetInstanceID() : 0);
                    }

                    BackpackSlot backpack = player.backpackSlot;
                    if (backpack == null)
                    {
                        return false;
                    }

                    // The backpack's type is always hashed. Its contents are added only when it is
                    // not empty and its data has a BackpackData entry. A missing entry adds
                    // nothing further rather than failing.
                    value = (value * 31) + (int)backpack.backpackType;
                    if (!backpack.IsEmpty())
                    {
                        ItemInstanceData backpackData = backpack.data;
                        if (backpackData == null)
                        {
                            return false;
                        }

                        BackpackData containedData;
                        if (backpackData.TryGetDataEntry(
                                DataEntryKey.BackpackData, out containedData)
                            && containedData != null)
                        {
                            ItemSlot[] contained = containedData.itemSlots;
                            if (contained == null)
                            {
                                return false;
                            }

                            value = (value * 31) + contained.Length;
                            for (int containedIndex = 0; containedIndex < contained.Length;
                                containedIndex++)
                            {
                                ItemSlot slot = contained[containedIndex];
                                if (slot == null)
                                {
                                    return false;
                                }

                                Item prefab = slot.prefab;
                                value = (value * 31) + (prefab != null ? prefab.GetInstanceID() : 0);
                            }
                        }
                    }

                    // The slot returned by GetItemSlot(250) is hashed by its prefab ID like the
                    // others. A null result fails the signature.
                    ItemSlot currentItemSlot = player.GetItemSlot(250);
                    if (currentItemSlot == null)
                    {
                        return false;
                    }

                    Item currentPrefab = currentItemSlot.prefab;
                    value = (value * 31) + (currentPrefab != null
                        ? currentPrefab.GetInstanceID() : 0);
                    Character carriedPlayer = data.carriedPlayer;
                    value = (value * 31) + (carriedPlayer != null
                        ? carriedPlayer.GetInstanceID() : 0);
                    StickyItemComponent currentStickyItem = data.currentStickyItem;
                    // A presence flag comes first, so having a sticky item differs from having
                    // none even before its ID and thorn value are mixed in.
                    value = (value * 31) + (currentStickyItem != null ? 1 : 0);
                    if (currentStickyItem != null)
                    {
                        value = (value * 31) + currentStickyItem.GetInstanceID();
                        value = (value * 31) + currentStickyItem.addThornsToStuckPlayer;
                    }

                    // The skeleton flag is folded in as 1 or 0.
                    value = (value * 31) + (data.isSkeleton ? 1 : 0);
                    CharacterAfflictions afflictions = character.refs != null
                        ? character.refs.afflictions
                        : null;
                    // A missing afflictions object or thorn list fails the signature rather than
                    // being treated as zero thorns.
                    if (afflictions == null || afflictions.physicalThorns == null)
                    {
                        return false;
                    }

                    List<ThornOnMe> thorns = afflictions.physicalThorns;
                    value = (value * 31) + thorns.Count;
                    for (int thornIndex = 0; thornIndex < thorns.Count; thornIndex++)
                    {
                        ThornOnMe thorn = thorns[thornIndex];
                        if (thorn == null)
                        {
                            return false;
                        }

                        // Each thorn contributes whether it is stuck in, its type and its
                        // GetThornDamage result, in list order.
                        value = (value * 31) + (thorn.stuckIn ? 1 : 0);
                        value = (value * 31) + thorn.type;
                        value = (value * 31) + thorn.GetThornDamage();
                    }
                }

                // Assigned only after every loop completes, so any early return leaves the out
                // value at 0.
                signature = value;
            }

            return true;
        }
    }
}
