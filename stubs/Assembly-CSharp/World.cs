// Stand-in for PEAK's Assembly-CSharp (the game, not rebuilt): camera, UI, world objects,
// enemies and game services. Patched targets are NoInlining and do a small plain version
// of vanilla, including the failure a guard exists for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Peak.Network;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Zorro.Settings;

/// <summary>
/// Several components publish themselves in Awake through a static instance (MainCamera,
/// GUIManager, DayNightManager and Singleton subclasses), and other code reads those statics
/// directly, so the instances must have awoken first. IsLookedAt decides each Update whether the
/// camera sees its character, using a view angle that widens from visibleAngle at the edge of range
/// to visibleAngle plus angleDistRatio up close. It passes that decision and the mouth's
/// amplitudeIndex to UIPlayerNames.UpdateName, which fades the tag, picks the speaking sprite and
/// switches the character between chicken and human. AnimatedMouth.ProcessMicData derives that
/// index from the decibel level of the voice buffer. Campfire, MushroomZombie and its spawner gate
/// their work on player distances.
/// </summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public UIPlayerNames playerNames;

    public bool canEmote { get; set; } = true;

    private void Awake() => instance = this;

    /// <summary>Opens the emote wheel while the local character may emote and holds the emote key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEmoteWheel()
    {
        Character local = Character.localCharacter;
        bool mayEmote = !local.data.dead && !local.refs.stats.won;
        local.data.usingEmoteWheel = mayEmote && canEmote && local.input.emoteIsPressed;
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;
}

public class PlayerName : MonoBehaviour
{
    public CanvasGroup group;
    public UnityEngine.UI.Image audioImage;
    public GameObject hostStar;
    public float audioImageTimeout;
    public CharacterInteractible characterInteractable;
}

public class CannibalismSetting
{
    public OffOnMode Value { get; set; }
}

public class PushToTalkSetting
{
    public enum PushToTalkType
    {
        VoiceActivation,
        PushToTalk,
        PushToMute
    }

    public PushToTalkType Value { get; set; }
}

public static class AudioLevels
{
    public static Dictionary<string, float> PlayerAudioLevels = new Dictionary<string, float>();

    public static float GetPlayerLevel(string userId) =>
        PlayerAudioLevels.TryGetValue(userId, out float level) ? level : 0.5f;
}

public class UIPlayerNames : MonoBehaviour
{
    public static float CANNIBAL_HUNGER_THRESHOLD = 0.7f;

    private int nextIndex;
    public PlayerName[] playerNameText = Array.Empty<PlayerName>();
    public Sprite[] audioSprites = Array.Empty<Sprite>();
    public Sprite mutedAudioSprite;
    public CannibalismSetting localCannibalismSetting = new CannibalismSetting();
    public float audioImageTimeoutMax = 0.5f;

    public void Init(CharacterInteractible characterInteractable, Action<int> onIndex)
    {
        playerNameText[nextIndex].characterInteractable = characterInteractable;
        onIndex(nextIndex++);
    }

