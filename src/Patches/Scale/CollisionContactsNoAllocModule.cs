/*
 * Registers the contacts patch under PatchId.CollisionContactsNoAlloc as a factory for a
 * PatchDefinition. The definition wires Initialize, target resolution, the Harmony prefix and
 * Reset from CollisionContactsNoAllocPatch. The HarmonyMethod is created only when its lambda
 * runs.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class CollisionContactsNoAllocModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.CollisionContactsNoAlloc, () => new PatchDefinition(
            PatchId.CollisionContactsNoAlloc,
            initialize: CollisionContactsNoAllocPatch.Initialize,
            resolveTarget: CollisionContactsNoAllocPatch.ResolveAndValidateTarget,
            prefix: () => new HarmonyMethod(
                typeof(CollisionContactsNoAllocPatch), nameof(CollisionContactsNoAllocPatch.Prefix)),
            reset: CollisionContactsNoAllocPatch.Reset));
    }
}
