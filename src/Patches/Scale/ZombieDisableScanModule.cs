/*
 * Registers and implements two Harmony prefixes that replace MushroomZombie.ReadyToDisable and
 * MushroomZombieSpawner.ReadyToSpawn with versions that compare squared distances to each entry in
 * Character.AllCharacters. Each module passes its patch's Initialize, target resolver, Prefix
 * factory and Reset to the patch context under its PatchId. Initialize validates the game members
 * the prefix relies on and builds private field accessors, and Reset clears them. Each prefix
 * normally writes __result and returns false to skip the game method. It returns true and runs the
 * game method instead when its accessors are unset, an input is null, or a threshold falls outside
 * the range where the squared comparison is used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class ZombieDisableScanModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            // Supplies the disable patch's hooks under PatchId.ZombieScanRange.
            context.Register(PatchId.ZombieScanRange, () => new PatchDefinition(
                PatchId.ZombieScanRange,
                ZombieDisableScanPatch.Initialize,
                ZombieDisableScanPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(ZombieDisableScanPatch), "Prefix"),
                reset: ZombieDisableScanPatch.Reset));
        }
    }

    internal static class ZombieDisableScanPatch
    {
        /// <summary>
        /// Accessors for private fields. Both stay null until Initialize succeeds, and the prefix
        /// treats null as not ready.
        /// </summary>
        private static AccessTools.FieldRef<MushroomZombie, Character> _character;
        private static AccessTools.FieldRef<MushroomZombie, float> _timeDiedAt;

        /// <summary>
        /// Checks the target and every member the prefix reads before creating any accessor. This
        /// includes checking that timeDiedAt is not public and that State still defines Dead and
        /// Sleeping. The fields are assigned only when both accessors exist.
        /// </summary>
        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            FieldInfo character = ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "character", typeof(Character));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "distanceToEnable", typeof(float));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "_currentState", typeof(MushroomZombie.State));
            ScaleValidation.RequireInstanceProperty(
                typeof(MushroomZombie), "currentState", typeof(MushroomZombie.State));
            FieldInfo diedAt = ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "timeDiedAt", typeof(float));
            if (diedAt.IsPublic) throw new InvalidOperationException(
                "MushroomZombie.timeDiedAt is no longer a private instance field");
            ScaleValidation.RequireStaticField(
                typeof(Character), "AllCharacters", typeof(List<Character>));
            ScaleValidation.RequireInstanceProperty(
                typeof(Character), "Center", typeof(Vector3));
            ScaleValidation.RequireStaticMethod(typeof(Vector3), "Distance",
                typeof(float), new[] { typeof(Vector3), typeof(Vector3) },
                requirePublic: true);
            if (!Enum.IsDefined(typeof(MushroomZombie.State),
                    MushroomZombie.State.Dead) ||
                !Enum.IsDefined(typeof(MushroomZombie.State),
                    MushroomZombie.State.Sleeping))
                throw new InvalidOperationException(
                    "MushroomZombie.State.Dead/Sleeping is no longer defined");

            AccessTools.FieldRef<MushroomZombie, Character> characterRef =
                AccessTools.FieldRefAccess<MushroomZombie, Character>(character);
            AccessTools.FieldRef<MushroomZombie, float> diedAtRef =
                AccessTools.FieldRefAccess<MushroomZombie, float>(diedAt);
            if (characterRef == null || diedAtRef == null)
                throw new InvalidOperationException(
                    "ZombieDisableScan accessor creation failed");
            _character = characterRef;
            _timeDiedAt = diedAtRef;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombie), "ReadyToDisable", typeof(bool),
                Array.Empty<Type>(), requirePublic: true);
        }

        internal static void Reset()
        {
            _character = null;
            _timeDiedAt = null;
        }

        /// <summary>
        /// Decides ReadyToDisable. The result is true when the zombie has been dead for more than
        /// 10 seconds, or when no character is within 100 units (10000 squared). Otherwise it is
        /// false, unless the zombie is dead or sleeping, in which case it is true only when no
        /// character is within distanceToEnable + 5. Example: distanceToEnable 20 gives a 25-unit
        /// radius, so a sleeping zombie whose nearest character is 50 away returns true, and one 20
        /// away returns false.
        /// </summary>
        internal static bool Prefix(MushroomZombie __instance, ref bool __result)
        {
            if (_character == null || _timeDiedAt == null)
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieDisableScan.accessors-unavailable");
                return true;
            }
            // A dead zombie is released 10 seconds after timeDiedAt, without scanning players.
            if (__instance.currentState == MushroomZombie.State.Dead &&
                _timeDiedAt(__instance) + 10f < Time.time)
            {
                __result = true;
                return false;
            }

            // Distances are measured from the zombie's own character center.
            Character character = _character(__instance);
            List<Character> characters = Character.AllCharacters;
            if (character == null || characters == null)
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieDisableScan.inputs-unavailable");
                return true;
            }
            float enableDistance = __instance.distanceToEnable + 5.0f;
            // Written as !(x > 0) so that a NaN distance also takes the fallback.
            if (!(enableDistance > 0.0f))
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieDisableScan.non-positive-threshold-fallback");
                return true;
            }
            Vector3 center = character.Center;
            float disableDistanceSquared = 10000.0f;
            float enableDistanceSquared = enableDistance * enableDistance;
            // Very large distances whose square overflows to infinity are left to the game method.
            if (!(enableDistanceSquared > 0.0f) ||
                float.IsInfinity(enableDistanceSquared))
                return true;
            bool playerNear = false;
            bool playerVeryNear = false;
            for (int index = 0; index < characters.Count; index++)
            {
                Character playerCharacter = characters[index];
                if (playerCharacter == null) continue;
                // Preserve the original Vector3.Distance arithmetic while
                // avoiding the sqrt for each player.
                float squaredDistance =
                    (playerCharacter.Center - center).sqrMagnitude;
                if (squaredDistance <= disableDistanceSquared) playerVeryNear = true;
                if (squaredDistance <= enableDistanceSquared) playerNear = true;
                // Once both answers are known, the rest of the list is skipped.
                if (playerNear && playerVeryNear) break;
            }
            // If no character is within 100 units, the zombie is ready to disable whatever its
            // state.
            if (!playerVeryNear)
            {
                __result = true;
                return false;
            }
            // An active zombie with a player within 100 units stays enabled.
            if (__instance.currentState != MushroomZombie.State.Dead &&
                __instance.currentState != MushroomZombie.State.Sleeping)
            {
                __result = false;
                return false;
            }
            __result = !playerNear;
            return false;
        }
    }

    internal sealed class ZombieSpawnScanModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.ZombieSpawnScanRange, () => new PatchDefinition(
                PatchId.ZombieSpawnScanRange,
                ZombieSpawnScanPatch.Initialize,
                ZombieSpawnScanPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(ZombieSpawnScanPatch), "Prefix"),
                reset: ZombieSpawnScanPatch.Reset));
        }
    }

    internal static class ZombieSpawnScanPatch
    {
        private static AccessTools.FieldRef<MushroomZombieSpawner, bool>
            _spawned;

        /// <summary>
        /// Checks ReadyToSpawn, that spawned is not public, and the other members the prefix reads.
        /// The spawned accessor is stored only if it was created.
        /// </summary>
        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            FieldInfo spawned = ScaleValidation.RequireInstanceField(
                typeof(MushroomZombieSpawner), "spawned", typeof(bool));
            if (spawned.IsPublic) throw new InvalidOperationException(
                "MushroomZombieSpawner.spawned is no longer a private " +
                "instance field");
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombieSpawner), "spawnedZombie",
                typeof(MushroomZombie));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombieSpawner), "mushroomZombiePrefab",
                typeof(MushroomZombie));
            ScaleValidation.RequireInstanceField(
                typeof(MushroomZombie), "distanceToEnable", typeof(float));
            ScaleValidation.RequireStaticField(
                typeof(Character), "AllCharacters", typeof(List<Character>));
            ScaleValidation.RequireInstanceProperty(
                typeof(Character), "Center", typeof(Vector3));
            ScaleValidation.RequireStaticMethod(typeof(Vector3), "Distance",
                typeof(float), new[] { typeof(Vector3), typeof(Vector3) },
                requirePublic: true);
            AccessTools.FieldRef<MushroomZombieSpawner, bool> spawnedRef =
                AccessTools.FieldRefAccess<MushroomZombieSpawner, bool>(
                    spawned);
            if (spawnedRef == null)
                throw new InvalidOperationException(
                    "ZombieSpawnScan accessor creation failed");
            _spawned = spawnedRef;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(MushroomZombieSpawner), "ReadyToSpawn", typeof(bool),
                Array.Empty<Type>(), requirePublic: true);
        }

        internal static void Reset()
        {
            _spawned = null;
        }

        /// <summary>
        /// Decides ReadyToSpawn. It is false once a zombie exists or spawned is set. Otherwise it
        /// is true when any character is strictly closer to the spawner's position than the
        /// prefab's distanceToEnable. With a threshold of 30 the square is 900, so a character 29
        /// away (841) makes it true and one exactly 30 away does not.
        /// </summary>
        internal static bool Prefix(
            MushroomZombieSpawner __instance,
            ref bool __result)
        {
            if (_spawned == null)
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieSpawnScan.accessors-unavailable");
                return true;
            }
            // A spawner that has already spawned never reports ready, even with players nearby.
            if (__instance.spawnedZombie != null || _spawned(__instance))
            {
                __result = false;
                return false;
            }

            MushroomZombie prefab = __instance.mushroomZombiePrefab;
            List<Character> characters = Character.AllCharacters;
            if (prefab == null || characters == null)
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieSpawnScan.inputs-unavailable");
                return true;
            }
            float threshold = prefab.distanceToEnable;
            // Negative or NaN thresholds go to the game method. A threshold of zero is kept, and
            // with the strict test it never succeeds.
            if (!(threshold >= 0f))
            {
                RateLimitedDiagnostics.Hit(
                    "ZombieSpawnScan.negative-threshold-fallback");
                return true;
            }
            Vector3 spawnerCenter = __instance.transform.position;
            // The original check is strict, so a zero threshold can never
            // succeed. Keep the original repeated Vector3.Distance fallback
            // if the threshold is NaN, negative, or its square leaves the
            // range where square-root comparison provably agrees.
            float squaredThreshold = threshold * threshold;
            // For example, a threshold of 1e-25 squares to 0 in float, and a threshold above about
            // 1.8e19 squares to infinity; both take the fallback.
            if (threshold > 0f &&
                (!(squaredThreshold > 0f) ||
                 float.IsInfinity(squaredThreshold)))
                return true;
            // Null entries are skipped, and the first character inside the threshold ends the scan
            // with true.
            for (int index = 0; index < characters.Count; index++)
            {
                Character character = characters[index];
                if (character == null) continue;
                if ((character.Center - spawnerCenter).sqrMagnitude <
                    squaredThreshold)
                {
                    __result = true;
                    return false;
                }
            }
            __result = false;
            return false;
        }
    }
}
