// Stand-in for PEAK's Assembly-CSharp (the game, not rebuilt): the character and its parts.
// Each member has the kind, type and visibility the plug-in's self-checks expect; each
// patched target is NoInlining and does a small plain version of what vanilla does,
// including the failure a guard exists for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;

public enum BodypartType
{
    Hip = 0,
    Mid = 1,
    Torso = 2,
    Head = 3
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;

    public static Character observedCharacter { get; set; }

    public bool IsPlayerControlled => !isBot && !isZombie;
    public bool warping { get; set; }
    public bool IsLocal => photonView != null && photonView.IsMine;
    public Player player { get; set; }

    /// <summary>The torso's position: a missing torso throws, as in vanilla.</summary>
    public Vector3 Center => refs.ragdoll.partDict[BodypartType.Torso].transform.position;

    private void Awake() => AllCharacters.Add(this);
    private void OnDestroy() => AllCharacters.Remove(this);

    public class CharacterRefs
    {
        public CharacterRagdoll ragdoll;
        public CharacterAfflictions afflictions;
        public CharacterItems items;
        public CharacterStats stats;
        public CharacterAnimations animations;
        public CharacterBackpackHandler backpackHandler;
        public CharacterCustomization customization;
        public Animator animator;
        public RigBuilder ikRigBuilder;
        public RigCreator rigCreator;
        public Bodypart head;
        public Bodypart hip;
        public Transform IKHandTargetLeft;
        public Transform IKHandTargetRight;
        public Transform animationItemTransform;
        public Transform animationPositionTransform;
    }
}

public class CharacterData : MonoBehaviour
{
    private Character character;

    public bool isBlind;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isCarried;
    public bool isReaching;
    public bool isKicking;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isKinecmatic;
    public bool isCrouching;
    public bool isSprinting;
    public bool usingEmoteWheel;
    public bool hasParachute;
    public Character carrier;
    public Character carriedPlayer;
    public Character grabbedPlayer;
    public Character grabbingPlayer;
    public Character lastStoodOnPlayer;
    public Condor carrierCondor;
    public FixedJoint grabJoint;
    public ClimbHandle currentClimbHandle;
    public StickyItemComponent currentStickyItem;
    public ItemSlot currentParachuteSlot;
    public Item currentParachuteItem;
    public Rope heldRope;
    public float sinceItemAttach = 10f;
    public float targetHeadHeight;
    public float targetHipHeight;
    public float fallSeconds;
    public float myersDistance;
    public float inWater;
    public float sinceGrounded;
    public float sincePalJump = 10f;
    public float sinceStandOnPlayer;
    public float ropePercent;
    public Vector3 worldMovementInput_Lerp;
    public Vector3 ropeClimbNormal;
    public Vector3 ropeClimbWorldNormal;
    public Vector3 ropeClimbWorldUp;

    public Item currentItem { get; set; }
    public bool dead { get; set; }
    public float currentRagdollControll { get; set; } = 1f;
    public bool fullyConscious => !passedOut && !fullyPassedOut && !dead;
    public bool cannibalismPermitted { get; set; }
    public bool isSkeleton { get; set; }

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHasParachute()
    {
        if (character.isScoutmaster) return;
        hasParachute = false;
        currentParachuteSlot = null;
        currentParachuteItem = null;
        if (currentItem != null && currentItem.gameObject.CompareTag("Parachute"))
        {
            currentParachuteItem = currentItem;
            hasParachute = true;
            return;
        }

        foreach (ItemSlot slot in character.player.itemSlots)
        {
            if (!slot.IsEmpty() && slot.prefab.CompareTag("Parachute"))
            {
                currentParachuteSlot = slot;
                hasParachute = true;
                return;
            }
        }

        if (character.refs.backpackHandler.activeBackpackVisuals.ContainsParachute(out Item parachute))
        {
            currentParachuteItem = parachute;
            hasParachute = true;
        }
    }
}

public class CharacterInput : MonoBehaviour
{
    public bool pushToTalkPressed;
    public bool emoteIsPressed;
    public bool jumpWasPressed;
    public Vector2 movementInput;
}

