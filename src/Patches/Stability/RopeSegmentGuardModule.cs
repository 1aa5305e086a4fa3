/*
 * Registers the rope-segment guard under PatchId.RopeSegmentGuard with a factory that pairs
 * RopeSegmentGuardPatch's initializer, target resolver, Prefix and Reset into one PatchDefinition.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Stability;

internal sealed class RopeSegmentGuardModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RopeSegmentGuard, () => new PatchDefinition(
            PatchId.RopeSegmentGuard,
            RopeSegmentGuardPatch.Initialize,
            RopeSegmentGuardPatch.ResolveAndValidateTarget,
            () => new HarmonyMethod(typeof(RopeSegmentGuardPatch), nameof(RopeSegmentGuardPatch.Prefix), null),
            null,
            null,
            null,
            true,
            RopeSegmentGuardPatch.Reset));
    }
}
