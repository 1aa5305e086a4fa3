/*
 * Replaces AnimatedMouth.ProcessMicData with a Harmony prefix that works out the mouth's talk
 * level and updates its material itself. Register hands the patch system a definition built from
 * Initialize, ResolveAndValidateTarget, Prefix and Reset. Initialize has to run before Prefix can
 * do any work. It checks the game members the prefix relies on, builds accessors for the ones it
 * reads by delegate, and stores those in static fields together with a per-mouth cache table and
 * two shader IDs. Prefix returns false once it has handled a frame, and true in fallback cases
 * such as missing accessors, renderer or textures. Reset clears the statics, so later calls take
 * the fallback.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal sealed class AnimatedMouthMaterialModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            // Prefix is named by string, so renaming that method breaks the HarmonyMethod lookup.
            context.Register(PatchId.AnimatedMouthMaterial, () => new PatchDefinition(
                PatchId.AnimatedMouthMaterial,
                AnimatedMouthMaterialPatch.Initialize,
                AnimatedMouthMaterialPatch.ResolveAndValidateTarget,
                () => new HarmonyMethod(typeof(AnimatedMouthMaterialPatch), "Prefix"),
                reset: AnimatedMouthMaterialPatch.Reset));
        }
    }

    internal static class AnimatedMouthMaterialPatch
    {
        /// <summary>
        /// Returned as UnityEngine.Object so Prefix's null test uses Unity's equality, which also
        /// treats a destroyed object as null.
        /// </summary>
        private static Func<AnimatedMouth, UnityEngine.Object> _getAudioSource;
        /// <summary>
        /// FieldRef delegates give by-reference access, so Prefix can both read and assign
        /// m_lastSentLocalBuffer and volumePeak.
        /// </summary>
        private static AccessTools.FieldRef<AnimatedMouth, float[]> _lastBuffer;
        private static AccessTools.FieldRef<AnimatedMouth, PushToTalkSetting> _pushToTalkSetting;
        private static AccessTools.FieldRef<AnimatedMouth, float> _volumePeak;
        private static Func<AnimatedMouth, float[], float> _micLevel;
        /// <summary>
        /// Built by EmitPushToTalkValueGetter from the Value getter, which may be declared on a
        /// base type.
        /// </summary>
        private static Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType> _getPushToTalkValue;
        /// <summary>
        /// Holds the last material values written for each mouth; entries are held weakly and go
        /// away with their AnimatedMouth.
        /// </summary>
        private static ConditionalWeakTable<AnimatedMouth, State> _state;
        private static int _useTalkSpritesId;
        private static int _talkSpriteId;

        /// <summary>
        /// Validates first and stores last: any missing or reshaped member throws before a static
        /// is assigned.
        /// </summary>
        internal static void Initialize()
        {
            // Resolves the patch target first, so a missing ProcessMicData fails before the other
            // checks.
            ResolveAndValidateTarget();
            Type animatedMouthType = typeof(AnimatedMouth);
            FieldInfo audioSource = ScaleValidation.RequireInstanceFieldByTypeName(
                animatedMouthType,
                "audioSource",
                "UnityEngine.AudioSource");
            // These results are not kept; they exist so that a changed member throws here rather
            // than inside Prefix.
            ScaleValidation.RequireInstanceField(animatedMouthType, "isGhost", typeof(bool));
            ScaleValidation.RequireInstanceField(animatedMouthType, "character", typeof(Character));
            ScaleValidation.RequireInstanceField(animatedMouthType, "mouthRenderer", typeof(Renderer));
            ScaleValidation.RequireInstanceField(animatedMouthType, "mouthTextures", typeof(Texture2D[]));
            ScaleValidation.RequireInstanceField(animatedMouthType, "amplitudeIndex", typeof(int));
            ScaleValidation.RequireInstanceField(animatedMouthType, "isSpeaking", typeof(bool));
            ScaleValidation.RequireInstanceField(animatedMouthType, "volume", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "amplitudePeakLimiter", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "minAmplitudeThreshold", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "amplitudeHighestDecay", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "amplitudeSmoothing", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "talkThreshold", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "amplitudeMult", typeof(float));
            ScaleValidation.RequireInstanceField(animatedMouthType, "decibelToAmountCurve", typeof(AnimationCurve));
            FieldInfo lastBuffer = ScaleValidation.RequireInstanceField(
                animatedMouthType,
                "m_lastSentLocalBuffer",
                typeof(float[]));
            FieldInfo pushToTalk = ScaleValidation.RequireInstanceField(
                animatedMouthType,
                "pushToTalkSetting",
                typeof(PushToTalkSetting));
            FieldInfo volumePeak = ScaleValidation.RequireInstanceField(animatedMouthType, "volumePeak", typeof(float));
            ScaleValidation.RequireInstanceProperty(animatedMouthType, "NormalizedAmplitude", typeof(float));
            ScaleValidation.RequireInstanceProperty(
                animatedMouthType,
                "VoiceHandler",
                typeof(CharacterVoiceHandler));
            // The method may be non-public; it is bound into a delegate below.
            MethodInfo micLevel = ScaleValidation.RequireInstanceMethod(
                animatedMouthType,
                "MicrophoneLevelMax",
                typeof(float),
                new[] { typeof(float[]) },
                requirePublic: false);

            ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
            ScaleValidation.RequireInstanceField(typeof(Character), "input", typeof(CharacterInput));
            ScaleValidation.RequireInstanceProperty(typeof(Character), "IsLocal", typeof(bool));
            ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "dead", typeof(bool));
            ScaleValidation.RequireInstanceField(typeof(CharacterData), "passedOut", typeof(bool));
            ScaleValidation.RequireInstanceField(typeof(CharacterInput), "pushToTalkPressed", typeof(bool));
            ScaleValidation.RequireInstanceProperty(typeof(CharacterVoiceHandler), "LastReadSquaredMax", typeof(float));
            ScaleValidation.RequireInstanceProperty(
                typeof(CharacterVoiceHandler),
                "LastAudioBuffer",
                typeof(float[]));
            // The inherited lookup allows Value to sit on a base class; the getter's declaring
            // type is used for the cast in EmitPushToTalkValueGetter.
            PropertyInfo pushToTalkValue = ScaleValidation.RequireInheritedInstanceProperty(
                typeof(PushToTalkSetting),
                "Value",
                typeof(PushToTalkSetting.PushToTalkType));
            // Prefix compares against PushToTalk and PushToMute, so Initialize throws unless both
            // are defined in the enum.
            if (!Enum.IsDefined(typeof(PushToTalkSetting.PushToTalkType), PushToTalkSetting.PushToTalkType.PushToTalk) ||
                !Enum.IsDefined(typeof(PushToTalkSetting.PushToTalkType), PushToTalkSetting.PushToTalkType.PushToMute))
            {
                throw new InvalidOperationException("PushToTalkType values are no longer defined");
            }
            ScaleValidation.RequireStaticMethod(
                typeof(AnimatedMouth),
                "MicrophoneLevelMaxDecibels",
                typeof(float),
                new[] { typeof(float) });
            ScaleValidation.RequireStaticMethod(typeof(Shader), "PropertyToID", typeof(int), new[] { typeof(string) });
            ScaleValidation.RequireInstanceMethod(typeof(Material), "GetInt", typeof(int), new[] { typeof(int) });
            ScaleValidation.RequireInstanceMethod(typeof(Material), "SetInt", typeof(void), new[] { typeof(int), typeof(int) });
            ScaleValidation.RequireInstanceMethod(
                typeof(Material),
                "GetTexture",
                typeof(Texture),
                new[] { typeof(int) });
            ScaleValidation.RequireInstanceMethod(
                typeof(Material),
                "SetTexture",
                typeof(void),
                new[] { typeof(int), typeof(Texture) });

            // Accessors are built into locals; none reaches a static field unless all six are
            // non-null.
            Func<AnimatedMouth, UnityEngine.Object> getAudioSource =
                ScaleEmit.CreateUnityObjectFieldGetter<AnimatedMouth>(audioSource);
            AccessTools.FieldRef<AnimatedMouth, float[]> lastBufferRef =
                AccessTools.FieldRefAccess<AnimatedMouth, float[]>(lastBuffer);
            AccessTools.FieldRef<AnimatedMouth, PushToTalkSetting> pushToTalkRef =
                AccessTools.FieldRefAccess<AnimatedMouth, PushToTalkSetting>(pushToTalk);
            AccessTools.FieldRef<AnimatedMouth, float> volumePeakRef =
                AccessTools.FieldRefAccess<AnimatedMouth, float>(volumePeak);
            // This is an open-instance delegate, so its AnimatedMouth argument becomes the call's
            // target.
            Func<AnimatedMouth, float[], float> micLevelDelegate =
                (Func<AnimatedMouth, float[], float>)micLevel.CreateDelegate(typeof(Func<AnimatedMouth, float[], float>));
            Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType> pushToTalkGetter =
                EmitPushToTalkValueGetter(pushToTalkValue.GetGetMethod(true));

            if (getAudioSource == null ||
                lastBufferRef == null ||
                pushToTalkRef == null ||
                volumePeakRef == null ||
                micLevelDelegate == null ||
                pushToTalkGetter == null)
            {
                throw new InvalidOperationException("AnimatedMouthMaterial accessor creation failed");
            }

            _getAudioSource = getAudioSource;
            _lastBuffer = lastBufferRef;
            _pushToTalkSetting = pushToTalkRef;
            _volumePeak = volumePeakRef;
            _micLevel = micLevelDelegate;
            _getPushToTalkValue = pushToTalkGetter;
            // A new table on each Initialize discards earlier caches, so the first Prefix call for
            // each mouth writes the material again.
            _state = new ConditionalWeakTable<AnimatedMouth, State>();
            _useTalkSpritesId = Shader.PropertyToID("_UseTalkSprites");
            _talkSpriteId = Shader.PropertyToID("_TalkSprite");
        }

        /// <summary>
        /// Returns the non-public ProcessMicData(float[]) that Prefix replaces, and throws if its
        /// signature differs.
        /// </summary>
        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(AnimatedMouth),
                "ProcessMicData",
                typeof(void),
                new[] { typeof(float[]) },
                requirePublic: false);
        }

        /// <summary>
        /// After this, Prefix logs a rate-limited diagnostic and lets the original run.
        /// </summary>
        internal static void Reset()
        {
            _getAudioSource = null;
            _lastBuffer = null;
            _pushToTalkSetting = null;
            _volumePeak = null;
            _micLevel = null;
            _getPushToTalkValue = null;
            _state = null;
            _useTalkSpritesId = 0;
            _talkSpriteId = 0;
        }

        /// <summary>
        /// Calls the Value getter through a dynamic method; skipVisibility set to true allows a
        /// non-public getter.
        /// </summary>
        private static Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType> EmitPushToTalkValueGetter(
            MethodInfo getter)
        {
            DynamicMethod method = new DynamicMethod(
                "PSO_GetPushToTalkValue",
                typeof(PushToTalkSetting.PushToTalkType),
                new[] { typeof(PushToTalkSetting) },
                typeof(AnimatedMouthMaterialPatch).Module,
                true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Casts the argument to the getter's declaring type; callvirt then dispatches to any
            // override.
            il.Emit(OpCodes.Castclass, getter.DeclaringType);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return (Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType>)
                method.CreateDelegate(typeof(Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType>));
        }

        /// <summary>
        /// Returning false skips the original ProcessMicData, and returning true lets it run.
        /// </summary>
        internal static bool Prefix(AnimatedMouth __instance, float[] buffer)
        {
            // Each static is read once into a local, so a Reset during the call cannot null a
            // delegate between its check and its use.
            Func<AnimatedMouth, UnityEngine.Object> getAudioSource = _getAudioSource;
            AccessTools.FieldRef<AnimatedMouth, float[]> lastBuffer = _lastBuffer;
            AccessTools.FieldRef<AnimatedMouth, PushToTalkSetting> pushToTalkSetting = _pushToTalkSetting;
            AccessTools.FieldRef<AnimatedMouth, float> volumePeakRef = _volumePeak;
            Func<AnimatedMouth, float[], float> micLevel = _micLevel;
            Func<PushToTalkSetting, PushToTalkSetting.PushToTalkType> getPushToTalkValue = _getPushToTalkValue;
            ConditionalWeakTable<AnimatedMouth, State> state = _state;
            if (getAudioSource == null || lastBuffer == null || pushToTalkSetting == null || volumePeakRef == null ||
                micLevel == null || getPushToTalkValue == null || state == null)
            {
                RateLimitedDiagnostics.Hit("AnimatedMouthMaterial.accessors-unavailable");
                return true;
            }
            // With no live audio source, the frame is dropped and the original does not run
            // either.
            if (getAudioSource(__instance) == null)
                return false;

            Character character = __instance.character;
            if (ReferenceEquals(character, null))
                return true;
            // For a Unity object, != also treats a destroyed instance as null, so this can be
            // false even though the reference test above passed.
            bool hasCharacter = character != null;
            // A dead or passed-out mouth keeps its current material unless it is a ghost.
            if (!__instance.isGhost && hasCharacter && (character.data.dead || character.data.passedOut))
                return false;

            bool isLocal = character.IsLocal;
            // Remote mouths read their level from the voice handler, so a missing handler ends the
            // frame.
            if (!isLocal && __instance.VoiceHandler == null)
                return false;

            Renderer mouthRenderer = __instance.mouthRenderer;
            if (mouthRenderer == null)
            {
                RateLimitedDiagnostics.Hit("AnimatedMouthMaterial.mouthRenderer-null");
                return true;
            }

            Texture2D[] mouthTextures = __instance.mouthTextures;
            if (mouthTextures == null || mouthTextures.Length == 0)
            {
                RateLimitedDiagnostics.Hit("AnimatedMouthMaterial.mouthTextures-empty");
                return true;
            }

            float micLevelMax;
            // Local mouths measure the given buffer; remote ones reuse the handler's last squared
            // maximum.
            if (isLocal)
                micLevelMax = micLevel(__instance, buffer);
            else
                micLevelMax = __instance.VoiceHandler.LastReadSquaredMax;

            if (!isLocal)
                lastBuffer(__instance) = __instance.VoiceHandler.LastAudioBuffer;

            float decibels = AnimatedMouth.MicrophoneLevelMaxDecibels(micLevelMax);

            // Gating applies only to the local player: in PushToTalk mode with the key up, or
            // PushToMute mode with it held, the level is forced to -80 dB before the curve.
            if (hasCharacter && isLocal)
            {
                PushToTalkSetting pushToTalk = pushToTalkSetting(__instance);
                PushToTalkSetting.PushToTalkType value = getPushToTalkValue(pushToTalk);
                if ((value == PushToTalkSetting.PushToTalkType.PushToTalk && !character.input.pushToTalkPressed) ||
                    (value == PushToTalkSetting.PushToTalkType.PushToMute && character.input.pushToTalkPressed))
                {
                    decibels = -80f;
                }
            }

            // The limiter jumps up to any louder amount and, while above minAmplitudeThreshold,
            // decays by amplitudeHighestDecay per second without dropping below it. Example:
            // limiter 0.5, amount 0.3, decay 0.2, deltaTime 0.1 and threshold 0.1 give limiter
            // 0.48 and volume 0.3 / 0.48 = 0.625.
            float amount = __instance.decibelToAmountCurve.Evaluate(decibels);
            if (amount > __instance.amplitudePeakLimiter)
                __instance.amplitudePeakLimiter = amount;
            if (__instance.amplitudePeakLimiter > __instance.minAmplitudeThreshold)
            {
                __instance.amplitudePeakLimiter -= __instance.amplitudeHighestDecay * Time.deltaTime;
                __instance.amplitudePeakLimiter = Mathf.Max(
                    __instance.amplitudePeakLimiter,
                    __instance.minAmplitudeThreshold);
            }

            __instance.volume = amount / __instance.amplitudePeakLimiter;
            // volumePeak rises toward volume or falls toward zero at a rate scaled by frame time,
            // with Lerp clamping t to 0..1. Example: peak 0.2, volume 0.6, deltaTime 0.02 and
            // smoothing 10 give t = 0.2 and peak 0.28.
            float peak = volumePeakRef(__instance);
            if (__instance.volume > peak)
                peak = Mathf.Lerp(peak, __instance.volume, Time.deltaTime * __instance.amplitudeSmoothing);
            else
                peak = Mathf.Lerp(peak, 0f, Time.deltaTime * __instance.amplitudeSmoothing);
            volumePeakRef(__instance) = peak;

            // The smoothed peak, not the raw volume, sets isSpeaking and the shader's 0/1 flag.
            bool speaking = peak > __instance.talkThreshold;
            int useTalkSprites;
            if (speaking)
            {
                useTalkSprites = 1;
                __instance.isSpeaking = true;
            }
            else
            {
                __instance.isSpeaking = false;
                useTalkSprites = 0;
            }

            // The cache starts at -1, which never equals 0 or 1, so the first call always writes.
            State cache = state.GetValue(__instance, _ => new State());
            // Renderer.material returns this renderer's own material instance, so the writes below
            // leave shared materials alone.
            Material material = mouthRenderer.material;
            // Writes when the cached value differs or the material holds another value, so a
            // change made elsewhere is undone on the next frame.
            if (cache.LastUseTalkSprites != useTalkSprites || material.GetInt(_useTalkSpritesId) != useTalkSprites)
            {
                material.SetInt(_useTalkSpritesId, useTalkSprites);
                cache.LastUseTalkSprites = useTalkSprites;
            }

            // Truncation maps the amplitude to a texture: 0.7 with 5 textures gives (int)(0.7 * 4)
            // = 2. The index stays in range only while NormalizedAmplitude lies within 0..1.
            int amplitudeIndex = (int)(__instance.NormalizedAmplitude * (mouthTextures.Length - 1));
            __instance.amplitudeIndex = amplitudeIndex;
            Texture2D sprite = mouthTextures[amplitudeIndex];
            // Same guard for the sprite; the texture comparison uses Unity equality.
            if (cache.LastAmplitudeIndex != amplitudeIndex || material.GetTexture(_talkSpriteId) != sprite)
            {
                material.SetTexture(_talkSpriteId, sprite);
                cache.LastAmplitudeIndex = amplitudeIndex;
            }
            return false;
        }

        /// <summary>
        /// Holds the last values written to one mouth's material, where -1 means nothing has been
        /// written yet.
        /// </summary>
        private sealed class State
        {
            internal int LastUseTalkSprites = -1;
            internal int LastAmplitudeIndex = -1;
        }
    }
}
