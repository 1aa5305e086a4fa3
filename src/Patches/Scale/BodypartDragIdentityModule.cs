/*
 * Registers the BodypartDragIdentity patch through a factory that pairs its id with
 * BodypartDragIdentityPatch's initializer, target resolver, reset and a Harmony prefix named
 * Prefix.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class BodypartDragIdentityModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.BodypartDragIdentity, () => new PatchDefinition(
                PatchId.BodypartDragIdentity,
                BodypartDragIdentityPatch.Initialize,
                BodypartDragIdentityPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(BodypartDragIdentityPatch), "Prefix"),
                reset: BodypartDragIdentityPatch.Reset));
        }
    }
}
