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
                createPrefix: () => new HarmonyMethod(
                    typeof(IKItemGuardPatch),
                    nameof(IKItemGuardPatch.Prefix)),
                createPostfix: null,
                createTranspiler: null,
                createFinalizer: null,
                optional: true,
                reset: IKItemGuardPatch.Reset));
    }
}
