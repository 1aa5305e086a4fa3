/*
 * Registers the stand-on-player patch under PatchId.CollisionCharacterLookup as a factory for a
 * PatchDefinition. The definition wires Initialize, target resolution, the Harmony prefix and
 * Reset from CollisionCharacterLookupPatch. The HarmonyMethod is created only when its lambda
 * runs.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class CollisionCharacterLookupModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.CollisionCharacterLookup, () => new PatchDefinition(
            PatchId.CollisionCharacterLookup,
            initialize: CollisionCharacterLookupPatch.Initialize,
            resolveTarget: CollisionCharacterLookupPatch.ResolveAndValidateTarget,
            prefix: () => new HarmonyMethod(
                typeof(CollisionCharacterLookupPatch), nameof(CollisionCharacterLookupPatch.Prefix)),
            reset: CollisionCharacterLookupPatch.Reset));
    }
}
