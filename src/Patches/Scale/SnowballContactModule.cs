/*
 * Registers two patch definitions under separate ids that share SnowballContactPatch's Initialize
 * and Reset. They differ only in how the target method is resolved and in which prefix is applied.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class SnowballContactModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.SnowballContactSnapshot, delegate()
            {
                return new PatchDefinition(
                    PatchId.SnowballContactSnapshot, SnowballContactPatch.Initialize,
                    SnowballContactPatch.ResolveStayTarget,
                    delegate() { return new HarmonyMethod(typeof(SnowballContactPatch), "StayPrefix"); },
                    null, null, null, true, SnowballContactPatch.Reset);
            });
            context.Register(PatchId.SnowballContactConsume, delegate()
            {
                return new PatchDefinition(
                    PatchId.SnowballContactConsume, SnowballContactPatch.Initialize,
                    SnowballContactPatch.ResolveProcessTarget,
                    delegate() { return new HarmonyMethod(typeof(SnowballContactPatch), "ProcessPrefix"); },
                    null, null, null, true, SnowballContactPatch.Reset);
            });
        }
    }
}
