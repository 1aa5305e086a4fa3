/*
 * Registers the IK item guard as a prefix-only patch whose initialize, target resolution, prefix
 * and reset all come from IKItemGuardPatch, built lazily by the factory handed to the context.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Stability;

internal sealed class IKItemGuardModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(
            PatchId.IKItemGuard,
            () => new PatchDefinition(
                PatchId.IKItemGuard,
                initialize: IKItemGuardPatch.Initialize,
                resolveTarget: IKItemGuardPatch.ResolveAndValidateTarget,
                prefix: () => new HarmonyMethod(
                    typeof(IKItemGuardPatch),
                    nameof(IKItemGuardPatch.Prefix)),
                postfix: null,
                transpiler: null,
                finalizer: null,
                reset: IKItemGuardPatch.Reset));
    }
}
