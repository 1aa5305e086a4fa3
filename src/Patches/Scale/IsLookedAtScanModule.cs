/*
 * Replaces the per-frame Update of IsLookedAt with a Harmony prefix that decides whether a
 * character's name label should show and hands the result to UIPlayerNames.UpdateName. The module
 * registers a definition that ties the patch id to Initialize, the target resolver, the prefix and
 * Reset. Initialize checks by reflection the members the prefix touches, then builds the accessor
 * for the index field, and Reset clears that accessor. While the accessor is null, or an object
 * the prefix needs is missing, the prefix returns true and the original Update runs instead.
 */
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class IsLookedAtScanModule : IPatchModule
    {
        /// <summary>
        /// Hands the context a factory rather than a finished definition, and the prefix's
        /// HarmonyMethod is also wrapped in a lambda, so it is built only when that delegate is
        /// invoked.
        /// </summary>
        public void Register(PatchModuleContext context)
        {
            context.Register(
                PatchId.IsLookedAtScan,
                () => new PatchDefinition(
                    PatchId.IsLookedAtScan,
                    IsLookedAtScanPatch.Initialize,
                    IsLookedAtScanPatch.ResolveAndValidateTarget,
                    () => new HarmonyMethod(typeof(IsLookedAtScanPatch), nameof(IsLookedAtScanPatch.Prefix)),
                    reset: IsLookedAtScanPatch.Reset));
        }
    }

    internal static class IsLookedAtScanPatch
    {
        /// <summary>
        /// Accessor for IsLookedAt.index, the slot number passed to UpdateName; it is null before
        /// Initialize completes and after Reset, and the prefix reads null as a reason to let the
        /// original run.
        /// </summary>
        private static AccessTools.FieldRef<IsLookedAt, int> _index;

        internal static void Initialize()
        {
            // The patch target is checked first, then each member the prefix reads; only the index
            // FieldInfo is kept, and the other results are discarded.
            ResolveAndValidateTarget();
            var type = typeof(IsLookedAt);
            FieldInfo indexField = ScaleValidation.RequireInstanceField(type, "index", typeof(int));
            ScaleValidation.RequireInstanceField(type, "mouth", typeof(AnimatedMouth));
            ScaleValidation.RequireInstanceField(type, "visibleDistance", typeof(float));
            ScaleValidation.RequireInstanceField(type, "visibleAngle", typeof(float));
            ScaleValidation.RequireInstanceField(type, "angleDistRatio", typeof(float));
            ScaleValidation.RequireInstanceField(type, "playerNamePos", typeof(Transform));
            ScaleValidation.RequireStaticField(
                typeof(MainCamera),
                "instance",
                typeof(MainCamera));
            ScaleValidation.RequireStaticMethod(typeof(Vector3), "Distance", typeof(float), new[] { typeof(Vector3), typeof(Vector3) });
            ScaleValidation.RequireStaticMethod(typeof(Vector3), "Angle", typeof(float), new[] { typeof(Vector3), typeof(Vector3) });
            ScaleValidation.RequireInstanceProperty(typeof(Vector3), "magnitude", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(AnimatedMouth), "character", typeof(Character));
            ScaleValidation.RequireInstanceField(typeof(AnimatedMouth), "amplitudeIndex", typeof(int));
            ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
            ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceField(typeof(CharacterData), "isBlind", typeof(bool));
            ScaleValidation.RequireInstanceField(typeof(Character.CharacterRefs), "afflictions", typeof(CharacterAfflictions));
            ScaleValidation.RequireInstanceProperty(typeof(CharacterAfflictions), "isStruggling", typeof(bool));
            ScaleValidation.RequireStaticField(
                typeof(GUIManager),
                "instance",
                typeof(GUIManager));
            ScaleValidation.RequireInstanceField(typeof(GUIManager), "playerNames", typeof(UIPlayerNames));
            ScaleValidation.RequireInstanceMethod(typeof(UIPlayerNames), "UpdateName", typeof(void), new[] { typeof(int), typeof(Vector3), typeof(bool), typeof(int) });
            ScaleValidation.RequireInstanceMethod(typeof(UIPlayerNames), "Init", typeof(void), new[] { typeof(CharacterInteractible), typeof(System.Action<int>) });

            // _index is assigned only after every check above has returned, so a run that stops
            // partway leaves it null.
            AccessTools.FieldRef<IsLookedAt, int> indexAccessor = AccessTools.FieldRefAccess<IsLookedAt, int>(indexField);
            if (indexAccessor is null) throw new System.InvalidOperationException("IsLookedAtScan accessor creation failed");
            _index = indexAccessor;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(typeof(IsLookedAt), "Update", typeof(void), System.Type.EmptyTypes, false);
        }

        internal static void Reset()
        {
            _index = null;
        }

        /// <summary>
        /// Returns false to skip the original Update once it has set the label itself, and true to
        /// let the original run whenever something it needs is unavailable; each such fallback
        /// records a rate-limited diagnostic under its own key.
        /// </summary>
        internal static bool Prefix(IsLookedAt __instance)
        {
            // The field is read once into a local, so every later use in this call sees the same
            // accessor.
            AccessTools.FieldRef<IsLookedAt, int> indexAccessor = _index;
            if (indexAccessor is null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.accessors-unavailable");
                return true;
            }

            // Unity objects are compared with == null, which Unity overloads so destroyed objects
            // also count as null; refs uses is null, a plain reference check.
            AnimatedMouth mouth = __instance.mouth;
            if (mouth == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.mouth-null");
                return true;
            }
            Character character = mouth.character;
            if (character == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.character-null");
                return true;
            }
            Character.CharacterRefs refs = character.refs;
            if (refs is null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.refs-null");
                return true;
            }
            Transform namePos = __instance.playerNamePos;
            if (namePos == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.playerNamePos-null");
                return true;
            }
            GUIManager gui = GUIManager.instance;
            if (gui == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.gui-null");
                return true;
            }
            UIPlayerNames playerNames = gui.playerNames;
            if (playerNames == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.playerNames-null");
                return true;
            }

            // A blind or struggling character's label is hidden before the camera is looked up, so
            // this path still works when MainCamera.instance is missing.
            if (character.data.isBlind || refs.afflictions.isStruggling)
            {
                playerNames.UpdateName(
                    indexAccessor(__instance),
                    namePos.position,
                    visible: false,
                    speakingAmplitude: mouth.amplitudeIndex);
                return false;
            }

            MainCamera camera = MainCamera.instance;
            if (camera == null)
            {
                RateLimitedDiagnostics.Hit("IsLookedAtScan.camera-null");
                return true;
            }
            Transform cameraTransform = camera.transform;
            // One lookAtPosition drives both comparisons.
            var lookAtPosition = __instance.transform.position - cameraTransform.position;

            bool isLooking = false;
            float magnitude = lookAtPosition.magnitude;
            // Visible means nearer than visibleDistance and within an angle that widens as the
            // target gets closer: visibleAngle plus the remaining fraction of distance times
            // angleDistRatio. With visibleDistance 10, magnitude 4, visibleAngle 20 and
            // angleDistRatio 30 the limit is 20 + 0.6 × 30 = 38 degrees. At magnitude 10 or more
            // the first test fails and && skips the angle, and a visibleDistance of 0 also fails
            // it, so the division never uses a zero divisor.
            if (magnitude < __instance.visibleDistance &&
                Vector3.Angle(cameraTransform.forward, lookAtPosition) <
                __instance.visibleAngle + ((__instance.visibleDistance - magnitude) / __instance.visibleDistance) * __instance.angleDistRatio)
            {
                isLooking = true;
            }

            // The label is refreshed every frame whether or not it is visible, with the mouth's
            // amplitudeIndex passed as the speaking amplitude.
            playerNames.UpdateName(
                indexAccessor(__instance),
                namePos.position,
                visible: isLooking,
                speakingAmplitude: mouth.amplitudeIndex);
            return false;
        }
    }
}
