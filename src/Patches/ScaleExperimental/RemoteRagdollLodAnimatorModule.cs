/*
 * Registers the RemoteRagdollLodAnimator patch definition, pairing the initializer, target
 * resolver, prefix and reset from RemoteRagdollLodAnimatorPatch in the same shape as the Animate
 * module.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

internal sealed class RemoteRagdollLodAnimatorModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RemoteRagdollLodAnimator, () => new PatchDefinition(
            PatchId.RemoteRagdollLodAnimator,
            RemoteRagdollLodAnimatorPatch.Initialize,
            RemoteRagdollLodAnimatorPatch.ResolveAndValidateTarget,
            () => new HarmonyMethod(typeof(RemoteRagdollLodAnimatorPatch), nameof(RemoteRagdollLodAnimatorPatch.Prefix)),
            reset: RemoteRagdollLodAnimatorPatch.Reset));
    }
}
