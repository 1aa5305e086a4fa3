/*
 * Registers a patch whose prefix runs before Bodypart.Animate(float, float) and skips it for parts
 * whose owner ShouldDowngrade marks passive. Initialize resolves the target and then acquires
 * RemoteRagdollLod. Reset releases it only if this patch acquired it, which keeps the shared
 * reference count balanced.
 */
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

internal sealed class RemoteRagdollLodAnimateModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RemoteRagdollLodAnimate, () => new PatchDefinition(
            PatchId.RemoteRagdollLodAnimate,
            RemoteRagdollLodAnimatePatch.Initialize,
            RemoteRagdollLodAnimatePatch.ResolveAndValidateTarget,
            () => new HarmonyMethod(typeof(RemoteRagdollLodAnimatePatch), nameof(RemoteRagdollLodAnimatePatch.Prefix)),
            reset: RemoteRagdollLodAnimatePatch.Reset));
    }
}

internal static class RemoteRagdollLodAnimatePatch
{
    /// <summary>
    /// Guards Reset, so a reset without a successful Initialize, or a repeated reset, never calls
    /// Release.
    /// </summary>
    private static bool _acquired;

    /// <summary>
    /// The target is resolved first, so a missing Animate method throws before any Acquire needs
    /// undoing. If Acquire throws, _acquired stays false.
    /// </summary>
    internal static void Initialize()
    {
        ResolveAndValidateTarget();
        RemoteRagdollLod.Acquire();
        _acquired = true;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return ScaleValidation.RequireInstanceMethod(
            typeof(Bodypart),
            "Animate",
            typeof(void),
            new[] { typeof(float), typeof(float) },
            false);
    }

    internal static void Reset()
    {
        if (!_acquired)
        {
            return;
        }

        _acquired = false;
        RemoteRagdollLod.Release();
    }

    /// <summary>
    /// Returning false skips the original Animate. If an earlier prefix already cancelled it
    /// (__runOriginal is false), that choice is kept. A part with no resolvable owner always
    /// animates.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    internal static bool Prefix(Bodypart __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        var c = RemoteRagdollLod.ResolveOwner(__instance);
        if (c == null)
        {
            return true;
        }

        return !RemoteRagdollLod.ShouldDowngrade(c);
    }
}
