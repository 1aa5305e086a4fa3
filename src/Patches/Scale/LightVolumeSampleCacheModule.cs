/*
 * Registers a factory for the LightVolumeSampleCache patch. The factory builds a PatchDefinition
 * from LightVolumeSampleCachePatch's Initialize, target resolver, prefix, postfix and Reset.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class LightVolumeSampleCacheModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        // The definition and its HarmonyMethods are created only when the factory is invoked, not
        // during Register.
        context.Register(PatchId.LightVolumeSampleCache,
            () => new PatchDefinition(
                PatchId.LightVolumeSampleCache,
                LightVolumeSampleCachePatch.Initialize,
                LightVolumeSampleCachePatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(LightVolumeSampleCachePatch), nameof(LightVolumeSampleCachePatch.Prefix)),
                () => new HarmonyMethod(typeof(LightVolumeSampleCachePatch), nameof(LightVolumeSampleCachePatch.Postfix)),
                reset: LightVolumeSampleCachePatch.Reset));
    }
}
