// The game's part for the tests: characters and scenes built the way the game wires them,
// static state reset between tests, and calls to the game's private methods and fields.
using System;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Zorro.Core;

namespace PeakSafeOptimizer.Tests;

public static class Game
{
    private const BindingFlags Any =
        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static void Reset()
    {
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        Character.observedCharacter = null;
        MainCamera.instance = null;
        GUIManager.instance = null;
        DayNightManager.instance = null;
        CharacterRagdoll.COLLIDERS_TO_CHARACTERS.Clear();
        StickyItemComponent.ALL_STUCK_ITEMS.Clear();
        AudioLevels.PlayerAudioLevels.Clear();
        SetStatic(typeof(PlayerHandler), "instance", null);
        Physics.reuseCollisionCallbacks = false;
        QualitySettings.skinWeights = SkinWeights.FourBones;
        Time.frameCount = 0;
        Time.time = Time.realtimeSinceStartup = 0f;
        Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
        Time.fixedDeltaTime = 0.02f;
        Time.fixedTimeAsDouble = 0d;
    }

    /// <summary>A player character with its data, refs, ragdoll (hip, torso, head) and inventory.</summary>
    public static Character MakeCharacter(string name, Vector3 position, bool local = false)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        PhotonView view = root.AddComponent<PhotonView>();
        view.IsMine = local;
        view.Owner = new Photon.Realtime.Player { UserId = name };
        Character character = root.AddComponent<Character>();
        character.data = root.AddComponent<CharacterData>();
        character.input = root.AddComponent<CharacterInput>();
        character.player = root.AddComponent<Player>();
        var refs = character.refs = new Character.CharacterRefs();
        refs.afflictions = root.AddComponent<CharacterAfflictions>();
        refs.items = root.AddComponent<CharacterItems>();
        refs.stats = root.AddComponent<CharacterStats>();
        refs.customization = root.AddComponent<CharacterCustomization>();
        refs.animator = root.AddComponent<Animator>();
        refs.ikRigBuilder = root.AddComponent<RigBuilder>();
        refs.animations = root.AddComponent<CharacterAnimations>();
        refs.ragdoll = root.AddComponent<CharacterRagdoll>();
        refs.rigCreator = new GameObject(name + " rig").AddComponent<RigCreator>();
        refs.hip = Part(character, BodypartType.Hip, position);
        Part(character, BodypartType.Torso, position);
        refs.head = Part(character, BodypartType.Head, position + Vector3.up);
        refs.IKHandTargetLeft = new GameObject("IK_L").transform;
        refs.IKHandTargetRight = new GameObject("IK_R").transform;
        refs.animationItemTransform = new GameObject("ItemAnchor").transform;
        refs.animationPositionTransform = new GameObject("AnimationPosition").transform;
        if (local) Character.localCharacter = character;
        return character;
    }

    public static Bodypart Part(Character character, BodypartType type, Vector3 position)
    {
        var go = new GameObject(type.ToString());
        go.transform.SetParent(character.transform);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        Bodypart part = go.AddComponent<Bodypart>();
        part.partType = type;
        character.refs.ragdoll.partList.Add(part);
        character.refs.ragdoll.partDict[type] = part;
        return part;
    }

    /// <summary>Moves every body part of the character by the offset.</summary>
    public static void Move(Character character, Vector3 to)
    {
        Vector3 offset = to - character.Center;
        foreach (Bodypart part in character.refs.ragdoll.partList) part.transform.position += offset;
    }

    public static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    public static T MakeSingleton<T>() where T : Singleton<T> => Add<T>(typeof(T).Name);

    public static Item MakeItem(string name, string tag = "Untagged")
    {
        var go = new GameObject(name) { tag = tag };
        go.AddComponent<Rigidbody>();
        return go.AddComponent<Item>();
    }

    public static MethodInfo Method(Type owner, string name) =>
        owner.GetMethods(Any).Single(method => method.Name == name && method.DeclaringType == owner);

    public static object Call(object instance, Type owner, string name, params object[] args)
    {
        try
        {
            return Method(owner, name).Invoke(instance, args);
        }
        catch (TargetInvocationException ex)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static T Get<T>(object instance, string field) =>
        (T)instance.GetType().GetField(field, Any).GetValue(instance);

    public static void Set(object instance, string field, object value) =>
        instance.GetType().GetField(field, Any).SetValue(instance, value);

    public static T GetStatic<T>(Type owner, string field) => (T)owner.GetField(field, Any).GetValue(null);

    public static void SetStatic(Type owner, string field, object value) => owner.GetField(field, Any).SetValue(null, value);
}