public class CharacterStats : MonoBehaviour
{
    public bool won;
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public float LastReadSquaredMax { get; set; }
    public float[] LastAudioBuffer { get; set; }
}

public class CharacterCustomization : MonoBehaviour
{
    public bool isCannibalizable;
    public bool isChicken;

    public void BecomeChicken() => isChicken = true;
    public void BecomeHuman() => isChicken = false;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison
    }

    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();
    public List<Affliction> afflictionList = new List<Affliction>();
    public float[] currentStatuses = new float[4];
    public int currentWeight;

    public bool isStruggling { get; set; }
    public bool canGetHungry { get; set; } = true;

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void AddAffliction(Affliction affliction, bool fromRPC) => afflictionList.Add(affliction);

    public void UpdateWeight()
    {
        int weight = 0;
        foreach (ThornOnMe thorn in physicalThorns)
        {
            if (thorn.stuckIn) weight += thorn.GetThornDamage();
        }
        currentWeight = weight;
    }
}

public class CharacterItems : MonoBehaviour
{
    public float throwChargeLevel;

    public Vector3 GetItemPosLeft(Item item) => item.transform.Find("Hand_L").position;
    public Quaternion GetItemRotLeft(Item item) => item.transform.Find("Hand_L").rotation;
    public Vector3 GetItemPosRight(Item item) => item.transform.Find("Hand_R").position;
    public Quaternion GetItemRotRight(Item item) => item.transform.Find("Hand_R").rotation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshAllCharacterCarryWeightRPC()
    {
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            character.refs.afflictions.UpdateWeight();
        }
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character character;
    private bool emoting;
    private float sinceEmoteStart;
    public float throwTime;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character.CharacterRefs refs = character.refs;
        refs.animationPositionTransform.position = refs.hip.transform.position;
        SetAnimSpeed();
        throwTime = Mathf.Max(throwTime - Time.deltaTime, 0f);
        sinceEmoteStart += Time.deltaTime;
        if (emoting && (sinceEmoteStart > 2f || (sinceEmoteStart > 0.7f &&
            (character.input.movementInput.magnitude > 0.1f || character.input.jumpWasPressed || character.data.sinceGrounded > 0.2f))))
        {
            refs.animator.SetBool(Animator.StringToHash("Emote"), false);
            emoting = false;
        }
        refs.animator.SetFloat(Animator.StringToHash("InWater"), character.data.inWater);
        HandleIK();
    }

    private void LateUpdate() => HandleIK();

    private void HandleIK()
    {
        if (character.data.currentItem != null) ConfigureIK();
    }

    private void SetAnimSpeed() => character.refs.animator.SetFloat(Animator.StringToHash("Speed"), character.input.movementInput.magnitude);

    /// <summary>Places both hand IK targets on the held item's Hand_L and Hand_R children.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureIK()
    {
        Item item = character.data.currentItem;
        if (item == null) return;
        CharacterItems items = character.refs.items;
        character.refs.IKHandTargetLeft.SetPositionAndRotation(items.GetItemPosLeft(item), items.GetItemRotLeft(item));
        character.refs.IKHandTargetRight.SetPositionAndRotation(items.GetItemPosRight(item), items.GetItemRotRight(item));
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public static Dictionary<Collider, Character> COLLIDERS_TO_CHARACTERS = new Dictionary<Collider, Character>();

    private Character character;
    private bool firstFrame = true;
    private Quaternion savedRotation;
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    private void Awake() => character = GetComponent<Character>();

    private void Start()
    {
        foreach (Bodypart part in partList) partDict[part.partType] = part;
        RegisterBodypartColliders();
    }

    private void RegisterBodypartColliders()
    {
        foreach (Bodypart part in partList)
        {
            foreach (RigCreatorCollider collider in part.colliders) COLLIDERS_TO_CHARACTERS[collider.Col()] = character;
        }
    }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character) =>
        COLLIDERS_TO_CHARACTERS.TryGetValue(collider, out character);

    /// <summary>Evaluates the animation (rig and animator graph) for this physics tick and applies it to the parts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (firstFrame)
        {
            firstFrame = false;
            SnapToAnimation();
            return;
        }

        SetPhysicsMats();
        RotateCharacter();
        character.refs.ikRigBuilder.SyncLayers();
        character.refs.ikRigBuilder.Evaluate(Time.fixedDeltaTime);
        character.refs.animator.playableGraph.Evaluate(Time.fixedDeltaTime);
        character.refs.animations.ConfigureIK();
        foreach (Bodypart part in partList) part.SaveAnimationData();
        SaveAdditionalTransformPositions();
        ResetRotation();
        foreach (Bodypart part in partList) part.ResetTransform();
    }

    public void SnapToAnimation()
    {
        foreach (Bodypart part in partList) part.SnapToAnim();
    }

    private void SetPhysicsMats()
    {
    }

    private void SaveAdditionalTransformPositions()
    {
    }

    private void RotateCharacter() => savedRotation = character.refs.rigCreator.transform.rotation;

    private void ResetRotation() => character.refs.rigCreator.transform.rotation = savedRotation;
}

