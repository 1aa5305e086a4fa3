/*
 * Thins out animation work in CharacterRagdoll.FixedUpdate for ragdolls that RemoteRagdollLod
 * marks for throttling. A low-priority Harmony prefix skips the original entirely on off-phase
 * physics ticks. On every second tick it runs its own animation step instead, using the time
 * accumulated since the last step. Tick and time state for each ragdoll lives in a
 * ConditionalWeakTable, while Initialize builds the field accessors and method delegates once and
 * acquires RemoteRagdollLod; Reset clears them and releases it. A failed step sends that ragdoll
 * back to the unmodified FixedUpdate, and a total of eight failures turns the prefix off for all
 * ragdolls until Reset.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental
{
    /// <summary>
    /// Registers the patch through a factory lambda, so the definition with its Initialize, target
    /// resolver, prefix and Reset hooks is built only when the context invokes that lambda.
    /// </summary>
    internal sealed class RemoteClusterAnimationThrottleModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(
                PatchId.RemoteClusterAnimationThrottle,
                () => new PatchDefinition(
                    PatchId.RemoteClusterAnimationThrottle,
                    RemoteClusterAnimationThrottlePatch.Initialize,
                    RemoteClusterAnimationThrottlePatch.ResolveAndValidateTarget,
                    () => new HarmonyMethod(
                        typeof(RemoteClusterAnimationThrottlePatch),
                        nameof(RemoteClusterAnimationThrottlePatch.Prefix)),
                    null,
                    null,
                    null,
                    true,
                    RemoteClusterAnimationThrottlePatch.Reset));
        }
    }

    internal static class RemoteClusterAnimationThrottlePatch
    {
        /// <summary>
        /// Animation runs on one physics tick out of every two; this also caps the accumulated
        /// delta at two fixed steps.
        /// </summary>
        private const int Interval = 2;
        /// <summary>
        /// Number of failed replacement steps, across all ragdolls, after which the whole prefix
        /// stands down.
        /// </summary>
        private const int MaxTotalFailures = 8;
        /// <summary>
        /// Per-ragdoll bookkeeping. LastTick holds the last physics tick handled, and int.MinValue
        /// means none, so the next tick starts a fresh accumulation. DisabledAfterFailure routes
        /// this ragdoll to the original from then on.
        /// </summary>
        private sealed class State
        {
            internal float PendingDeltaTime;
            internal bool DisabledAfterFailure;
            internal int LastTick = int.MinValue;
        }

        /// <summary>
        /// Accessors and delegates are filled by Initialize and cleared by Reset; Prefix falls
        /// through to the original while any of them is null.
        /// </summary>
        private static AccessTools.FieldRef<CharacterRagdoll, Character> _character;
        private static AccessTools.FieldRef<CharacterRagdoll, bool> _firstFrame;
        private static AccessTools.FieldRef<CharacterRagdoll, System.Collections.Generic.List<Bodypart>> _partList;
        private static Action<CharacterRagdoll> _rotateCharacter;
        private static Action<CharacterRagdoll> _resetRotation;
        private static Action<CharacterRagdoll> _saveAdditionalTransformPositions;
        private static ConditionalWeakTable<CharacterRagdoll, State> _states;
        /// <summary>
        /// True while this patch holds a RemoteRagdollLod acquisition, so Reset releases once for
        /// each Acquire.
        /// </summary>
        private static bool _acquired;
        /// <summary>
        /// Counts failures over all ragdolls; _disabledAfterFailure latches once this count reaches
        /// MaxTotalFailures.
        /// </summary>
        private static int _failureCount;
        private static bool _disabledAfterFailure;

        /// <summary>
        /// All lookups and delegate creation happen before RemoteRagdollLod.Acquire and before any
        /// static is assigned. An exception part-way through therefore leaves nothing acquired and
        /// no statics changed.
        /// </summary>
        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            ValidateStructure();
            var characterField = ScaleValidation.RequireInstanceField(
                typeof(CharacterRagdoll), "character", typeof(Character));
            var firstFrameField = ScaleValidation.RequireInstanceField(
                typeof(CharacterRagdoll), "firstFrame", typeof(bool));
            var partField = ScaleValidation.RequireInstanceField(
                typeof(CharacterRagdoll), "partList",
                typeof(System.Collections.Generic.List<Bodypart>));
            ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "SetPhysicsMats", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInstanceProperty(typeof(Character), "IsLocal", typeof(bool));
            var rotateMethod = ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "RotateCharacter", typeof(void), Type.EmptyTypes);
            var resetMethod = ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "ResetRotation", typeof(void), Type.EmptyTypes);
            var saveMethod = ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "SaveAdditionalTransformPositions", typeof(void), Type.EmptyTypes);
            var characterRef = AccessTools.FieldRefAccess<CharacterRagdoll, Character>(characterField);
            var firstFrameRef = AccessTools.FieldRefAccess<CharacterRagdoll, bool>(firstFrameField);
            var partListRef = AccessTools.FieldRefAccess<CharacterRagdoll, System.Collections.Generic.List<Bodypart>>(partField);
            var rotate = ScaleExperimentalEmit.CreateDelegate<Action<CharacterRagdoll>>(rotateMethod);
            var reset = ScaleExperimentalEmit.CreateDelegate<Action<CharacterRagdoll>>(resetMethod);
            var save = ScaleExperimentalEmit.CreateDelegate<Action<CharacterRagdoll>>(saveMethod);
            // A null accessor or delegate aborts setup instead of being stored.
            if (characterRef == null || firstFrameRef == null || partListRef == null)
            {
                throw new InvalidOperationException("RemoteClusterAnimationThrottle FieldRef creation failed");
            }

            if (rotate == null || reset == null || save == null)
            {
                throw new InvalidOperationException("RemoteClusterAnimationThrottle delegate creation failed");
            }

            var states = new ConditionalWeakTable<CharacterRagdoll, State>();
            RemoteRagdollLod.Acquire();
            _acquired = true;
            _states = states;
            _character = characterRef;
            _firstFrame = firstFrameRef;
            _partList = partListRef;
            _rotateCharacter = rotate;
            _resetRotation = reset;
            _saveAdditionalTransformPositions = save;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "FixedUpdate", typeof(void), Type.EmptyTypes);
        }

        /// <summary>
        /// Clears the accessors, the state table and both failure latches, so a later Initialize
        /// starts with fresh per-ragdoll state. RemoteRagdollLod is released only if Initialize got
        /// as far as acquiring it.
        /// </summary>
        internal static void Reset()
        {
            _character = null;
            _firstFrame = null;
            _partList = null;
            _rotateCharacter = null;
            _resetRotation = null;
            _saveAdditionalTransformPositions = null;
            _states = null;
            _disabledAfterFailure = false;
            _failureCount = 0;
            if (!_acquired)
            {
                return;
            }

            _acquired = false;
            RemoteRagdollLod.Release();
        }

        /// <summary>
        /// Low priority makes this prefix run after higher-priority prefixes, whose decision to
        /// skip arrives as __runOriginal. Returning false skips FixedUpdate; returning true lets it
        /// run.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        internal static bool Prefix(CharacterRagdoll __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                // Another prefix already skipped the original; keep it skipped.
                return false;
            }

            // Global latch set after MaxTotalFailures; from then on the original runs for every
            // ragdoll.
            if (_disabledAfterFailure)
            {
                return true;
            }

            // Each static is read once into a local. Any null means Initialize has not completed
            // or Reset has run, so the original runs.
            var getCharacter = _character;
            var getFirstFrame = _firstFrame;
            var getParts = _partList;
            var states = _states;
            if (getCharacter == null || getFirstFrame == null || getParts == null || states == null
                || __instance == null)
            {
                return true;
            }

            // Each early exit through Yield lets the original run and clears any stored
            // accumulation. A ragdoll that drops out of throttling therefore does not carry stale
            // time into its next throttled tick.
            if (getFirstFrame(__instance))
            {
                return Yield(states, __instance);
            }

            var character = getCharacter(__instance);
            if (character == null)
            {
                return Yield(states, __instance);
            }

            var refs = character.refs;
            if (refs == null || refs.animator == null || refs.animations == null || refs.rigCreator == null)
            {
                return Yield(states, __instance);
            }

            var parts = getParts(__instance);
            if (parts == null)
            {
                return Yield(states, __instance);
            }

            // Only ragdolls that RemoteRagdollLod selects are throttled; all others run
            // FixedUpdate as normal.
            if (!RemoteRagdollLod.ShouldThrottleAnimation(character))
            {
                return Yield(states, __instance);
            }

            var deltaTime = Time.fixedDeltaTime;
            // Rejects zero, negative, NaN and infinite steps, which the accumulation below cannot
            // use.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                return Yield(states, __instance);
            }

            var tick = RemoteRagdollLod.PhysicsTick();
            // GetOrCreateValue adds state on the first throttled tick, and the weak table drops
            // that state once the ragdoll is collected.
            var state = states.GetOrCreateValue(__instance);
            if (state.DisabledAfterFailure)
            {
                return YieldState(state);
            }

            // A second call in the same tick goes through Yield, which also resets LastTick, so
            // the next tick starts a fresh accumulation.
            if (state.LastTick == tick)
            {
                // Already handled in this physics tick; let the original run.
                return Yield(states, __instance);
            }

            // A gap in ticks discards any time accumulated before the gap.
            if (state.LastTick != tick - 1)
            {
                state.PendingDeltaTime = 0f;
            }

            state.LastTick = tick;
            // Example with fixedDeltaTime 0.02: an off-phase tick stores 0.02, and the following
            // on-phase tick adds 0.02 to reach 0.04, the two-step cap. An on-phase tick with no
            // tick before it evaluates only 0.02.
            state.PendingDeltaTime = Mathf.Min(state.PendingDeltaTime + deltaTime, deltaTime * Interval);
            // The phase, derived from the instance ID, offsets ragdolls so they need not all
            // animate on the same tick. With phase 1, tick 10 gives 11 % 2 = 1 and is skipped,
            // while tick 11 gives 0 and animates.
            var phase = RemoteRagdollLod.Phase(__instance.GetInstanceID(), Interval);
            if ((tick + phase) % Interval != 0)
            {
                // Off-phase tick: FixedUpdate is skipped entirely and its delta time waits in
                // PendingDeltaTime.
                return false;
            }

            // Pending time is consumed before the attempt, so a failed step does not replay it
            // later.
            var pendingDeltaTime = state.PendingDeltaTime;
            state.PendingDeltaTime = 0f;
            if (RunReplacement(__instance, refs, parts, pendingDeltaTime))
            {
                return false;
            }

            // On failure this ragdoll is pinned to the original and the failure is counted; the
            // original also runs on this same tick.
            state.DisabledAfterFailure = true;
            state.PendingDeltaTime = 0f;
            state.LastTick = int.MinValue;
            _failureCount++;
            if (_failureCount >= MaxTotalFailures && !_disabledAfterFailure)
            {
                _disabledAfterFailure = true;
                RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.lane-disabled");
            }

            return true;
        }

        /// <summary>
        /// Lets the original run and clears the ragdoll's state if it has one, without creating
        /// entries for ragdolls that were never throttled.
        /// </summary>
        private static bool Yield(ConditionalWeakTable<CharacterRagdoll, State> states, CharacterRagdoll instance)
        {
            return !states.TryGetValue(instance, out var state) || state == null || YieldState(state);
        }

        private static bool YieldState(State state)
        {
            state.PendingDeltaTime = 0f;
            state.LastTick = int.MinValue;
            return true;
        }

        /// <summary>
        /// Performs the animation step in place of FixedUpdate and reports whether it fully
        /// succeeded. The rig-creator rotation is captured first. Once RotateCharacter has run, the
        /// finally block tries ResetRotation, restores the captured rotation if that throws, and
        /// then resets the part transforms. A missing rig builder or an invalid animator graph is
        /// only logged and still counts as success.
        /// </summary>
        private static bool RunReplacement(
            CharacterRagdoll instance,
            Character.CharacterRefs refs,
            System.Collections.Generic.List<Bodypart> parts,
            float deltaTime)
        {
            // A missing rig-creator transform returns false before anything is changed, and Prefix
            // treats that as a failure.
            var animationOwner = refs.rigCreator != null ? refs.rigCreator.transform : null;
            if (animationOwner == null)
            {
                return false;
            }

            var rotation = animationOwner.rotation;
            var rotated = false;
            var succeeded = false;
            try
            {
                _rotateCharacter(instance);
                rotated = true;
                var rigBuilder = refs.ikRigBuilder;
                if (rigBuilder != null)
                {
                    rigBuilder.SyncLayers();
                    rigBuilder.Evaluate(deltaTime);
                }
                else
                {
                    RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.rig-builder-unavailable");
                }

                // Evaluate this Animator's graph directly when it is valid.
                var graph = refs.animator.playableGraph;
                if (graph.IsValid())
                {
                    graph.Evaluate(deltaTime);
                }
                else
                {
                    RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.animator-graph-invalid");
                }

                // IK is configured and each part's animation data is saved after both evaluations,
                // which used a deltaTime that covers any skipped tick.
                refs.animations.ConfigureIK();
                for (var index = 0; index < parts.Count; index++)
                {
                    parts[index].SaveAnimationData();
                }

                _saveAdditionalTransformPositions(instance);
                succeeded = true;
            }
            catch (Exception)
            {
                RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.replacement-failed");
            }
            finally
            {
                if (rotated)
                {
                    try
                    {
                        _resetRotation(instance);
                    }
                    catch (Exception)
                    {
                        animationOwner.rotation = rotation;
                        RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.reset-failed");
                        succeeded = false;
                    }

                    // Runs even when ResetRotation failed, and an exception here also marks the
                    // step as failed.
                    try
                    {
                        for (var index = 0; index < parts.Count; index++)
                        {
                            parts[index].ResetTransform();
                        }
                    }
                    catch (Exception)
                    {
                        RateLimitedDiagnostics.Hit("RemoteClusterAnimationThrottle.reset-transform-failed");
                        succeeded = false;
                    }
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Checks the CharacterRefs fields, animation and rig methods, and playable graph members
        /// that the replacement path relies on; Initialize runs it before building any accessors.
        /// </summary>
        private static void ValidateStructure()
        {
            ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "ikRigBuilder", typeof(UnityEngine.Animations.Rigging.RigBuilder));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "animator", typeof(Animator));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "animations", typeof(CharacterAnimations));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "rigCreator", typeof(RigCreator));
            ScaleValidation.RequireInstanceMethod(
                typeof(CharacterAnimations), "ConfigureIK", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInstanceMethod(
                typeof(Bodypart), "SaveAnimationData", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInstanceMethod(
                typeof(Bodypart), "ResetTransform", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInstanceMethod(
                typeof(UnityEngine.Animations.Rigging.RigBuilder), "SyncLayers", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInstanceMethod(
                typeof(UnityEngine.Animations.Rigging.RigBuilder), "Evaluate", typeof(void), new[] { typeof(float) });
            ScaleValidation.RequireInstanceProperty(
                typeof(Animator), "playableGraph", typeof(UnityEngine.Playables.PlayableGraph));
            ScaleValidation.RequireInstanceMethod(
                typeof(UnityEngine.Playables.PlayableGraph), "SetTimeUpdateMode",
                typeof(void), new[] { typeof(UnityEngine.Playables.DirectorUpdateMode) });
            ScaleValidation.RequireInstanceMethod(
                typeof(UnityEngine.Playables.PlayableGraph), "Evaluate", typeof(void), new[] { typeof(float) });
            if (!Enum.IsDefined(typeof(UnityEngine.Playables.DirectorUpdateMode),
                UnityEngine.Playables.DirectorUpdateMode.Manual))
            {
                throw new InvalidOperationException("DirectorUpdateMode.Manual is no longer defined");
            }

            ScaleValidation.RequireInstanceMethod(
                typeof(CharacterRagdoll), "Start", typeof(void), Type.EmptyTypes);
        }
    }
}
