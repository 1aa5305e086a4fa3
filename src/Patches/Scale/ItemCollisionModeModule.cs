/*
 * Registers the ItemCollisionMode patch with the module context: a factory builds a definition
 * that pairs the patch id with ItemCollisionModePatch's Initialize, target resolver, Prefix and
 * Reset, and the prefix's HarmonyMethod is created lazily through its own lambda.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class ItemCollisionModeModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(
                PatchId.ItemCollisionMode,
                () => new PatchDefinition(
                    PatchId.ItemCollisionMode,
                    ItemCollisionModePatch.Initialize,
                    ItemCollisionModePatch.ResolveAndValidateTarget,
                    () => new HarmonyMethod(typeof(ItemCollisionModePatch), nameof(ItemCollisionModePatch.Prefix)),
                    reset: ItemCollisionModePatch.Reset));
        }
    }
}