public class Bodypart : MonoBehaviour
{
    private Character character;
    private bool useGravity = true;
    public BodypartType partType;
    public Rigidbody rig;
    public List<RigCreatorCollider> colliders = new List<RigCreatorCollider>();
    public Vector3 forcesToAdd;
    public Vector3 animationPosition;
    public Quaternion animationRotation = Quaternion.identity;

    private void Awake()
    {
        character = GetComponentInParent<Character>();
        rig = GetComponent<Rigidbody>();
    }

    /// <summary>Pulls the part toward its animated pose.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Animate(float force, float torque) =>
        rig.AddForce((animationPosition - transform.position) * force, ForceMode.Acceleration);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMovementForce(float movementForce) =>
        AddForce(character.data.worldMovementInput_Lerp * movementForce, ForceMode.Acceleration);

    private void AddForce(Vector3 force, ForceMode mode) => forcesToAdd += force;

    public void ApplyForces()
    {
        rig.AddForce(forcesToAdd, ForceMode.Acceleration);
        forcesToAdd = Vector3.zero;
    }

    /// <summary>Scales the velocities by the drag, eased by ragdoll control unless ignoreRagdoll.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drag(float drag, bool ignoreRagdoll)
    {
        float effective = ignoreRagdoll ? drag : Mathf.Lerp(1f, drag, character.data.currentRagdollControll);
        rig.linearVelocity *= effective;
        rig.angularVelocity *= effective;
    }

    public void Gravity(Vector3 gravity)
    {
        if (useGravity) rig.AddForce(gravity, ForceMode.Acceleration);
    }

    public void ToggleUseGravity(bool value) => useGravity = value;

    public void SaveAnimationData()
    {
        animationPosition = transform.position;
        animationRotation = transform.rotation;
    }

    public void SnapToAnim() => transform.SetPositionAndRotation(animationPosition, animationRotation);

    public void ResetTransform() => transform.rotation = animationRotation;
}

/// <summary>One contact a body part stands on.</summary>
public struct PlayerGroundSample
{
    public Vector3 pos;
    public Vector3 normal;

    public PlayerGroundSample(Vector3 pos, Vector3 normal)
    {
        this.pos = pos;
        this.normal = normal;
    }
}

public class CollisionModifier : MonoBehaviour
{
    public bool standable = true;
    public Action<Character, ContactPoint, Collision, Bodypart> onCollide;

    public void Collide(Character character, ContactPoint contact, Collision collision, Bodypart bodypart) =>
        onCollide?.Invoke(character, contact, collision, bodypart);

    public bool CanStand(Character character) => standable && character != null;
}

public class CharacterMovement : MonoBehaviour
{
    private Character character;
    public float maxAngle = 50f;
    public List<PlayerGroundSample> groundSamples = new List<PlayerGroundSample>();
    public List<PlayerGroundSample> groundSamples_All = new List<PlayerGroundSample>();

    private void Awake() => character = GetComponent<Character>();

    public void FixedUpdate()
    {
        RaycastGroundCheck();
        Stand();
        groundSamples.Clear();
        groundSamples_All.Clear();
    }

    private void RaycastGroundCheck() =>
        character.data.sinceGrounded = groundSamples.Count > 0 ? 0f : character.data.sinceGrounded + Time.fixedDeltaTime;

