/*
 * Skips CharacterRagdoll.FixedUpdate for characters that RemoteRagdollLod marks for downgrade, so
 * every other ragdoll keeps its normal physics step. The module registers Initialize, the target
 * resolver, a prefix factory and Reset with the patch framework. Initialize checks the target and
 * related members, builds an accessor for the ragdoll's character field, and then takes a
 * RemoteRagdollLod hold. Reset drops the accessor and releases that hold at most once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

/// <summary>Skips CharacterRagdoll.FixedUpdate only for a downgraded remote character.</summary>
internal sealed class RemoteRagdollLodPhysicsModule : IPatchModule
{
    public void Register(PatchModuleContext context)
    {
        context.Register(PatchId.RemoteRagdollLodPhysics, delegate
        {
            return new PatchDefinition(
                PatchId.RemoteRagdollLodPhysics,
                RemoteRagdollLodPhysicsPatch.Initialize,
                RemoteRagdollLodPhysicsPatch.ResolveAndValidateTarget,
                delegate { return new HarmonyMethod(
                    typeof(RemoteRagdollLodPhysicsPatch), nameof(RemoteRagdollLodPhysicsPatch.Prefix)); },
                null,
                null,
                null,
                true,
                RemoteRagdollLodPhysicsPatch.Reset);
        });
    }
}

internal static class RemoteRagdollLodPhysicsPatch
{
    /// <summary>
    /// Null before Initialize succeeds and after Reset; in either state Prefix lets FixedUpdate
    /// run.
    /// </summary>
    private static AccessTools.FieldRef<CharacterRagdoll, Character> _character;
    private static bool _acquired;

    internal static void Initialize()
    {
        ResolveAndValidateTarget();

        var characterField = ScaleValidation.RequireInstanceField(
            typeof(CharacterRagdoll), "character", typeof(Character));
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterRagdoll), "SaveAdditionalTransformPositions", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterRagdoll), "SetPhysicsMats", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceProperty(typeof(Character), "IsLocal", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "targetHeadHeight", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "targetHipHeight", typeof(float));

        var character = AccessTools.FieldRefAccess<CharacterRagdoll, Character>(characterField);
        // Throwing here happens before Acquire, so a failed Initialize leaves no hold for Reset to
        // release.
        if (character == null)
        {
            throw new InvalidOperationException("RemoteRagdollLodPhysics FieldRef creation failed");
        }

        RemoteRagdollLod.Acquire();
        _acquired = true;
        _character = character;
    }

    internal static MethodInfo ResolveAndValidateTarget()
    {
        return ScaleValidation.RequireInstanceMethod(
            typeof(CharacterRagdoll), "FixedUpdate", typeof(void), Type.EmptyTypes, true);
    }

    internal static void Reset()
    {
        // With the accessor cleared, a Prefix call after Reset runs the original instead of using
        // it.
        _character = null;
        if (_acquired)
        {
            _acquired = false;
            RemoteRagdollLod.Release();
        }
    }

    /// <summary>
    /// A missing accessor or character falls back to running FixedUpdate; only a confirmed
    /// downgrade returns false to skip it.
    /// </summary>
    internal static bool Prefix(CharacterRagdoll __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        var accessor = _character;
        if (accessor == null)
        {
            return true;
        }

        var character = accessor(__instance);
        if (character == null)
        {
            return true;
        }

        return !RemoteRagdollLod.ShouldDowngrade(character);
    }
}
