/*
 * Registers a Harmony prefix on Bodypart.AddMovementForce(float) that skips the call for body
 * parts whose owning character RemoteRagdollLod marks for downgrade. The module gives the patch
 * framework Initialize, the target resolver, a prefix factory and Reset. Initialize checks the
 * target and one CharacterData field, then takes a RemoteRagdollLod hold that Reset releases once.
 */
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

/// <summary>Bodypart.AddMovementForce(float): skips the original for a downgraded remote character.</summary>
internal sealed class RemoteRagdollLodMovementForceModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RemoteRagdollLodMovementForce, delegate
        {
            // Supplies only a prefix, using the same positional argument layout as the physics
            // module below.
            return new PatchDefinition(
                PatchId.RemoteRagdollLodMovementForce,
                RemoteRagdollLodMovementForcePatch.Initialize,
                RemoteRagdollLodMovementForcePatch.ResolveAndValidateTarget,
                delegate { return new HarmonyMethod(
                    typeof(RemoteRagdollLodMovementForcePatch), nameof(RemoteRagdollLodMovementForcePatch.Prefix)); },
                null,
                null,
                null,
                true,
                RemoteRagdollLodMovementForcePatch.Reset);
        });
    }
}

internal static class RemoteRagdollLodMovementForcePatch
{
    /// <summary>
    /// Lets Reset release a hold only when Initialize has reached Acquire.
    /// </summary>
    private static bool _acquired;

    internal static void Initialize()
    {
        ResolveAndValidateTarget();
        ScaleValidation.RequireInstanceField(
            typeof(CharacterData), "worldMovementInput_Lerp", typeof(Vector3));
        RemoteRagdollLod.Acquire();
        _acquired = true;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return ScaleValidation.RequireInstanceMethod(
            typeof(Bodypart), "AddMovementForce", typeof(void), new[] { typeof(float) }, false);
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
    /// A body part whose owner cannot be resolved keeps its movement force; otherwise the original
    /// runs only when the owner is not downgraded.
    /// </summary>
    internal static bool Prefix(Bodypart __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        var character = RemoteRagdollLod.ResolveOwner(__instance);
        if (character == null)
        {
            return true;
        }

        return !RemoteRagdollLod.ShouldDowngrade(character);
    }
}
