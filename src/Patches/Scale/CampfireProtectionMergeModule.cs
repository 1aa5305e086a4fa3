/*
 * Registers the campfire patch under PatchId.CampfireProtectionMerge as a factory for a
 * PatchDefinition. The definition wires Initialize, target resolution, the Harmony prefix and
 * Reset from CampfireProtectionMergePatch. The HarmonyMethod is created only when its lambda runs.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class CampfireProtectionMergeModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.CampfireProtectionMerge, () => new PatchDefinition(
            PatchId.CampfireProtectionMerge,
            initialize: CampfireProtectionMergePatch.Initialize,
            resolveTarget: CampfireProtectionMergePatch.ResolveAndValidateTarget,
            prefix: () => new HarmonyMethod(
                typeof(CampfireProtectionMergePatch), nameof(CampfireProtectionMergePatch.Prefix)),
            reset: CampfireProtectionMergePatch.Reset));
    }
}