    private void Stand() => character.data.targetHipHeight = groundSamples.Count > 0 ? 1f : 0f;

    /// <summary>Called from every body part's collision enter and stay; reads collision.contacts each time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollision(Collision collision, bool collisionEnter, Bodypart bodypart)
    {
        if (collision.contactCount == 0) return;
        CollisionModifier modifier = collision.collider.GetComponent<CollisionModifier>();
        if (modifier)
        {
            modifier.Collide(character, collision.contacts[0], collision, bodypart);
            if (!modifier.standable || !modifier.CanStand(character)) return;
        }

        bool standOnPlayer = StandOnPlayer(collision);
        if (!standOnPlayer && !StandableRig(collision.rigidbody)) return;
        if (!DoGroundChecks()) return;
        if (AcceptableAngle(Vector3.Angle(Vector3.up, collision.contacts[0].normal)) || standOnPlayer)
            AddGroundSample(new PlayerGroundSample(collision.contacts[0].point, collision.contacts[0].normal));
        AddGroundSample_All(new PlayerGroundSample(collision.contacts[0].point, collision.contacts[0].normal));
    }

    /// <summary>True when standing on a crouching other player's body part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StandOnPlayer(Collision collision)
    {
        if (character.data.sincePalJump < 0.5f || character.data.isCrouching) return false;
        if (!collision.rigidbody) return false;
        Character other = collision.collider.GetComponentInParent<Character>();
        if (!other || other == character || !other.data.isCrouching) return false;
        character.data.sinceStandOnPlayer = 0f;
        character.data.lastStoodOnPlayer = other;
        return true;
    }

    private bool StandableRig(Rigidbody rig) => !rig || rig.isKinematic || rig.mass >= 20f;
    private bool DoGroundChecks() => !character.data.isRopeClimbing;
    private bool AcceptableAngle(float angle) => angle < maxAngle;
    private void AddGroundSample(PlayerGroundSample sample) => groundSamples.Add(sample);
    private void AddGroundSample_All(PlayerGroundSample sample) => groundSamples_All.Add(sample);
}

public class CharacterRopeHandling : MonoBehaviour
{
    private Character character;

    private void Awake() => character = GetComponent<Character>();

    /// <summary>Reads the climbed segment from the held rope's climbing API.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Climbing()
    {
        CharacterData data = character.data;
        Rope rope = data.heldRope;
        if (rope == null) return;
        Transform segment = rope.climbingAPI.GetSegmentFromPercent(data.ropePercent);
        data.ropeClimbWorldUp = rope.climbingAPI.GetUp(data.ropePercent);
        data.ropeClimbWorldNormal = segment.rotation * data.ropeClimbNormal;
    }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    private Character character;

    public BackpackOnBackVisuals activeBackpackVisuals { get; set; }

    private void Awake() => character = GetComponentInParent<Character>();
}

public class BackpackVisuals : MonoBehaviour
{
    public List<Item> items = new List<Item>();

    public bool ContainsParachute(out Item item)
    {
        item = items.Find(candidate => candidate != null && candidate.CompareTag("Parachute"));
        return item != null;
    }
}

public class BackpackOnBackVisuals : BackpackVisuals
{
}

public class RigCreator : MonoBehaviour
{
}

public class RigCreatorCollider : MonoBehaviour
{
    private CapsuleCollider col;

    private void Awake() => col = GetComponent<CapsuleCollider>();

    public CapsuleCollider Col() => col;
}

public class Condor : MonoBehaviour
{
}

public class ClimbHandle : MonoBehaviour
{
}

public class Player : MonoBehaviourPun
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);

    public ItemSlot GetItemSlot(byte slotID) =>
        slotID == 250 ? tempFullSlot : slotID == 3 ? backpackSlot : itemSlots[slotID];
}

public class PlayerHandler : MonoBehaviour
{
    private static PlayerHandler instance;

    public static bool Exists => instance != null;

    public static List<Character> GetAllPlayerCharacters() =>
        Character.AllCharacters.FindAll(character => character != null && character.IsPlayerControlled);

    private void Awake() => instance = this;
}
