/*
 * Registers SleepingZombieScanPatch with the patch framework under PatchId.SleepingZombieScan,
 * passing its Initialize, target resolver and Reset, plus a factory that wraps its Prefix in a
 * HarmonyMethod.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

internal sealed class SleepingZombieScanModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.SleepingZombieScan, delegate
        {
            return new PatchDefinition(
                PatchId.SleepingZombieScan,
                SleepingZombieScanPatch.Initialize,
                SleepingZombieScanPatch.ResolveAndValidateTarget,
                delegate
                {
                    // The HarmonyMethod is built inside the delegate, so it is created only when
                    // the framework calls the factory.
                    return new HarmonyMethod(
                        typeof(SleepingZombieScanPatch), nameof(SleepingZombieScanPatch.Prefix));
                },
                null,
                null,
                null,
                true,
                SleepingZombieScanPatch.Reset);
        });
    }
}
