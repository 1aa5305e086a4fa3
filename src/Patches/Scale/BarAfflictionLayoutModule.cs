/*
 * Cuts calls to BarAffliction.UpdateAffliction: a Harmony prefix lets the original run only when a
 * width computed here differs from the current one. Initialize validates the rtf field, width,
 * size and the Mathf helpers, then stores a getter for rtf. Reset clears that getter, after which
 * the prefix always lets the original run and logs a diagnostic.
 */
using System;
using System.Reflection;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class BarAfflictionLayoutModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            context.Register(PatchId.BarAfflictionLayout, () => new PatchDefinition(
                PatchId.BarAfflictionLayout,
                BarAfflictionLayoutPatch.Initialize,
                BarAfflictionLayoutPatch.ResolveAndValidateTarget,
                () => new HarmonyLib.HarmonyMethod(typeof(BarAfflictionLayoutPatch), "Prefix"),
                reset: BarAfflictionLayoutPatch.Reset));
        }
    }

    internal static class BarAfflictionLayoutPatch
    {
        /// <summary>
        /// Typed as UnityEngine.Object so the null test in Prefix follows Unity's rules for
        /// destroyed objects.
        /// </summary>
        private static Func<BarAffliction, UnityEngine.Object> _getRtf;

        internal static void Initialize()
        {
            ResolveAndValidateTarget();
            FieldInfo rtf = ScaleValidation.RequireInstanceFieldByTypeName(
                typeof(BarAffliction),
                "rtf",
                "UnityEngine.RectTransform");
            ScaleValidation.RequireInstanceProperty(typeof(BarAffliction), "width", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(BarAffliction), "size", typeof(float));
            ScaleValidation.RequireStaticMethod(
                typeof(Mathf),
                "Approximately",
                typeof(bool),
                new[] { typeof(float), typeof(float) });
            ScaleValidation.RequireStaticMethod(
                typeof(Mathf),
                "Lerp",
                typeof(float),
                new[] { typeof(float), typeof(float), typeof(float) });
            ScaleValidation.RequireStaticMethod(
                typeof(Mathf),
                "Min",
                typeof(float),
                new[] { typeof(float), typeof(float) });

            Func<BarAffliction, UnityEngine.Object> getRtf = ScaleEmit.CreateUnityObjectFieldGetter<BarAffliction>(rtf);
            if (getRtf == null)
                throw new InvalidOperationException("BarAfflictionLayout accessor creation failed");
            _getRtf = getRtf;
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(BarAffliction),
                "UpdateAffliction",
                typeof(void),
                new[] { typeof(StaminaBar) });
        }

        internal static void Reset()
        {
            _getRtf = null;
        }

        /// <summary>
        /// Returns true to run the original. Widths are compared by bit pattern, so an identical
        /// float skips the call while -0 against +0, or any other bit change, runs it.
        /// </summary>
        internal static bool Prefix(BarAffliction __instance)
        {
            Func<BarAffliction, UnityEngine.Object> getRtf = _getRtf;
            if (getRtf == null)
            {
                RateLimitedDiagnostics.Hit("BarAfflictionLayout.accessors-unavailable");
                return true;
            }

            // A missing or destroyed RectTransform defers to the original, with a diagnostic.
            if (getRtf(__instance) == null)
            {
                RateLimitedDiagnostics.Hit("BarAfflictionLayout.rtf-null");
                return true;
            }

            float width = __instance.width;
            float size = __instance.size;
            int currentBits = BitConverter.SingleToInt32Bits(width);
            // With a zero size, the original is skipped only when the width is already exactly +0.
            if (size == 0f)
                return currentBits != 0;
            // Within Mathf.Approximately of size, the original runs unless the width already
            // equals size bit for bit.
            if (Mathf.Approximately(width, size))
                return currentBits != BitConverter.SingleToInt32Bits(size);

            // Otherwise the next width is a Lerp with t = min(deltaTime * 10, 0.1). Example: width
            // 50, size 100 and deltaTime 0.016 give t = 0.1 and a next width of 55, whose bits
            // differ, so the original runs.
            float nextWidth = Mathf.Lerp(width, size, Mathf.Min(Time.deltaTime * 10f, 0.1f));
            return currentBits != BitConverter.SingleToInt32Bits(nextWidth);
        }
    }
}