    private bool CanCannibalize(Character character) =>
        localCannibalismSetting.Value == OffOnMode.ON && Character.localCharacter.data.cannibalismPermitted
        && character.refs.customization.isCannibalizable
        && Character.localCharacter.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) >= CANNIBAL_HUNGER_THRESHOLD;

    /// <summary>Places a player's name tag and writes its alpha, speaking sprite and host star every call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, Vector3 position, bool visible, int speakingAmplitude)
    {
        Character local = Character.localCharacter;
        PlayerName name = playerNameText[index];
        Character character = name.characterInteractable.character;
        name.transform.position = MainCamera.instance.cam.WorldToScreenPoint(position);
        if (visible)
        {
            if (CanCannibalize(character)) character.refs.customization.BecomeChicken();
            name.gameObject.SetActive(true);
            name.group.alpha = Mathf.MoveTowards(name.group.alpha, 1f, Time.deltaTime * 5f);
            if (AudioLevels.GetPlayerLevel(NetworkingUtilities.GetUserId(character.player)) == 0f)
            {
                name.audioImage.sprite = mutedAudioSprite;
                return;
            }
            if (speakingAmplitude <= 0)
            {
                name.audioImageTimeout -= Time.deltaTime;
                if (name.audioImageTimeout <= 0f) name.audioImage.sprite = audioSprites[0];
            }
            else
            {
                name.audioImage.sprite = audioSprites[Mathf.Clamp(speakingAmplitude * 2, 0, audioSprites.Length - 1)];
                name.audioImageTimeout = audioImageTimeoutMax;
            }
            name.hostStar.SetActive(character.photonView.Owner.IsMasterClient);
        }
        else
        {
            name.group.alpha = Mathf.MoveTowards(name.group.alpha, 0f, Time.deltaTime * 5f);
            if (name.group.alpha < 0.01f && name.gameObject.activeSelf)
            {
                character.refs.customization.BecomeHuman();
                name.gameObject.SetActive(false);
            }
        }
        if ((local.data.fullyPassedOut
                || local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) < CANNIBAL_HUNGER_THRESHOLD)
            && name.gameObject.activeSelf)
        {
            character.refs.customization.BecomeHuman();
        }
    }
}

public class IsLookedAt : MonoBehaviour
{
    private int index;
    public AnimatedMouth mouth;
    public float visibleDistance = 30f;
    public float visibleAngle = 20f;
    public float angleDistRatio = 10f;
    public Transform playerNamePos;

    /// <summary>Shows the name tag while the camera looks at this character within range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character character = mouth.character;
        UIPlayerNames names = GUIManager.instance.playerNames;
        if (character.data.isBlind || character.refs.afflictions.isStruggling)
        {
            names.UpdateName(index, playerNamePos.position, false, mouth.amplitudeIndex);
            return;
        }

        Transform camera = MainCamera.instance.transform;
        float distance = Vector3.Distance(transform.position, camera.position);
        bool isLooking = distance < visibleDistance &&
            Vector3.Angle(camera.forward, transform.position - camera.position) <
            visibleAngle + (visibleDistance - Vector3.Distance(transform.position, camera.position)) / visibleDistance * angleDistRatio;
        names.UpdateName(index, playerNamePos.position, isLooking, mouth.amplitudeIndex);
    }
}

public class AnimatedMouth : MonoBehaviour
{
    public AudioSource audioSource;
    public bool isGhost;
    public Character character;
    public Renderer mouthRenderer;
    public Texture2D[] mouthTextures = Array.Empty<Texture2D>();
    public int amplitudeIndex;
    public bool isSpeaking;
    public float volume;
    public float amplitudePeakLimiter = 0.1f;
    public float minAmplitudeThreshold = 0.1f;
    public float amplitudeHighestDecay = 0.1f;
    public float amplitudeSmoothing = 10f;
    public float talkThreshold = 0.1f;
    public float amplitudeMult = 1f;
    public AnimationCurve decibelToAmountCurve = new AnimationCurve(new Keyframe(-60f, 0f), new Keyframe(0f, 1f));
    public float[] m_lastSentLocalBuffer;
    public PushToTalkSetting pushToTalkSetting = new PushToTalkSetting();
    private float volumePeak;

    public float NormalizedAmplitude => Mathf.Clamp01(volumePeak * amplitudeMult);
    public CharacterVoiceHandler VoiceHandler => character.GetComponent<CharacterVoiceHandler>();

    private float MicrophoneLevelMax(float[] data)
    {
        float max = 0f;
        foreach (float sample in data) max = Mathf.Max(max, sample * sample);
        return max;
    }

    public static float MicrophoneLevelMaxDecibels(float level) => level > 0f ? 10f * Mathf.Log10(level) : -80f;

