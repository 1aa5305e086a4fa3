/*
 * Replaces ItemAudioManager.Update with a Harmony prefix that resets the character's animator
 * bools, eases the throw-charge audio source, and plays switch and equip sounds when the held item
 * changes. Initialize validates the members used and takes the animator and audio-source types
 * from field types. It then builds field accessors, emitted call stubs and a StringToHash
 * delegate, and precomputes hashes for fixed parameter names. Each prefix call reads last frame's
 * prevUse and prevItem, updates animator and audio, then stores the new values. Reset clears the
 * delegates and the hash cache, and whenever a delegate or needed object is missing the prefix
 * returns true so the original Update runs.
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
    internal sealed class ItemAudioManagerHashModule : IPatchModule
    {
        public void Register(PatchModuleContext context)
        {
            // Registers a factory for the definition; the HarmonyMethod for the prefix is likewise
            // created only when its lambda is invoked.
            context.Register(
                PatchId.ItemAudioManagerHash,
                () => new PatchDefinition(
                    PatchId.ItemAudioManagerHash,
                    ItemAudioManagerHashPatch.Initialize,
                    ItemAudioManagerHashPatch.ResolveAndValidateTarget,
                    () => new HarmonyMethod(typeof(ItemAudioManagerHashPatch), nameof(ItemAudioManagerHashPatch.Prefix)),
                    reset: ItemAudioManagerHashPatch.Reset));
        }
    }

    internal static class ItemAudioManagerHashPatch
    {
        /// <summary>
        /// Ref accessors for private fields; _prevUse and _prevItem carry state from one frame's
        /// prefix call to the next.
        /// </summary>
        private static AccessTools.FieldRef<ItemAudioManager, Character> _character;
        private static AccessTools.FieldRef<ItemAudioManager, string> _prevUse;
        private static AccessTools.FieldRef<ItemAudioManager, Item> _prevItem;

        /// <summary>
        /// Delegates typed against UnityEngine.Object so the prefix can call Animator and
        /// AudioSource members on types found from field types during Initialize; each is built
        /// there and cleared by Reset.
        /// </summary>
        private static Func<Character.CharacterRefs, UnityEngine.Object> _getAnimator;
        private static Func<ItemAudioManager, UnityEngine.Object> _getThrowCharge;
        private static Func<string, int> _stringToHash;
        private static Action<UnityEngine.Object, int, bool> _setBool;
        private static Func<UnityEngine.Object, int, bool> _getBool;
        private static Func<UnityEngine.Object, float> _getVolume;
        private static Action<UnityEngine.Object, float> _setVolume;
        private static Func<UnityEngine.Object, float> _getPitch;
        private static Action<UnityEngine.Object, float> _setPitch;

        /// <summary>
        /// Hashes of fixed animator parameter names, computed once in Initialize; Reset leaves
        /// them, and the next Initialize computes them again.
        /// </summary>
        private static int _eatHash;
        private static int _healHash;
        private static int _drinkHash;
        private static int _antidoteHash;
        private static int _consumedItemHash;
        /// <summary>
        /// ConditionalWeakTable compares keys by reference and drops an entry when its string is
        /// collected, so two equal strings held as different instances each get their own box.
        /// </summary>
        private static ConditionalWeakTable<string, HashBox> _hashCache;

        internal static void Initialize()
        {
            ResolveAndValidateTarget();

            FieldInfo characterField = ScaleValidation.RequireInstanceField(
                typeof(ItemAudioManager),
                "character",
                typeof(Character));
            FieldInfo prevUseField = ScaleValidation.RequireInstanceField(
                typeof(ItemAudioManager),
                "prevUse",
                typeof(string));
            FieldInfo prevItemField = ScaleValidation.RequireInstanceField(
                typeof(ItemAudioManager),
                "prevItem",
                typeof(Item));
            ScaleValidation.RequireInstanceField(typeof(ItemAudioManager), "finishTimer", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(ItemAudioManager), "switchGeneric", typeof(SFX_Instance[]));
            FieldInfo throwChargeField = ScaleValidation.RequireInstanceFieldByTypeName(
                typeof(ItemAudioManager),
                "throwCharge",
                "UnityEngine.AudioSource");
            ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
            FieldInfo animatorField = ScaleValidation.RequireInstanceFieldByTypeName(
                typeof(Character.CharacterRefs),
                "animator",
                "UnityEngine.Animator");
            ScaleValidation.RequireInstanceField(typeof(Character.CharacterRefs), "items", typeof(CharacterItems));
            ScaleValidation.RequireInstanceField(typeof(CharacterItems), "throwChargeLevel", typeof(float));
            ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "currentItem", typeof(Item));
            ScaleValidation.RequireInstanceProperty(typeof(Item), "isUsingPrimary", typeof(bool));
            ScaleValidation.RequireInstanceProperty(typeof(Item), "castProgress", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(ItemUseFeedback), "useAnimation", typeof(string));
            ScaleValidation.RequireInstanceField(typeof(ItemUseFeedback), "equip", typeof(SFX_Instance[]));
            ScaleValidation.RequireInstanceMethod(typeof(SFX_Instance), "Play", typeof(void), new[] { typeof(Vector3) });

            // The animator type comes from the field found by type name, and StringToHash,
            // SetBool(int, bool) and GetBool(int) must exist on it with these return types and
            // static-ness, or MissingMethodException is thrown before any static field is
            // assigned.
            Type animatorType = animatorField.FieldType;
            MethodInfo stringToHash = animatorType.GetMethod(
                "StringToHash",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string) },
                null);
            if (stringToHash is null || stringToHash.ReturnType != typeof(int) || !stringToHash.IsStatic)
            {
                throw new MissingMethodException(animatorType.FullName, "StringToHash");
            }
            MethodInfo setBool = animatorType.GetMethod(
                "SetBool",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int), typeof(bool) },
                null);
            if (setBool is null || setBool.ReturnType != typeof(void) || setBool.IsStatic)
            {
                throw new MissingMethodException(animatorType.FullName, "SetBool(int, bool)");
            }
            MethodInfo getBool = animatorType.GetMethod(
                "GetBool",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int) },
                null);
            if (getBool is null || getBool.ReturnType != typeof(bool) || getBool.IsStatic)
            {
                throw new MissingMethodException(animatorType.FullName, "GetBool(int)");
            }

            // volume and pitch must each be a public float property with both a public getter and
            // a public setter, because the prefix reads and writes both.
            Type audioSourceType = throwChargeField.FieldType;
            PropertyInfo volumeProperty = audioSourceType.GetProperty(
                "volume",
                BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo pitchProperty = audioSourceType.GetProperty(
                "pitch",
                BindingFlags.Public | BindingFlags.Instance);
            if (volumeProperty is null
                || volumeProperty.PropertyType != typeof(float)
                || volumeProperty.GetGetMethod(false) is null
                || volumeProperty.GetSetMethod(false) is null)
            {
                throw new MissingMethodException(audioSourceType.FullName, "volume");
            }
            if (pitchProperty is null
                || pitchProperty.PropertyType != typeof(float)
                || pitchProperty.GetGetMethod(false) is null
                || pitchProperty.GetSetMethod(false) is null)
            {
                throw new MissingMethodException(audioSourceType.FullName, "pitch");
            }

            AccessTools.FieldRef<ItemAudioManager, Character> characterAccessor =
                AccessTools.FieldRefAccess<ItemAudioManager, Character>(characterField);
            AccessTools.FieldRef<ItemAudioManager, string> prevUseAccessor =
                AccessTools.FieldRefAccess<ItemAudioManager, string>(prevUseField);
            AccessTools.FieldRef<ItemAudioManager, Item> prevItemAccessor =
                AccessTools.FieldRefAccess<ItemAudioManager, Item>(prevItemField);
            Func<Character.CharacterRefs, UnityEngine.Object> getAnimator =
                ScaleEmit.CreateUnityObjectFieldGetter<Character.CharacterRefs>(animatorField);
            Func<ItemAudioManager, UnityEngine.Object> getThrowCharge =
                ScaleEmit.CreateUnityObjectFieldGetter<ItemAudioManager>(throwChargeField);
            // StringToHash is static and binds straight to Func<string, int>; the instance members
            // go through emitted stubs that first cast the UnityEngine.Object argument.
            Func<string, int> hashFunc = (Func<string, int>)stringToHash.CreateDelegate(typeof(Func<string, int>));
            Action<UnityEngine.Object, int, bool> setBoolFunc = EmitSetBool(animatorType, setBool);
            Func<UnityEngine.Object, int, bool> getBoolFunc = EmitGetBool(animatorType, getBool);
            Func<UnityEngine.Object, float> getVolume = EmitPropertyGetter(audioSourceType, volumeProperty.GetGetMethod(false), "volume");
            Action<UnityEngine.Object, float> setVolume = EmitPropertySetter(audioSourceType, volumeProperty.GetSetMethod(false), "volume");
            Func<UnityEngine.Object, float> getPitch = EmitPropertyGetter(audioSourceType, pitchProperty.GetGetMethod(false), "pitch");
            Action<UnityEngine.Object, float> setPitch = EmitPropertySetter(audioSourceType, pitchProperty.GetSetMethod(false), "pitch");
            if (characterAccessor is null
                || prevUseAccessor is null
                || prevItemAccessor is null
                || getAnimator is null
                || getThrowCharge is null
                || hashFunc is null
                || setBoolFunc is null
                || getBoolFunc is null
                || getVolume is null
                || setVolume is null
                || getPitch is null
                || setPitch is null)
            {
                throw new InvalidOperationException("ItemAudioManagerHash accessor creation failed");
            }
            // Statics are assigned only once every delegate exists, and _hashCache is created
            // last; since the prefix also checks the cache, an Initialize that throws while
            // computing the fixed hashes still leaves the prefix falling back to the original.
            _character = characterAccessor;
            _prevUse = prevUseAccessor;
            _prevItem = prevItemAccessor;
            _getAnimator = getAnimator;
            _getThrowCharge = getThrowCharge;
            _stringToHash = hashFunc;
            _setBool = setBoolFunc;
            _getBool = getBoolFunc;
            _getVolume = getVolume;
            _setVolume = setVolume;
            _getPitch = getPitch;
            _setPitch = setPitch;
            _eatHash = hashFunc("Eat");
            _healHash = hashFunc("Heal");
            _drinkHash = hashFunc("Drink");
            _antidoteHash = hashFunc("Antidote");
            _consumedItemHash = hashFunc("Consumed Item");
            _hashCache = new ConditionalWeakTable<string, HashBox>();
        }

        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(ItemAudioManager),
                "Update",
                typeof(void),
                System.Type.EmptyTypes,
                false);
        }

        internal static void Reset()
        {
            _character = null;
            _prevUse = null;
            _prevItem = null;
            _getAnimator = null;
            _getThrowCharge = null;
            _stringToHash = null;
            _setBool = null;
            _getBool = null;
            _getVolume = null;
            _setVolume = null;
            _getPitch = null;
            _setPitch = null;
            _hashCache = null;
        }

        /// <summary>
        /// Returns false after doing the Update work itself; returns true, with a rate-limited
        /// diagnostic, when a delegate is unset or the character, its refs, the animator or the
        /// throw-charge source is missing.
        /// </summary>
        internal static bool Prefix(ItemAudioManager __instance)
        {
            // Statics are copied to locals once, so the null checks and every later call in this
            // frame use the same set.
            AccessTools.FieldRef<ItemAudioManager, Character> characterAccessor = _character;
            AccessTools.FieldRef<ItemAudioManager, string> prevUseAccessor = _prevUse;
            AccessTools.FieldRef<ItemAudioManager, Item> prevItemAccessor = _prevItem;
            Func<Character.CharacterRefs, UnityEngine.Object> getAnimator = _getAnimator;
            Func<ItemAudioManager, UnityEngine.Object> getThrowCharge = _getThrowCharge;
            Func<string, int> stringToHash = _stringToHash;
            Action<UnityEngine.Object, int, bool> setBool = _setBool;
            Func<UnityEngine.Object, int, bool> getBool = _getBool;
            Func<UnityEngine.Object, float> getVolume = _getVolume;
            Action<UnityEngine.Object, float> setVolume = _setVolume;
            Func<UnityEngine.Object, float> getPitch = _getPitch;
            Action<UnityEngine.Object, float> setPitch = _setPitch;
            ConditionalWeakTable<string, HashBox> cache = _hashCache;
            if (characterAccessor is null
                || prevUseAccessor is null
                || prevItemAccessor is null
                || getAnimator is null
                || getThrowCharge is null
                || stringToHash is null
                || setBool is null
                || getBool is null
                || getVolume is null
                || setVolume is null
                || getPitch is null
                || setPitch is null
                || cache is null)
            {
                RateLimitedDiagnostics.Hit("ItemAudioManagerHash.accessors-unavailable");
                return true;
            }

            Character character = characterAccessor(__instance);
            if (character == null)
            {
                RateLimitedDiagnostics.Hit("ItemAudioManagerHash.character-null");
                return true;
            }

            var refs = character.refs;
            if (refs is null)
            {
                RateLimitedDiagnostics.Hit("ItemAudioManagerHash.refs-null");
                return true;
            }

            UnityEngine.Object animatorObject = getAnimator(refs);
            if (animatorObject == null)
            {
                RateLimitedDiagnostics.Hit("ItemAudioManagerHash.animator-null");
                return true;
            }
            UnityEngine.Object throwChargeObject = getThrowCharge(__instance);
            if (throwChargeObject == null)
            {
                RateLimitedDiagnostics.Hit("ItemAudioManagerHash.throwCharge-null");
                return true;
            }

            int eatHash = _eatHash;
            int healHash = _healHash;
            int drinkHash = _drinkHash;
            int antidoteHash = _antidoteHash;
            int consumedItemHash = _consumedItemHash;

            // Each of the four fixed action bools is cleared on any frame it is found set; reading
            // first means the animator is written only when a value would change.
            if (getBool(animatorObject, eatHash))
            {
                setBool(animatorObject, eatHash, false);
            }
            if (getBool(animatorObject, healHash))
            {
                setBool(animatorObject, healHash, false);
            }
            if (getBool(animatorObject, drinkHash))
            {
                setBool(animatorObject, drinkHash, false);
            }
            if (getBool(animatorObject, antidoteHash))
            {
                setBool(animatorObject, antidoteHash, false);
            }

            // Both throw-charge properties ease back each frame, volume toward 0 and pitch toward
            // 1, with t = deltaTime × 5; volume 1 at deltaTime 0.02 becomes Lerp(1, 0, 0.1) = 0.9.
            // Mathf.Lerp clamps t to 0..1, so a frame of 0.2 s or longer jumps straight to the
            // target.
            float deltaTime = Time.deltaTime;
            float throwVolume = getVolume(throwChargeObject);
            float targetThrowVolume = Mathf.Lerp(throwVolume, 0f, deltaTime * 5f);
            if (targetThrowVolume != throwVolume)
            {
                setVolume(throwChargeObject, targetThrowVolume);
            }
            float throwPitch = getPitch(throwChargeObject);
            float targetThrowPitch = Mathf.Lerp(throwPitch, 1f, deltaTime * 5f);
            if (targetThrowPitch != throwPitch)
            {
                setPitch(throwChargeObject, targetThrowPitch);
            }

            // A null or empty prevUse skips the hashing and both clears below; otherwise its hash
            // comes from the cache.
            string previousUse = prevUseAccessor(__instance);
            bool hasPreviousUse = !string.IsNullOrEmpty(previousUse);
            int previousUseHash = 0;
            if (hasPreviousUse)
            {
                previousUseHash = GetStringHash(cache, stringToHash, previousUse);
            }

            if (hasPreviousUse && getBool(animatorObject, previousUseHash))
            {
                setBool(animatorObject, previousUseHash, false);
            }

            Item currentItem = character.data.currentItem;
            if (currentItem == null && hasPreviousUse && getBool(animatorObject, previousUseHash))
            {
                setBool(animatorObject, previousUseHash, false);
            }

            // finishTimer counts down only while "Consumed Item" is set and goes back to 0.25 on
            // any frame it is not. The bool is therefore cleared once it has stayed set for about
            // 0.25 s of frame time, roughly 15 frames at 60 fps.
            if (getBool(animatorObject, consumedItemHash))
            {
                __instance.finishTimer -= deltaTime;
            }
            else
            {
                __instance.finishTimer = 0.25f;
            }

            if (__instance.finishTimer <= 0f && getBool(animatorObject, consumedItemHash))
            {
                setBool(animatorObject, consumedItemHash, false);
            }

            // The charge sound and item-change work run only while an item is held, after the
            // clears and the easing above have already run this frame.
            if (currentItem != null)
            {
                float throwChargeLevel = refs.items.throwChargeLevel;
                // While charging, volume moves toward 0.3 and pitch toward 2 + 3 ×
                // throwChargeLevel with t = deltaTime × 10, starting from the values already eased
                // above; a level of 0.5 targets pitch 3.5.
                if (throwChargeLevel > 0f)
                {
                    float targetChargeVolume = Mathf.Lerp(getVolume(throwChargeObject), 0.3f, deltaTime * 10f);
                    if (targetChargeVolume != getVolume(throwChargeObject))
                    {
                        setVolume(throwChargeObject, targetChargeVolume);
                    }
                    float targetChargePitch = Mathf.Lerp(getPitch(throwChargeObject), 2f + throwChargeLevel * 3f, deltaTime * 10f);
                    if (targetChargePitch != getPitch(throwChargeObject))
                    {
                        setPitch(throwChargeObject, targetChargePitch);
                    }
                }

                // prevItem still holds last frame's item here because it is overwritten only at
                // the end; on a change every generic switch clip plays at this object's position.
                Item previousItem = prevItemAccessor(__instance);
                if (previousItem != currentItem)
                {
                    SFX_Instance[] switchClips = __instance.switchGeneric;
                    for (int i = 0; i < switchClips.Length; i++)
                    {
                        switchClips[i].Play(__instance.transform.position);
                    }
                }

                ItemUseFeedback feedback;
                // Items that have an ItemUseFeedback also play their equip clips on a change and
                // drive their use-animation bool: true while the primary use is active and
                // castProgress is below 1, false otherwise, written only when it differs.
                if (currentItem.TryGetComponent(out feedback))
                {
                    if (previousItem != currentItem)
                    {
                        SFX_Instance[] equipClips = feedback.equip;
                        for (int i = 0; i < equipClips.Length; i++)
                        {
                            equipClips[i].Play(__instance.transform.position);
                        }
                    }
                    string useAnimation = feedback.useAnimation;
                    if (!string.IsNullOrEmpty(useAnimation))
                    {
                        bool useActive = currentItem.isUsingPrimary && currentItem.castProgress < 1f;
                        int useHash = GetStringHash(cache, stringToHash, useAnimation);
                        if (getBool(animatorObject, useHash) != useActive)
                        {
                            setBool(animatorObject, useHash, useActive);
                        }
                    }
                    // prevUse changes only for items carrying ItemUseFeedback and may be stored
                    // null or empty, which makes the next frame skip the prevUse clears.
                    prevUseAccessor(__instance) = useAnimation;
                }
            }
            // Putting an item away, going from a held item to none, also plays the generic switch
            // clips.
            if (prevItemAccessor(__instance) != null && currentItem == null)
            {
                SFX_Instance[] switchClips = __instance.switchGeneric;
                for (int i = 0; i < switchClips.Length; i++)
                {
                    switchClips[i].Play(__instance.transform.position);
                }
            }

            // Storing the current item last is what lets the next frame detect a change.
            prevItemAccessor(__instance) = currentItem;
            return false;
        }

        /// <summary>
        /// Returns the cached hash for this exact string instance, computing it on first use; 0
        /// marks an unfilled box, so a name whose real hash is 0 is hashed again on every call.
        /// </summary>
        private static int GetStringHash(
            ConditionalWeakTable<string, HashBox> cache,
            Func<string, int> stringToHash,
            string name)
        {
            HashBox box = cache.GetValue(name, _ => new HashBox());
            int hash = box.Hash;
            if (hash == 0)
            {
                hash = stringToHash(name);
                box.Hash = hash;
            }
            return hash;
        }

        /// <summary>
        /// Builds a stub that casts the UnityEngine.Object argument to the animator type with
        /// castclass, which throws InvalidCastException on any other type, then calls SetBool(int,
        /// bool) on it; skipVisibility turns off the JIT's visibility checks for the stub.
        /// </summary>
        private static Action<UnityEngine.Object, int, bool> EmitSetBool(Type animatorType, MethodInfo setBool)
        {
            DynamicMethod method = new DynamicMethod(
                "PSO_SetBool",
                typeof(void),
                new[] { typeof(UnityEngine.Object), typeof(int), typeof(bool) },
                typeof(ItemAudioManagerHashPatch).Module,
                skipVisibility: true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, animatorType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Callvirt, setBool);
            il.Emit(OpCodes.Ret);
            return (Action<UnityEngine.Object, int, bool>)method.CreateDelegate(typeof(Action<UnityEngine.Object, int, bool>));
        }

        /// <summary>
        /// Same pattern as EmitSetBool, calling GetBool(int) and returning its bool.
        /// </summary>
        private static Func<UnityEngine.Object, int, bool> EmitGetBool(Type animatorType, MethodInfo getBool)
        {
            DynamicMethod method = new DynamicMethod(
                "PSO_GetBool",
                typeof(bool),
                new[] { typeof(UnityEngine.Object), typeof(int) },
                typeof(ItemAudioManagerHashPatch).Module,
                skipVisibility: true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, animatorType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, getBool);
            il.Emit(OpCodes.Ret);
            return (Func<UnityEngine.Object, int, bool>)method.CreateDelegate(typeof(Func<UnityEngine.Object, int, bool>));
        }

        /// <summary>
        /// Builds a float getter stub that casts the argument to ownerType and calls the getter;
        /// name only labels the dynamic method.
        /// </summary>
        private static Func<UnityEngine.Object, float> EmitPropertyGetter(Type ownerType, MethodInfo getter, string name)
        {
            DynamicMethod method = new DynamicMethod(
                "PSO_Get_" + name,
                typeof(float),
                new[] { typeof(UnityEngine.Object) },
                typeof(ItemAudioManagerHashPatch).Module,
                skipVisibility: true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, ownerType);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return (Func<UnityEngine.Object, float>)method.CreateDelegate(typeof(Func<UnityEngine.Object, float>));
        }

        /// <summary>
        /// Setter counterpart of EmitPropertyGetter, passing the float argument as the property
        /// value.
        /// </summary>
        private static Action<UnityEngine.Object, float> EmitPropertySetter(Type ownerType, MethodInfo setter, string name)
        {
            DynamicMethod method = new DynamicMethod(
                "PSO_Set_" + name,
                typeof(void),
                new[] { typeof(UnityEngine.Object), typeof(float) },
                typeof(ItemAudioManagerHashPatch).Module,
                skipVisibility: true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, ownerType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, setter);
            il.Emit(OpCodes.Ret);
            return (Action<UnityEngine.Object, float>)method.CreateDelegate(typeof(Action<UnityEngine.Object, float>));
        }

        // Boxed int cache: holds a stable int; write-once (computed on
        // first miss, never cleared).
        private sealed class HashBox
        {
            /// <summary>
            /// Zero doubles as the not-yet-computed marker that GetStringHash tests.
            /// </summary>
            internal int Hash;
        }
    }
}
