/*
 * Replaces Campfire.EveryoneInRange with a Harmony prefix. The prefix rebuilds the campfire's
 * private _charactersInRadius list and reports whether every living player is within range.
 * MathAndScanPatchModule registers a factory for the patch definition. Initialize checks the game
 * members the prefix relies on and stores the field accessor only after all checks pass. Prefix
 * reads that accessor on every call and Reset clears it. Whenever the accessor or the list is
 * missing, the prefix returns true so the original method runs instead.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Equivalent.MathAndScan
{
    /// <summary>
    /// Hands the Campfire patch to the module context as a factory lambda that pairs the
    /// initializer, the target resolver, the prefix method and the reset callback.
    /// </summary>
    internal sealed class MathAndScanPatchModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.Campfire, () => new PatchDefinition(
                PatchId.Campfire, CampfirePatch.Initialize,
                CampfirePatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(CampfirePatch), "Prefix"),
                reset: CampfirePatch.Reset));
        }
    }

    internal static class CampfirePatch
    {
        /// <summary>
        /// Set by Initialize and cleared by Reset. While it is null the prefix cannot reach the
        /// list and defers to the original method.
        /// </summary>
        private static AccessTools.FieldRef<Campfire, List<Character>> _charactersInRadius;

        internal static void Initialize()
        {
            MethodInfo target = ResolveAndValidateTarget();
            // Harmony passes original arguments to a prefix by parameter name, so the prefix's
            // range argument only binds if the original still names its parameter range.
            if (!string.Equals(target.GetParameters()[0].Name, "range", System.StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException(
                    "Campfire.EveryoneInRange parameter is no longer named range");
            }

            // The exact List<Character> type is required because the prefix clears and refills
            // this list in place through the accessor.
            FieldInfo field = MathAndScanValidation.RequireInstanceField(
                typeof(Campfire), "_charactersInRadius", typeof(List<Character>));
            if (field.IsInitOnly)
            {
                throw new System.InvalidOperationException(
                    "Campfire._charactersInRadius is unexpectedly readonly");
            }
            MathAndScanValidation.RequireStaticMethod(
                typeof(PlayerHandler), "GetAllPlayerCharacters", typeof(List<Character>),
                System.Type.EmptyTypes, true);
            MathAndScanValidation.RequireInstanceField(
                typeof(Character), "data", typeof(CharacterData));
            MathAndScanValidation.RequireInstanceProperty(
                typeof(CharacterData), "dead", typeof(bool));
            MathAndScanValidation.RequireInstanceProperty(
                typeof(Character), "Center", typeof(Vector3));
            MathAndScanValidation.RequireStaticMethod(
                typeof(Vector3), "Distance", typeof(float),
                new System.Type[] { typeof(Vector3), typeof(Vector3) }, true);
            // Looked up without DeclaredOnly so an inherited transform is found. Its type, lack of
            // index parameters and instance getter are then checked by hand, because
            // RequireInstanceProperty only finds declared members.
            PropertyInfo transformProperty = typeof(Campfire).GetProperty(
                "transform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo transformGetter = transformProperty != null
                ? transformProperty.GetGetMethod(true) : null;
            if (transformProperty == null || transformProperty.PropertyType != typeof(Transform)
                || transformProperty.GetIndexParameters().Length != 0 || transformGetter == null
                || transformGetter.IsStatic)
            {
                throw new System.InvalidOperationException(
                    "Campfire.transform failed structural self-check");
            }

            // Created and stored last, so an exception from any earlier check never publishes an
            // accessor.
            AccessTools.FieldRef<Campfire, List<Character>> accessor =
                AccessTools.FieldRefAccess<Campfire, List<Character>>(field);
            if (accessor == null)
            {
                throw new System.InvalidOperationException(
                    "Campfire._charactersInRadius FieldRef creation failed");
            }
            _charactersInRadius = accessor;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return MathAndScanValidation.RequireInstanceMethod(
                typeof(Campfire), "EveryoneInRange", typeof(bool),
                new System.Type[] { typeof(float) }, true);
        }

        internal static void Reset()
        {
            // After a reset, each prefix call logs a rate-limited diagnostic and lets the original
            // run.
            _charactersInRadius = null;
        }

        internal static bool Prefix(Campfire __instance, float range, ref bool __result)
        {
            // Read into a local once so the null check and the call use the same delegate even if
            // Reset runs in between.
            AccessTools.FieldRef<Campfire, List<Character>> accessor = _charactersInRadius;
            if (accessor == null)
            {
                RateLimitedDiagnostics.Hit("Campfire.charactersInRadius-fieldref-unavailable");
                return true;
            }

            List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
            // This is the campfire's own list. It is emptied and refilled below, so afterwards it
            // holds only the characters this call found in range.
            List<Character> charactersInRadius = accessor(__instance);
            if (charactersInRadius == null)
            {
                RateLimitedDiagnostics.Hit("Campfire.charactersInRadius-null-fallback-original");
                return true;
            }

            charactersInRadius.Clear();
            Vector3 campfireCenter = __instance.transform.position;
            // Starts true, so an empty roster, or one holding only dead characters, yields true.
            bool everyoneInRange = true;
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                // Dead characters are neither added to the list nor able to make the result false.
                if (character.data.dead)
                {
                    continue;
                }

                // The comparison is negated, so a distance equal to range counts as inside. For
                // example, with range 10 a character at distance 10 is added. A comparison
                // involving NaN is also false and lands here.
                if (!(Vector3.Distance(campfireCenter, character.Center) > range))
                {
                    charactersInRadius.Add(character);
                }
                else
                {
                    everyoneInRange = false;
                }
            }

            __result = everyoneInRange;
            // Returning false skips the original method, so the __result set above is what callers
            // receive.
            return false;
        }
    }
}