    /// <summary>Turns the voice level into the mouth's talk sprite; writes the material every call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessMicData(float[] buffer)
    {
        if (!audioSource) return;
        if (!isGhost && character && (character.data.dead || character.data.passedOut)) return;
        bool isLocal = character.IsLocal;
        if (!isLocal && VoiceHandler == null) return;
        float level = isLocal ? MicrophoneLevelMax(buffer) : VoiceHandler.LastReadSquaredMax;
        if (!isLocal) m_lastSentLocalBuffer = VoiceHandler.LastAudioBuffer;
        float decibels = MicrophoneLevelMaxDecibels(level);
        if (character && isLocal)
        {
            PushToTalkSetting.PushToTalkType mode = pushToTalkSetting.Value;
            if ((mode == PushToTalkSetting.PushToTalkType.PushToTalk && !character.input.pushToTalkPressed)
                || (mode == PushToTalkSetting.PushToTalkType.PushToMute && character.input.pushToTalkPressed))
                decibels = -80f;
        }

        float amount = decibelToAmountCurve.Evaluate(decibels);
        if (amount > amplitudePeakLimiter) amplitudePeakLimiter = amount;
        if (amplitudePeakLimiter > minAmplitudeThreshold)
        {
            amplitudePeakLimiter -= amplitudeHighestDecay * Time.deltaTime;
            amplitudePeakLimiter = Mathf.Max(amplitudePeakLimiter, minAmplitudeThreshold);
        }
        volume = amount / amplitudePeakLimiter;
        volumePeak = Mathf.Lerp(volumePeak, volume > volumePeak ? volume : 0f, Time.deltaTime * amplitudeSmoothing);
        isSpeaking = volumePeak > talkThreshold;
        Material material = mouthRenderer.material;
        material.SetInt(Shader.PropertyToID("_UseTalkSprites"), isSpeaking ? 1 : 0);
        amplitudeIndex = (int)(NormalizedAmplitude * (mouthTextures.Length - 1));
        material.SetTexture(Shader.PropertyToID("_TalkSprite"), mouthTextures[amplitudeIndex]);
    }
}

public class StaminaBar : MonoBehaviour
{
}

public class BarAffliction : MonoBehaviour
{
    public RectTransform rtf;
    public float size;

    public float width
    {
        get => rtf.sizeDelta.x;
        set => rtf.sizeDelta = new Vector2(value, rtf.sizeDelta.y);
    }

    /// <summary>Moves the bar's width toward its size, writing the layout every call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAffliction(StaminaBar bar)
    {
        if (size == 0f) width = 0f;
        else if (Mathf.Approximately(width, size)) width = size;
        else width = Mathf.Lerp(width, size, Mathf.Min(Time.deltaTime * 10f, 0.1f));
    }
}

public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public bool PlayersAreResting { get; set; }
}

public class Campfire : MonoBehaviour
{
    private static Affliction_NoHunger s_CampfireBuff = new Affliction_NoHunger();

    private List<Character> _charactersInRadius = new List<Character>();
    private float _timebuffLastApplied = float.NegativeInfinity;
    public float moraleBoostRadius = 10f;

    /// <summary>True when every living player is within range; fills the characters-in-radius list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EveryoneInRange(float range)
    {
        bool everyone = true;
        _charactersInRadius.Clear();
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character.data.dead) continue;
            if (Vector3.Distance(transform.position, character.Center) > range) everyone = false;
            else _charactersInRadius.Add(character);
        }
        return everyone;
    }

    /// <summary>Scans the players around the fire, tells the fog whether they rest and buffs the local character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyCampfireProtection()
    {
        bool resting = true;
        _charactersInRadius.Clear();
        if (PlayerHandler.Exists)
        {
            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
            {
                if (character.data.dead) continue;
                if (Vector3.Distance(transform.position, character.Center) > moraleBoostRadius) resting = false;
                else _charactersInRadius.Add(character);
            }
        }
        if (Singleton<OrbFogHandler>.Instance) Singleton<OrbFogHandler>.Instance.PlayersAreResting = resting;
        if (!PlayerHandler.Exists || _charactersInRadius.Contains(Character.localCharacter))
        {
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            if (afflictions.canGetHungry || Time.time - _timebuffLastApplied > 2f)
            {
                afflictions.AddAffliction(s_CampfireBuff, false);
                _timebuffLastApplied = Time.time;
            }
        }
    }
}

