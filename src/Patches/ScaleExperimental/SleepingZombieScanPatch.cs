/*
 * Replaces MushroomZombie.DoSleeping with a prefix that performs the sleeping zombie's wake-up
 * scan itself. It uses delegates bound to the zombie's TargetIsValid, HasLineOfSight and
 * WakeUpFromSleep methods, plus a field reference to its character. Initialize checks every member
 * the prefix touches and publishes the four statics only after every binding succeeds. Reset
 * clears them. The prefix sets the zombie character's fall timer and stops there when the zombie
 * is not visible. Otherwise it wakes the zombie for the first roster character that is valid,
 * close enough, facing it and in line of sight. Missing data makes it return true so the original
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental
{
    internal static class SleepingZombieScanPatch
    {
        /// <summary>
        /// Open-instance shape: the zombie is passed as the first argument, matching how
        /// MethodDelegate binds an instance method when no target object is given.
        /// </summary>
        private delegate bool CharacterPredicate(MushroomZombie instance, Character target);
        private delegate void ZeroArgAction(MushroomZombie instance);

        private static AccessTools.FieldRef<MushroomZombie, Character> _character;
        private static CharacterPredicate _targetIsValid;
        private static CharacterPredicate _hasLineOfSight;
        /// <summary>
        /// All four are set together at the end of Initialize and cleared together by Reset. The
        /// prefix refuses to run unless every one is non-null.
        /// </summary>
        private static ZeroArgAction _wakeUpFromSleep;

        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            FieldInfo characterField = ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "character", typeof(Character));
            ScaleValidation.RequireInstanceField(typeof(MushroomZombie), "visible", typeof(bool));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "distanceBeforeWakeup", typeof(float));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "lookAngleBeforeWakeup", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
            ScaleValidation.RequireInstanceField(
                typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs), "head", typeof(Bodypart));
            // Bodypart's transform comes from a base class, so the inherited-property check is
            // used instead of the declared-only one.
            ScaleValidation.RequireInheritedInstanceProperty(
                typeof(Bodypart), "transform", typeof(Transform));
            ScaleValidation.RequireInstanceField(typeof(CharacterData), "fallSeconds", typeof(float));
            ScaleValidation.RequireStaticField(
                typeof(Character), "AllCharacters", typeof(List<Character>));
            ScaleValidation.RequireInstanceProperty(
                typeof(Character), "Center", typeof(Vector3));
            ScaleValidation.RequireStaticMethod(
                typeof(Vector3), "Distance", typeof(float),
                new[] { typeof(Vector3), typeof(Vector3) }, true);
            ScaleValidation.RequireStaticMethod(
                typeof(Vector3), "Angle", typeof(float),
                new[] { typeof(Vector3), typeof(Vector3) }, true);

            MethodInfo targetIsValidMethod = ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombie), "TargetIsValid", typeof(bool),
                new[] { typeof(Character) }, false);
            MethodInfo lineOfSightMethod = ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombie), "HasLineOfSight", typeof(bool),
                new[] { typeof(Character) }, false);
            MethodInfo wakeUpMethod = ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombie), "WakeUpFromSleep", typeof(void),
                Type.EmptyTypes, false);

            // Passing a null instance with virtualCall true gives a delegate that takes the zombie
            // as its first argument and dispatches virtually.
            CharacterPredicate targetIsValid = AccessTools
                .MethodDelegate<CharacterPredicate>(targetIsValidMethod, null, true);
            CharacterPredicate hasLineOfSight = AccessTools
                .MethodDelegate<CharacterPredicate>(lineOfSightMethod, null, true);
            ZeroArgAction wakeUpFromSleep = AccessTools
                .MethodDelegate<ZeroArgAction>(wakeUpMethod, null, true);
            AccessTools.FieldRef<MushroomZombie, Character> characterRef =
                AccessTools.FieldRefAccess<MushroomZombie, Character>(characterField);
            if (targetIsValid == null || hasLineOfSight == null || wakeUpFromSleep == null
                || characterRef == null)
            {
                throw new InvalidOperationException("SleepingZombieScan delegate binding failed");
            }

            // Assigned only after the combined null check, so a failed binding throws before any
            // static is overwritten.
            _character = characterRef;
            _targetIsValid = targetIsValid;
            _hasLineOfSight = hasLineOfSight;
            _wakeUpFromSleep = wakeUpFromSleep;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombie), "DoSleeping", typeof(void), Type.EmptyTypes, false);
        }

        internal static void Reset()
        {
            _character = null;
            _targetIsValid = null;
            _hasLineOfSight = null;
            _wakeUpFromSleep = null;
        }

        internal static bool Prefix(MushroomZombie __instance)
        {
            // Each static is copied to a local once, so the delegates that pass the null check are
            // the ones invoked even if Reset runs mid-call.
            AccessTools.FieldRef<MushroomZombie, Character> characterAccessor = _character;
            CharacterPredicate targetIsValid = _targetIsValid;
            CharacterPredicate hasLineOfSight = _hasLineOfSight;
            ZeroArgAction wakeUpFromSleep = _wakeUpFromSleep;
            if (characterAccessor == null || targetIsValid == null
                || hasLineOfSight == null || wakeUpFromSleep == null)
            {
                Diagnostics.RateLimitedDiagnostics.Hit("SleepingZombieScan.accessors-unavailable");
                return true;
            }

            Character character = characterAccessor(__instance);
            if (character == null || character.data == null)
            {
                Diagnostics.RateLimitedDiagnostics.Hit("SleepingZombieScan.self-unavailable");
                return true;
            }

            // Written on every call before the visibility test, so invisible zombies also get the
            // value.
            character.data.fallSeconds = 10f;
            if (!__instance.visible)
            {
                // Returning false skips the original DoSleeping for this call.
                return false;
            }

            float wakeupDistance = __instance.distanceBeforeWakeup;
            // The negated test catches zero, negative and NaN thresholds, and all of these hand
            // the call to the original.
            if (!(wakeupDistance > 0f))
            {
                Diagnostics.RateLimitedDiagnostics.Hit(
                    "SleepingZombieScan.non-positive-threshold-fallback");
                return true;
            }

            List<Character> all = Character.AllCharacters;
            if (all == null)
            {
                Diagnostics.RateLimitedDiagnostics.Hit("SleepingZombieScan.roster-null");
                return true;
            }

            Vector3 mushroomCenter = character.Center;
            // Comparing squared lengths avoids a square root per candidate. With wakeupDistance 5
            // the threshold is 25. A candidate offset by (3, 4, 0) has sqrMagnitude 25, which is
            // not below 25, so it is skipped.
            float squaredWakeupDistance = wakeupDistance * wakeupDistance;
            float lookAngleBeforeWakeup = __instance.lookAngleBeforeWakeup;
            // Each candidate is tested in this order: validity, distance, head angle, then line of
            // sight. The first candidate that passes all four wakes the zombie.
            for (int i = 0; i < all.Count; i++)
            {
                Character candidate = all[i];
                if (candidate == null)
                {
                    Diagnostics.RateLimitedDiagnostics.Hit("SleepingZombieScan.candidate-null");
                    // A null roster entry abandons the scan and lets the original DoSleeping
                    // handle this call.
                    return true;
                }

                if (!targetIsValid(__instance, candidate))
                {
                    continue;
                }

                if ((candidate.Center - mushroomCenter).sqrMagnitude >= squaredWakeupDistance)
                {
                    continue;
                }

                Character.CharacterRefs candidateRefs = candidate.refs;
                Bodypart candidateHead = candidateRefs != null ? candidateRefs.head : null;
                Transform candidateHeadTransform = candidateHead != null
                    ? candidateHead.transform : null;
                // A candidate that is valid and close but has no head transform cannot be
                // angle-tested, so the whole call falls back to the original.
                if (candidateHeadTransform == null)
                {
                    Diagnostics.RateLimitedDiagnostics.Hit(
                        "SleepingZombieScan.candidate-head-unavailable");
                    return true;
                }

                // Vector3.Angle gives degrees between where the candidate's head faces and the
                // direction from the head to the zombie's center. For example, with
                // lookAngleBeforeWakeup 60, a head turned 90 degrees away is skipped.
                if (Vector3.Angle(
                        candidateHeadTransform.forward,
                        mushroomCenter - candidateHeadTransform.position)
                    > lookAngleBeforeWakeup)
                {
                    continue;
                }

                // The HasLineOfSight delegate runs only for candidates that already passed the
                // distance and angle tests.
                if (!hasLineOfSight(__instance, candidate))
                {
                    continue;
                }

                wakeUpFromSleep(__instance);
                // Stopping here means WakeUpFromSleep runs at most once per call.
                break;
            }

            // Reached whether or not a candidate woke the zombie; the original is skipped in both
            // cases.
            return false;
        }
    }
}
