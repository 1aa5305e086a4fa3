/*
 * Takes over UIPlayerNames.UpdateName through a Harmony prefix. The prefix places a player's name
 * tag on screen, fades it in or out, picks its voice sprite, toggles the host star and calls
 * BecomeChicken or BecomeHuman on the character's customization, writing alpha, sprite and active
 * state only when they differ. Initialize first checks by reflection that the game members the
 * prefix touches exist with the expected types. It then builds DynamicMethod accessors for the
 * members reached through reflection and stores them in static fields. Prefix reads those fields,
 * and if any is null, or an object it needs is missing, it returns true so the game's own
 * UpdateName runs. Reset clears the fields, which sends every later call down that path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Peak.Network;
using PeakSafeOptimizer.Diagnostics;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSafeOptimizer.Patches.Scale;

/// <summary>
/// The class-level attribute lets Harmony find the prefix below, which names its own target through
/// a second HarmonyPatch attribute.
/// </summary>
[HarmonyPatch]
internal static class PlayerNameUiWritesPatch
{
    /// <summary>
    /// Accessors built by Initialize and cleared by Reset. Prefix treats a null in any of them as
    /// "not ready" and lets the game method run. The Unity objects are typed as UnityEngine.Object
    /// so their concrete types are only handled inside the emitted IL.
    /// </summary>
    private static Func<MainCamera, UnityEngine.Object>? _getCamera;
    private static Func<UnityEngine.Object, Vector3, Vector3>? _worldToScreenPoint;
    /// <summary>
    /// Used only as a presence check in Prefix: a null setting hands the call back to the game.
    /// </summary>
    private static Func<UIPlayerNames, object?>? _getCannibalismSetting;
    private static Func<PhotonView, object?>? _getPhotonOwner;
    private static Func<object, bool>? _getIsMasterClient;
    private static Func<PlayerName, UnityEngine.Object?>? _getGroup;
    private static Func<PlayerName, UnityEngine.Object?>? _getImage;
    private static Func<PlayerName, float>? _getAlpha;
    private static Action<PlayerName, float>? _setAlpha;
    private static Func<PlayerName, UnityEngine.Object?>? _getSprite;
    private static Action<PlayerName, UnityEngine.Object?>? _setSprite;
    private static Func<UIPlayerNames, Character, bool>? _canCannibalize;

    /// <summary>
    /// Must finish before Prefix can do its own work. Until then every field is null and Prefix
    /// returns true.
    /// </summary>
    internal static void Initialize()
    {
        // Validating the patch target first means a changed UpdateName signature stops Initialize
        // before any accessor is built.
        ResolveAndValidateTarget();
        Type uiType = typeof(UIPlayerNames);
        ScaleValidation.RequireInstanceField(uiType, "playerNameText", typeof(PlayerName[]));
        ScaleValidation.RequireInstanceField(uiType, "audioSprites", typeof(Sprite[]));
        ScaleValidation.RequireInstanceField(uiType, "mutedAudioSprite", typeof(Sprite));
        var cannibalismSetting = ScaleValidation.RequireInstanceField(uiType, "localCannibalismSetting", typeof(CannibalismSetting));
        ScaleValidation.RequireInstanceField(uiType, "audioImageTimeoutMax", typeof(float));
        // The prefix reads UIPlayerNames.CANNIBAL_HUNGER_THRESHOLD directly, so the field has to
        // be public as well as present.
        if (!ScaleValidation.RequireStaticField(uiType, "CANNIBAL_HUNGER_THRESHOLD", typeof(float)).IsPublic)
        {
            throw new InvalidOperationException("UIPlayerNames.CANNIBAL_HUNGER_THRESHOLD is not public");
        }
        var canCannibalize = ScaleValidation.RequireInstanceMethod(uiType, "CanCannibalize", typeof(bool), [typeof(Character)], false);

        var groupField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(PlayerName), "group", "UnityEngine.CanvasGroup");
        var imageField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(PlayerName), "audioImage", "UnityEngine.UI.Image");
        ScaleValidation.RequireInstanceField(typeof(PlayerName), "hostStar", typeof(GameObject));
        ScaleValidation.RequireInstanceField(typeof(PlayerName), "audioImageTimeout", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(PlayerName), "characterInteractable", typeof(CharacterInteractible));
        ScaleValidation.RequireInheritedInstanceProperty(typeof(PlayerName), "transform", typeof(Transform));
        ScaleValidation.RequireInheritedInstanceProperty(typeof(PlayerName), "gameObject", typeof(GameObject));

        ScaleValidation.RequireInstanceField(typeof(CharacterInteractible), "character", typeof(Character));
        ScaleValidation.RequireStaticField(typeof(Character), "localCharacter", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(Character), "isBot", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "fullyPassedOut", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "fullyConscious", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "cannibalismPermitted", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(Character.CharacterRefs), "customization", typeof(CharacterCustomization));
        ScaleValidation.RequireInstanceField(typeof(Character.CharacterRefs), "afflictions", typeof(CharacterAfflictions));
        ScaleValidation.RequireInstanceField(typeof(CharacterCustomization), "isCannibalizable", typeof(bool));
        ScaleValidation.RequireInstanceMethod(typeof(CharacterCustomization), "BecomeChicken", typeof(void), Type.EmptyTypes, true);
        ScaleValidation.RequireInstanceMethod(typeof(CharacterCustomization), "BecomeHuman", typeof(void), Type.EmptyTypes, true);
        ScaleValidation.RequireInstanceMethod(typeof(CharacterAfflictions), "GetCurrentStatus", typeof(float), [typeof(CharacterAfflictions.STATUSTYPE)], true);
        // The prefix passes STATUSTYPE.Hunger to GetCurrentStatus, so that value must still be
        // defined on the enum.
        if (!Enum.IsDefined(typeof(CharacterAfflictions.STATUSTYPE), CharacterAfflictions.STATUSTYPE.Hunger))
        {
            throw new InvalidOperationException("Player name enum values are no longer defined");
        }
        var cannibalismValue = ScaleValidation.RequireInstancePropertyByTypeName(typeof(CannibalismSetting), "Value", "Zorro.Settings.OffOnMode", false);
        // Only the Value property's type name is checked by name here, so this also requires that
        // type to be an enum with an ON member.
        if (!cannibalismValue.PropertyType.IsEnum || !Enum.IsDefined(cannibalismValue.PropertyType, "ON"))
        {
            throw new InvalidOperationException("CannibalismSetting.Value structure mismatch");
        }
        ScaleValidation.RequireInstanceProperty(typeof(Character), "player", typeof(Player));
        ScaleValidation.RequireStaticMethod(typeof(NetworkingUtilities), "GetUserId", typeof(string), [typeof(Player)], true);
        ScaleValidation.RequireStaticMethod(typeof(AudioLevels), "GetPlayerLevel", typeof(float), [typeof(string)], true);
        ScaleValidation.RequireInheritedInstanceProperty(typeof(Character), "photonView", typeof(PhotonView));
        var ownerProperty = ScaleValidation.RequireInstancePropertyByTypeName(typeof(PhotonView), "Owner", "Photon.Realtime.Player", false);

        // Owner's declared type is exactly Photon.Realtime.Player.
        var masterProperty = ScaleValidation.RequireInstancePropertyByTypeName(ownerProperty.PropertyType, "IsMasterClient", typeof(bool).FullName!, false);

        // WorldToScreenPoint must be a public instance method declared on the camera field's own
        // type and returning Vector3. An inherited or static match is rejected, because the
        // emitted call casts to that exact type.
        ScaleValidation.RequireStaticField(typeof(MainCamera), "instance", typeof(MainCamera));
        var cameraField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(MainCamera), "cam", "UnityEngine.Camera");
        Type cameraType = cameraField.FieldType;
        var worldToScreen = cameraType.GetMethod(
            "WorldToScreenPoint",
            bindingAttr: BindingFlags.Instance | BindingFlags.Public,
            binder: null,
            types: [typeof(Vector3)],
            modifiers: null);
        if (worldToScreen is null
            || worldToScreen.DeclaringType != cameraType
            || worldToScreen.ReturnType != typeof(Vector3)
            || worldToScreen.IsStatic)
        {
            throw new MissingMethodException(cameraType.FullName, "WorldToScreenPoint(Vector3)");
        }

        // The group and image field types are read from the resolved fields, and their alpha and
        // sprite properties are then looked up on those types.
        var groupType = groupField.FieldType;
        var imageType = imageField.FieldType;
        var alphaProperty = ScaleValidation.RequireInstancePropertyByTypeName(groupType, "alpha", typeof(float).FullName!, true);
        var spriteProperty = ScaleValidation.RequireInstancePropertyByTypeName(imageType, "sprite", typeof(Sprite).FullName!, true);
        ScaleValidation.RequireInstanceProperty(typeof(GameObject), "activeSelf", typeof(bool));
        ScaleValidation.RequireInstanceMethod(typeof(GameObject), "SetActive", typeof(void), [typeof(bool)], true);

        // Each Emit helper either returns a delegate or throws, and the explicit throws stop
        // Initialize before any field is assigned.
        var getCamera = ScaleEmit.CreateUnityObjectFieldGetter<MainCamera>(cameraField);
        var worldToScreenPoint = EmitWorldToScreen(cameraType, worldToScreen);
        var getCannibalism = EmitReferenceFieldGetter<UIPlayerNames>(cannibalismSetting, "PSO_GetCannibalismSetting");
        var getPhotonOwner = EmitReferencePropertyGetter<PhotonView>(ownerProperty, "PSO_GetPhotonOwner");
        var getMaster = EmitBoolPropertyGetter(masterProperty, "PSO_GetIsMasterClient");
        var getGroup = ScaleEmit.CreateUnityObjectFieldGetter<PlayerName>(groupField);
        var getImage = ScaleEmit.CreateUnityObjectFieldGetter<PlayerName>(imageField);
        var getAlpha = EmitFloatFieldPropertyGetter(groupField, alphaProperty, "PSO_PlayerNameGetAlpha");
        var setAlpha = EmitFloatFieldPropertySetter(groupField, alphaProperty, "PSO_PlayerNameSetAlpha");
        var getSprite = EmitObjectFieldPropertyGetter(imageField, spriteProperty, "PSO_PlayerNameGetSprite");
        var setSprite = EmitObjectFieldPropertySetter(imageField, spriteProperty, "PSO_PlayerNameSetSprite");
        var canCannibalizeCheck = (Func<UIPlayerNames, Character, bool>)canCannibalize.CreateDelegate(
            typeof(Func<UIPlayerNames, Character, bool>));

        // The fields are assigned only after every accessor exists. A failure anywhere above
        // therefore leaves all twelve fields as they were, not half filled.
        if (getCamera is null || worldToScreenPoint is null || getCannibalism is null || getPhotonOwner is null
            || getMaster is null || getGroup is null || getImage is null || getAlpha is null || setAlpha is null
            || getSprite is null || setSprite is null || canCannibalizeCheck is null)
        {
            throw new InvalidOperationException("PlayerNameUiWrites accessor creation failed");
        }

        _getCamera = getCamera;
        _worldToScreenPoint = worldToScreenPoint;
        _getCannibalismSetting = getCannibalism;
        _getPhotonOwner = getPhotonOwner;
        _getIsMasterClient = getMaster;
        _getGroup = getGroup;
        _getImage = getImage;
        _getAlpha = getAlpha;
        _setAlpha = setAlpha;
        _getSprite = getSprite;
        _setSprite = setSprite;
        _canCannibalize = canCannibalizeCheck;
    }

    // The fail-open seam: resolve and validate the UpdateName MethodInfo without
    // creating Harmony's dynamic replacement method.
    internal static MethodInfo ResolveAndValidateTarget()
    {
        return ScaleValidation.RequireInstanceMethod(
            typeof(UIPlayerNames), "UpdateName", typeof(void), [typeof(int), typeof(Vector3), typeof(bool), typeof(int)], true);
    }

    /// <summary>
    /// After this, the next Prefix call sees a null accessor and returns true.
    /// </summary>
    internal static void Reset()
    {
        _getCamera = null;
        _worldToScreenPoint = null;
        _getCannibalismSetting = null;
        _getPhotonOwner = null;
        _getIsMasterClient = null;
        _getGroup = null;
        _getImage = null;
        _getAlpha = null;
        _setAlpha = null;
        _getSprite = null;
        _setSprite = null;
        _canCannibalize = null;
    }

    /// <summary>
    /// Returning true from a Harmony prefix lets UpdateName run. Returning false skips it, which
    /// this prefix does only after it has done the whole update itself.
    /// </summary>
    [SuppressMessage(
        "ReSharper",
        "InconsistentNaming",
        Justification = "Harmony prefix parameter names must exactly match UpdateName(int, Vector3, bool, int).")]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.UpdateName))]
    internal static bool Prefix(UIPlayerNames __instance, int index, Vector3 position, bool visible, int speakingAmplitude)
    {
        // Each static is read once into a local. The null check and every later call then use the
        // same delegates, even if Reset runs in between.
        var getCamera = _getCamera;
        var worldToScreenPoint = _worldToScreenPoint;
        var getCannibalismSetting = _getCannibalismSetting;
        var getPhotonOwner = _getPhotonOwner;
        var getMaster = _getIsMasterClient;
        var getGroup = _getGroup;
        var getImage = _getImage;
        var getAlpha = _getAlpha;
        var setAlpha = _setAlpha;
        var getSprite = _getSprite;
        var setSprite = _setSprite;
        var canCannibalize = _canCannibalize;
        if (getCamera is null || worldToScreenPoint is null || getCannibalismSetting is null || getPhotonOwner is null
            || getMaster is null || getGroup is null || getImage is null || getAlpha is null || setAlpha is null
            || getSprite is null || setSprite is null || canCannibalize is null)
        {
            return true;
        }

        Character player = Character.localCharacter;
        PlayerName[] names = __instance.playerNameText;
        // The unsigned cast folds both bounds into one test. For example, index -1 becomes
        // 4294967295, which is never below names.Length, so a negative index is rejected along
        // with one that is too large.
        if (player == null || names is null || (uint)index >= (uint)names.Length)
        {
            return true;
        }

        PlayerName name = names[index];
        MainCamera mainCamera = MainCamera.instance;
        if (name == null || mainCamera == null)
        {
            return true;
        }

        UnityEngine.Object camera = getCamera(mainCamera);
        CharacterInteractible interactable = name.characterInteractable;
        var playerRefs = player.refs;
        // The Unity == null comparison also treats destroyed objects as null. Checking group and
        // image here matters because the emitted alpha and sprite accessors dereference those
        // fields without their own checks.
        if (camera == null || getGroup(name) == null || getImage(name) == null || name.hostStar == null
            || interactable == null || playerRefs is null)
        {
            return true;
        }

        Character character = interactable.character;
        CharacterData playerData = player.data;
        CharacterAfflictions playerAfflictions = playerRefs.afflictions;
        if (character == null || playerData == null || playerAfflictions == null)
        {
            return true;
        }

        var characterReferences = character.refs;
        if (characterReferences is null)
        {
            return true;
        }

        CharacterCustomization customization = characterReferences.customization;
        if (character.data == null || customization == null)
        {
            return true;
        }

        Sprite[] audioSprites = __instance.audioSprites;
        Player? characterPlayer = null;
        PhotonView? characterPhotonView = null;
        object? owner = null;
        bool localMuted = false;
        // These lookups are needed only when the tag is shown. A hidden tag never reads the owner,
        // the mute level or the audio sprites.
        if (visible)
        {
            try
            {
                characterPlayer = character.player;
                if (getCannibalismSetting(__instance) is null || audioSprites is null || audioSprites.Length == 0
                    || characterPlayer == null)
                {
                    return true;
                }

                string? userId = NetworkingUtilities.GetUserId(characterPlayer);
                if (userId is null)
                {
                    return true;
                }

                // A player whose level is exactly 0 counts as muted. In that case the owner is
                // never looked up, because the muted branch below returns before the host star is
                // set.
                localMuted = AudioLevels.GetPlayerLevel(userId) == 0f;
                if (!localMuted)
                {
                    characterPhotonView = character.photonView;
                    owner = characterPhotonView != null ? getPhotonOwner(characterPhotonView) : null;
                    if (characterPhotonView == null || owner is null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                RateLimitedDiagnostics.Hit("PlayerNameUiWrites.owner-lookup-failed");
                return true;
            }
        }

        // The tag's position is written on every handled call, whether it is visible or not.
        name.transform.position = worldToScreenPoint(camera, position);
        GameObject gameObject = name.gameObject;
        bool active = gameObject.activeSelf;
        if (visible)
        {
            if (canCannibalize(__instance, character))
            {
                customization.BecomeChicken();
            }

            // The tag is activated before its alpha moves, and active is updated so that the
            // hunger check at the end sees the new state.
            if (!active)
            {
                gameObject.SetActive(true);
                active = true;
            }

            // Fades toward fully opaque. The return value is not needed while the tag is showing.
            _ = MoveAlpha(name, 1f, getAlpha, setAlpha);
            // A muted player gets the muted sprite and nothing else. The timeout, the amplitude
            // sprites and the host star are left as they are for this frame.
            if (interactable && localMuted)
            {
                SetSpriteIfChanged(name, __instance.mutedAudioSprite, getSprite, setSprite);
                return false;
            }

            // While the player is silent, the timeout counts down by frame time. The idle sprite
            // at index 0 appears only once the timeout reaches 0, so the last speaking sprite
            // stays up until then.
            if (speakingAmplitude <= 0)
            {
                name.audioImageTimeout -= Time.deltaTime;
                if (name.audioImageTimeout <= 0f)
                {
                    SetSpriteIfChanged(name, audioSprites[0], getSprite, setSprite);
                }
            }
            else
            {
                // Amplitude picks a sprite two steps per unit, capped at the last one. With 4
                // sprites, amplitude 1 gives index 2 and amplitude 3 gives 6, clamped to 3.
                // Speaking also restarts the timeout at audioImageTimeoutMax.
                int spriteIndex = Mathf.Clamp(speakingAmplitude * 2, 0, audioSprites.Length - 1);
                SetSpriteIfChanged(name, audioSprites[spriteIndex], getSprite, setSprite);
                name.audioImageTimeout = __instance.audioImageTimeoutMax;
            }

            bool host = getMaster(owner!);
            SetActiveIfChanged(name.hostStar, host);
        }
        else if (MoveAlpha(name, 0f, getAlpha, setAlpha) < 0.01f && active)
        {
            customization.BecomeHuman();

            gameObject.SetActive(false);
            active = false;
        }

        // Uses active after this call's changes. A tag that was just deactivated skips this, and
        // one that was just activated can be reset right away when the local player is fully
        // passed out or below the hunger threshold.
        if ((playerData.fullyPassedOut
                || playerAfflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger)
                < UIPlayerNames.CANNIBAL_HUNGER_THRESHOLD)
            && active)
        {
            customization.BecomeHuman();
        }

        return false;
    }

    /// <summary>
    /// Returns the alpha as it stands after the call. Skipping the setter when the alpha already
    /// matches avoids a write every frame. For example, at 60 frames per second the step is about
    /// 0.083, so going from 1 to 0 takes about 0.2 seconds.
    /// </summary>
    private static float MoveAlpha(
        PlayerName name, float target, Func<PlayerName, float> getAlpha, Action<PlayerName, float> setAlpha)
    {
        float current = getAlpha(name);
        if (Mathf.Approximately(current, target))
        {
            return current;
        }

        float next = Mathf.MoveTowards(current, target, Time.deltaTime * 5f);
        setAlpha(name, next);
        return next;
    }

    /// <summary>
    /// Calls SetActive only when the state differs, so an unchanged host star causes no write.
    /// </summary>
    private static void SetActiveIfChanged(GameObject gameObject, bool target)
    {
        if (gameObject.activeSelf != target)
        {
            gameObject.SetActive(target);
        }
    }

    /// <summary>
    /// Compares by reference, not by Unity equality. Only handing over a different sprite object
    /// causes a write.
    /// </summary>
    private static void SetSpriteIfChanged(
        PlayerName name, Sprite target, Func<PlayerName, UnityEngine.Object?> getSprite,
        Action<PlayerName, UnityEngine.Object?> setSprite)
    {
        if (!ReferenceEquals(getSprite(name), target))
        {
            setSprite(name, target);
        }
    }

    /// <summary>
    /// Takes the camera as UnityEngine.Object and casts it inside the IL, so callers never name the
    /// camera type. An argument of another type makes the cast throw InvalidCastException.
    /// </summary>
    private static Func<UnityEngine.Object, Vector3, Vector3>? EmitWorldToScreen(
        Type cameraType, MethodInfo methodInfo)
    {
        // skipVisibility lets the emitted IL reach members regardless of their access level. The
        // method is hosted in this class's module.
        var method = new DynamicMethod(
            "PSO_WorldToScreenPoint", typeof(Vector3), [typeof(UnityEngine.Object), typeof(Vector3)],
            typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, cameraType);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Callvirt, methodInfo);
        il.Emit(OpCodes.Ret);
        return (Func<UnityEngine.Object, Vector3, Vector3>)method.CreateDelegate(
            typeof(Func<UnityEngine.Object, Vector3, Vector3>));
    }

    /// <summary>
    /// Loads a reference-type field declared exactly on TInstance and returns it as object.
    /// Value-type fields are rejected because returning them as object would need a box instruction
    /// that this IL lacks.
    /// </summary>
    private static Func<TInstance, object?>? EmitReferenceFieldGetter<TInstance>(FieldInfo field, string name)
    {
        if (field is null || field.IsStatic || field.DeclaringType != typeof(TInstance) || field.FieldType.IsValueType)
        {
            throw new InvalidOperationException($"Unexpected reference field: {field?.Name}");
        }

        var method = new DynamicMethod(
            name, typeof(object), [typeof(TInstance)], typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<TInstance, object?>)method.CreateDelegate(typeof(Func<TInstance, object?>));
    }

    /// <summary>
    /// Calls the getter, including a non-public one, through callvirt. The declaring type only has
    /// to be assignable from TInstance, so a property inherited by TInstance is accepted.
    /// </summary>
    private static Func<TInstance, object?>? EmitReferencePropertyGetter<TInstance>(
        PropertyInfo property, string name)
    {
        var getter = property?.GetGetMethod(true);
        if (property is null || getter is null || getter.IsStatic || property.PropertyType.IsValueType
            || !property.DeclaringType!.IsAssignableFrom(typeof(TInstance)))
        {
            throw new InvalidOperationException($"Unexpected reference property: {property?.Name}");
        }

        var method = new DynamicMethod(
            name, typeof(object), [typeof(TInstance)], typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Callvirt, getter);
        il.Emit(OpCodes.Ret);
        return (Func<TInstance, object?>)method.CreateDelegate(typeof(Func<TInstance, object?>));
    }

    /// <summary>
    /// Takes object so the caller needs no compile-time reference to the owner type. The argument
    /// is cast to the property's declaring type before the getter is called.
    /// </summary>
    private static Func<object, bool>? EmitBoolPropertyGetter(PropertyInfo property, string name)
    {
        var getter = property?.GetGetMethod(true);
        if (property is null || getter is null || getter.IsStatic || property.PropertyType != typeof(bool))
        {
            throw new InvalidOperationException($"Unexpected bool property: {property?.Name}");
        }

        var method = new DynamicMethod(
            name, typeof(bool), [typeof(object)], typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, property.DeclaringType!);
        il.Emit(OpCodes.Callvirt, getter);
        il.Emit(OpCodes.Ret);
        return (Func<object, bool>)method.CreateDelegate(typeof(Func<object, bool>));
    }

    /// <summary>
    /// Reads the field first, then calls the property getter on that value. There is no null test
    /// in the IL, which is why Prefix checks the group for null before using this.
    /// </summary>
    private static Func<PlayerName, float>? EmitFloatFieldPropertyGetter(
        FieldInfo field, PropertyInfo property, string name)
    {
        var method = new DynamicMethod(
            name, typeof(float), [typeof(PlayerName)], typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Callvirt, property.GetGetMethod(true)!);
        il.Emit(OpCodes.Ret);
        return (Func<PlayerName, float>)method.CreateDelegate(typeof(Func<PlayerName, float>));
    }

    /// <summary>
    /// Loads the same field and passes the float argument straight to the property setter.
    /// </summary>
    private static Action<PlayerName, float>? EmitFloatFieldPropertySetter(
        FieldInfo field, PropertyInfo property, string name)
    {
        var method = new DynamicMethod(
            name, typeof(void), [typeof(PlayerName), typeof(float)], typeof(PlayerNameUiWritesPatch).Module,
            skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Callvirt, property.GetSetMethod(true)!);
        il.Emit(OpCodes.Ret);
        return (Action<PlayerName, float>)method.CreateDelegate(typeof(Action<PlayerName, float>));
    }

    /// <summary>
    /// The value is returned as UnityEngine.Object. SetSpriteIfChanged compares it by reference
    /// with the target sprite.
    /// </summary>
    private static Func<PlayerName, UnityEngine.Object?>? EmitObjectFieldPropertyGetter(
        FieldInfo field, PropertyInfo property, string name)
    {
        var method = new DynamicMethod(
            name, typeof(UnityEngine.Object), [typeof(PlayerName)], typeof(PlayerNameUiWritesPatch).Module,
            skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Callvirt, property.GetGetMethod(true)!);
        il.Emit(OpCodes.Ret);
        return (Func<PlayerName, UnityEngine.Object?>)method.CreateDelegate(
            typeof(Func<PlayerName, UnityEngine.Object?>));
    }

    /// <summary>
    /// The argument is cast to the property's type before the setter call. A null passes the cast
    /// unchanged, while an object of another type throws.
    /// </summary>
    private static Action<PlayerName, UnityEngine.Object?>? EmitObjectFieldPropertySetter(
        FieldInfo field, PropertyInfo property, string name)
    {
        var method = new DynamicMethod(
            name, typeof(void), [typeof(PlayerName), typeof(UnityEngine.Object)],
            typeof(PlayerNameUiWritesPatch).Module, skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Castclass, property.PropertyType);
        il.Emit(OpCodes.Callvirt, property.GetSetMethod(true)!);
        il.Emit(OpCodes.Ret);
        return (Action<PlayerName, UnityEngine.Object?>)method.CreateDelegate(
            typeof(Action<PlayerName, UnityEngine.Object?>));
    }
}
