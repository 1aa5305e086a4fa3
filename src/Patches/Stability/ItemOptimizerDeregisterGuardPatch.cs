/*
 * Stops ItemOptimizationManager.DeregisterItem from running when it is handed a null item, and
 * lets every other call through unchanged. Initialize checks by reflection that the manager's
 * static ITEM_DATA_LIST is still a Dictionary keyed by Item and that ItemOptimizer still has an
 * Item field named item. Any mismatch throws InvalidOperationException. The guard keeps no state,
 * so Reset has nothing to clear.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Stability;

internal static class ItemOptimizerDeregisterGuardPatch
{
    internal static void Initialize()
    {
        var target = ResolveAndValidateTarget();
        var registry = typeof(Peak.ItemOptimizationManager).GetField("ITEM_DATA_LIST",
            BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.NonPublic);
        if (registry is null || !registry.IsStatic
            || !(registry.FieldType.IsGenericType
                 && registry.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.Dictionary<,>)
                 && registry.FieldType.GetGenericArguments()[0] == typeof(Item)))
        {
            throw new InvalidOperationException("ItemOptimizationManager.ITEM_DATA_LIST is no longer a Dictionary keyed by Item");
        }

        StabilityPatchValidation.RequireInstanceField(typeof(Peak.ItemOptimizer), "item", typeof(Item));
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return StabilityPatchValidation.RequireStaticMethod(
            typeof(Peak.ItemOptimizationManager),
            "DeregisterItem",
            typeof(void),
            new[] { typeof(Item) },
            requirePublic: true);
    }

    internal static void Reset()
    {
    }

    internal static bool Prefix(Item item)
    {
        // `is null` tests only the plain reference, so a non-null Item the engine reports as
        // destroyed still reaches DeregisterItem.
        if (item is null)
        {
            RateLimitedDiagnostics.Hit("ItemOptimizerDeregisterGuard.item-null");
            return false;
        }

        return true;
    }
}