public class MushroomZombie : MonoBehaviour
{
    public enum State
    {
        Sleeping,
        Awake,
        Chasing,
        Dead
    }

    private Character character;
    private State _currentState;
    private float timeDiedAt;
    public bool visible = true;
    public float distanceBeforeWakeup = 10f;
    public float lookAngleBeforeWakeup = 30f;
    public float distanceToEnable = 50f;

    public State currentState
    {
        get => _currentState;
        set
        {
            _currentState = value;
            if (value == State.Dead) timeDiedAt = Time.time;
        }
    }

    private void Awake() => character = GetComponent<Character>();

    private bool TargetIsValid(Character target) =>
        target != character && target.data != null && !target.data.dead && !target.isZombie;

    // The stand-in scene has no occluders.
    private bool HasLineOfSight(Character target) => target != null;

    private void WakeUpFromSleep() => currentState = State.Awake;

    /// <summary>Wakes up when a valid target near it looks at it with line of sight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoSleeping()
    {
        character.data.fallSeconds = 10f;
        if (!visible) return;
        foreach (Character target in Character.AllCharacters)
        {
            if (!TargetIsValid(target)) continue;
            if (Vector3.Distance(target.Center, character.Center) > distanceBeforeWakeup) continue;
            Transform head = target.refs.head.transform;
            if (Vector3.Angle(head.forward, character.Center - head.position) > lookAngleBeforeWakeup) continue;
            if (!HasLineOfSight(target)) continue;
            WakeUpFromSleep();
            break;
        }
    }

    /// <summary>True when dead for over 10 seconds, with no player within 100 m, or asleep with no player near.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadyToDisable()
    {
        if (currentState == State.Dead && timeDiedAt + 10f < Time.time) return true;
        bool playerNear = false;
        bool playerVeryNear = false;
        foreach (Character player in Character.AllCharacters)
        {
            float distance = Vector3.Distance(player.Center, character.Center);
            if (distance <= 100f) playerVeryNear = true;
            if (distance <= distanceToEnable + 5f) playerNear = true;
        }
        if (!playerVeryNear) return true;
        if (currentState != State.Dead && currentState != State.Sleeping) return false;
        return !playerNear;
    }
}

public class MushroomZombieSpawner : MonoBehaviour
{
    private bool spawned;
    public MushroomZombie spawnedZombie;
    public MushroomZombie mushroomZombiePrefab;

    /// <summary>True when no zombie was spawned yet and a player is within the prefab's distanceToEnable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadyToSpawn()
    {
        if (spawnedZombie != null || spawned) return false;
        foreach (Character character in Character.AllCharacters)
        {
            if (Vector3.Distance(character.Center, transform.position) < mushroomZombiePrefab.distanceToEnable) return true;
        }
        return false;
    }
}

public class ExplosionOrb
{
    public float scale;
}

public class ExplosionEffect : MonoBehaviour
{
    public int explosionPointCount = 3;
    public int subExplosionPointCount = 2;
    public ExplosionOrb[] explosionPoints = Array.Empty<ExplosionOrb>();
    public float baseScale = 1f;

    private void Start() => GetPoints();

    /// <summary>Spawns the explosion's points and sub-points at the base scale.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetPoints()
    {
        explosionPoints = new ExplosionOrb[explosionPointCount + subExplosionPointCount];
        for (int i = 0; i < explosionPoints.Length; i++)
            explosionPoints[i] = new ExplosionOrb { scale = i < explosionPointCount ? baseScale : baseScale * 0.5f };
    }
}

public class LightVolume : MonoBehaviour
{
    public Vector3 gridOffset;
    public float raySpacing = 1f;
    public Peak.CompressableLightMap lightMapData;

    public Vector3 WorldPosToLightmapCoords(Vector3 worldPos) => (worldPos - gridOffset) / raySpacing + 0.5f * Vector3.one;

