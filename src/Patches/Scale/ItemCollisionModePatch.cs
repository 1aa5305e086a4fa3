/*
 * Replaces Item.UpdateCollisionDetectionMode with a prefix that picks the same mode from the
 * item's state but writes the rigidbody only when its mode differs. Initialize validates the
 * target method, the rig and itemState fields, the property setter and the enum values, then binds
 * field refs that Reset clears. When a field ref is unbound or the rig is null, the prefix records
 * a diagnostics hit and returns true so the original runs; otherwise it returns false.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale
{
    /// <summary>
    /// Item.UpdateCollisionDetectionMode runs from Item.Update every frame for every item and
    /// writes rig.collisionDetectionMode each time: ContinuousDynamic on the ground, Discrete
    /// otherwise. The prefix computes the same mode, writes it only when the rigidbody's
    /// current mode differs and skips the original; a missing member lets the original run.
    /// </summary>
    internal static class ItemCollisionModePatch
    {
        /// <summary>
        /// Field refs to Item's rig and itemState fields; they are null before Initialize and after
        /// Reset.
        /// </summary>
        private static AccessTools.FieldRef<Item, Rigidbody> _rig;
        private static AccessTools.FieldRef<Item, ItemState> _itemState;

        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            FieldInfo rigField = ScaleValidation.RequireInstanceField(typeof(Item), "rig", typeof(Rigidbody));
            FieldInfo itemStateField = ScaleValidation.RequireInstanceField(typeof(Item), "itemState", typeof(ItemState));
            ScaleValidation.RequireInstancePropertyByTypeName(
                typeof(Rigidbody),
                "collisionDetectionMode",
                typeof(CollisionDetectionMode).FullName,
                requireSetter: true);
            // Confirms at run time that the enum values compiled into the prefix still exist in
            // the loaded game and engine types.
            if (!Enum.IsDefined(typeof(ItemState), ItemState.Ground)
                || !Enum.IsDefined(typeof(CollisionDetectionMode), CollisionDetectionMode.ContinuousDynamic)
                || !Enum.IsDefined(typeof(CollisionDetectionMode), CollisionDetectionMode.Discrete))
            {
                throw new InvalidOperationException("ItemState.Ground or the collision detection modes are no longer defined");
            }

            AccessTools.FieldRef<Item, Rigidbody> rigAccessor = AccessTools.FieldRefAccess<Item, Rigidbody>(rigField);
            AccessTools.FieldRef<Item, ItemState> itemStateAccessor =
                AccessTools.FieldRefAccess<Item, ItemState>(itemStateField);
            // The accessors are stored only after both are created, so a failure never leaves one
            // bound without the other.
            if (rigAccessor is null || itemStateAccessor is null)
                throw new InvalidOperationException("ItemCollisionMode accessor creation failed");
            _rig = rigAccessor;
            _itemState = itemStateAccessor;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(Item), "UpdateCollisionDetectionMode", typeof(void), Type.EmptyTypes);
        }

        internal static void Reset()
        {
            _rig = null;
            _itemState = null;
        }

        /// <summary>
        /// Both accessors are read into locals once, so the null check and the use agree even if
        /// Reset runs in between.
        /// </summary>
        internal static bool Prefix(Item __instance)
        {
            AccessTools.FieldRef<Item, Rigidbody> rigAccessor = _rig;
            AccessTools.FieldRef<Item, ItemState> itemStateAccessor = _itemState;
            if (rigAccessor is null || itemStateAccessor is null)
            {
                RateLimitedDiagnostics.Hit("ItemCollisionMode.accessors-unavailable");
                return true;
            }

            Rigidbody rig = rigAccessor(__instance);
            if (rig == null)
            {
                RateLimitedDiagnostics.Hit("ItemCollisionMode.rig-null");
                return true;
            }

            // Only ItemState.Ground maps to ContinuousDynamic, and every other state maps to
            // Discrete. For example, a held item gets Discrete.
            CollisionDetectionMode mode = itemStateAccessor(__instance) == ItemState.Ground
                ? CollisionDetectionMode.ContinuousDynamic
                : CollisionDetectionMode.Discrete;
            // A rigidbody already in the right mode is left untouched. For an item resting on the
            // ground each frame, this skips the repeated write.
            if (rig.collisionDetectionMode != mode)
                rig.collisionDetectionMode = mode;
            return false;
        }
    }
}
