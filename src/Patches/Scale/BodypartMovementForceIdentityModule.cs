/*
 * Registers the movement-force patch under PatchId.BodypartMovementForceIdentity as a factory for
 * a PatchDefinition. The definition wires Initialize, target resolution, the Harmony prefix and
 * Reset from BodypartMovementForceIdentityPatch. The HarmonyMethod is built only when its lambda
 * is invoked.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class BodypartMovementForceIdentityModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.BodypartMovementForceIdentity, () => new PatchDefinition(
            PatchId.BodypartMovementForceIdentity,
            initialize: BodypartMovementForceIdentityPatch.Initialize,
            resolveTarget: BodypartMovementForceIdentityPatch.ResolveAndValidateTarget,
            prefix: () => new HarmonyMethod(typeof(BodypartMovementForceIdentityPatch), nameof(BodypartMovementForceIdentityPatch.Prefix)),
            reset: BodypartMovementForceIdentityPatch.Reset));
    }
}
