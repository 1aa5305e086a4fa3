/*
 * Registers the explosion-scale patch under PatchId.ExplosionScale, passing the patch context
 * ExplosionScalePatch's Initialize, its target resolver, a factory that wraps its Prefix as a
 * HarmonyMethod, and its Reset.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.ScaleExperimental
{
    internal sealed class ExplosionScaleModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.ExplosionScale, () => new PatchDefinition(
                PatchId.ExplosionScale,
                ExplosionScalePatch.Initialize,
                ExplosionScalePatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(
                    typeof(ExplosionScalePatch), "Prefix"),
                reset: ExplosionScalePatch.Reset));
        }
    }
}
