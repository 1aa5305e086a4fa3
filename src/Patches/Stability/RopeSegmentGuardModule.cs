using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using RopePatches = PeakSafeOptimizer.Patches.Stability.RopeSegmentGuardPatch;

namespace PeakSafeOptimizer.Patches.Stability;

internal sealed class RopeSegmentGuardModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RopeSegmentGuard, () => new PatchDefinition(
            PatchId.RopeSegmentGuard,
            RopePatches.Initialize,
            RopePatches.ResolveAndValidateTarget,
            () => new HarmonyMethod(typeof(RopePatches), nameof(RopePatches.Prefix), null),
            null,
            null,
            null,
            true,
            RopePatches.Reset));
    }
}
