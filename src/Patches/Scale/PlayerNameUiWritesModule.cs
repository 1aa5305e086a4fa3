/*
 * Registers the player-name UI writes patch with the module context through a factory that builds
 * its PatchDefinition on demand, wiring the patch's Initialize, target resolver, a Harmony prefix
 * and Reset, with the remaining positional arguments given as null and true.
 */
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;

namespace PeakSafeOptimizer.Patches.Scale;

internal sealed class PlayerNameUiWritesModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.PlayerNameUiWrites,
            () => new PatchDefinition(
                PatchId.PlayerNameUiWrites,
                PlayerNameUiWritesPatch.Initialize,
                PlayerNameUiWritesPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(PlayerNameUiWritesPatch), nameof(PlayerNameUiWritesPatch.Prefix)),
                null,
                null,
                null,
                true,
                PlayerNameUiWritesPatch.Reset));
    }
}