    public Color SamplePosition(Vector3 worldPos, bool clamp)
    {
        Vector3 coords = WorldPosToLightmapCoords(worldPos);
        return lightMapData.Uncompressed.GetPixel((int)coords.x, (int)coords.y, (int)coords.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SamplePositionAlpha(Vector3 worldPos, bool clamp) => SamplePosition(worldPos, clamp).a;
}

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Mesa,
        Volcano
    }
}

public class MapHandler : Singleton<MapHandler>
{
    public Biome.BiomeType[] segments = { Biome.BiomeType.Shore };
    public int currentSegment;

    public Biome.BiomeType GetCurrentBiome() => segments[currentSegment];
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public Light sun;

    private void Awake() => instance = this;
}

public enum ACHIEVEMENTTYPE
{
    None,
    LookAtSunBadge
}

public enum RUNBASEDVALUETYPE
{
    DistanceClimbed,
    TimeSpentResting
}

public struct SerializableRunBasedValues
{
    public Dictionary<RUNBASEDVALUETYPE, int> runBasedInts;
    public Dictionary<RUNBASEDVALUETYPE, float> runBasedFloats;

    /// <summary>Writes both dictionaries; a null one throws, as in vanilla.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SerializeRunBasedValues(BinarySerializer serializer)
    {
        serializer.WriteInt(runBasedInts.Count);
        foreach (KeyValuePair<RUNBASEDVALUETYPE, int> pair in runBasedInts)
        {
            serializer.WriteInt((int)pair.Key);
            serializer.WriteInt(pair.Value);
        }
        serializer.WriteInt(runBasedFloats.Count);
        foreach (KeyValuePair<RUNBASEDVALUETYPE, float> pair in runBasedFloats)
        {
            serializer.WriteInt((int)pair.Key);
            serializer.WriteFloat(pair.Value);
        }
    }
}

public class AchievementManager : Singleton<AchievementManager>
{
    public List<ACHIEVEMENTTYPE> thrownAchievements = new List<ACHIEVEMENTTYPE>();

    public SerializableRunBasedValues runBasedValueData { get; set; }

    public void ThrowAchievement(ACHIEVEMENTTYPE type) => thrownAchievements.Add(type);
}

public class Action_ShowBinocularOverlay : MonoBehaviour
{
    public float lookAngle = 10f;

    /// <summary>In the Mesa under a bright sun, looking at the sun through binoculars throws an achievement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TestLookAtSun()
    {
        Character local = Character.localCharacter;
        if (!local) return;
        if (Singleton<MapHandler>.Instance.GetCurrentBiome() != Biome.BiomeType.Mesa) return;
        Light sun = DayNightManager.instance.sun;
        if (sun.intensity < 5f) return;
        Transform camera = MainCamera.instance.transform;
        Vector3 toSun = -sun.transform.forward;
        Vector3 center = local.Center;
        AchievementManager achievements = Singleton<AchievementManager>.Instance;
        if (Vector3.Angle(camera.forward, toSun) < lookAngle && Vector3.Distance(center, camera.position) < 5f)
            achievements.ThrowAchievement(ACHIEVEMENTTYPE.LookAtSunBadge);
    }
}

namespace Peak
{
    public struct CompressableLightMap
    {
        public Texture3D Uncompressed { get; set; }
    }
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
    }

    public class Affliction_NoHunger : Affliction
    {
    }
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        public static string GetUserId(Player player) => player.photonView.Owner.UserId;
    }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake() => Instance = (T)this;
    }
}

namespace Zorro.Core.Serizalization
{
    public class BinarySerializer
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public void WriteInt(int value) => _stream.Write(BitConverter.GetBytes(value));
        public void WriteFloat(float value) => _stream.Write(BitConverter.GetBytes(value));
        public byte[] ToArray() => _stream.ToArray();
    }
}

namespace Zorro.Settings
{
    public enum OffOnMode
    {
        OFF,
        ON
    }
}
