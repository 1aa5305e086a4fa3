// Stand-in for PEAK's Assembly-CSharp (the game, not rebuilt): items, inventory slots and
// item behaviours. Patched targets are NoInlining and do a small plain version of vanilla.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Item and inventory types keep plain fields, and several MonoBehaviours fetch their own
/// components in Awake. Item rewrites its rigidbody's collision mode on every Update.
/// ItemAudioManager reads the parent character's current item each frame to reset and set animator
/// bools, ease the throw-charge audio and play switch and equip sounds when the item changes.
/// Snowball keeps the latest contact that is not on the character layer from OnCollisionStay until
/// ProcessLastCollision classifies it by layer, tag and material name, and grows scale and mass
/// only on snowy ground while fast enough. ItemOptimizer adds itself to a static dictionary in
/// Awake and removes its item on destroy.
/// </summary>
public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public class Item : MonoBehaviour
{
    public Rigidbody rig;
    public ItemState itemState;

    public bool isUsingPrimary { get; set; }
    public float castProgress { get; set; }

    private void Awake() => rig = GetComponent<Rigidbody>();

    private void Update() => UpdateCollisionDetectionMode();

    /// <summary>Vanilla writes the mode every frame: continuous on the ground, discrete otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCollisionDetectionMode()
    {
        rig.collisionDetectionMode = itemState == ItemState.Ground
            ? CollisionDetectionMode.ContinuousDynamic
            : CollisionDetectionMode.Discrete;
    }

    public void SetKinematic(bool value) => rig.isKinematic = value;
}

public class ItemComponent : MonoBehaviour
{
    public Item item;

    private void Awake() => item = GetComponent<Item>();
}

public class ItemUseFeedback : MonoBehaviour
{
    public string useAnimation;
    public SFX_Instance[] equip = Array.Empty<SFX_Instance>();
}

/// <summary>A sound effect asset; Play records where it was played.</summary>
public class SFX_Instance
{
    public List<Vector3> playedAt = new List<Vector3>();

    public void Play(Vector3 pos) => playedAt.Add(pos);
}

public class ItemScaleSyncer : MonoBehaviour
{
    public float currentScale = 1f;
}

public class ItemAudioManager : MonoBehaviour
{
    private Character character;
    private string prevUse;
    private Item prevItem;
    public float finishTimer;
    public SFX_Instance[] switchGeneric = Array.Empty<SFX_Instance>();
    public AudioSource throwCharge;

    private void Awake() => character = GetComponentInParent<Character>();

    /// <summary>Clears the consume bools, eases the throw-charge sound and plays switch and equip sounds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Animator animator = character.refs.animator;
        animator.SetBool(Animator.StringToHash("Eat"), false);
        animator.SetBool(Animator.StringToHash("Heal"), false);
        animator.SetBool(Animator.StringToHash("Drink"), false);
        animator.SetBool(Animator.StringToHash("Antidote"), false);
        throwCharge.volume = Mathf.Lerp(throwCharge.volume, 0f, Time.deltaTime * 5f);
        throwCharge.pitch = Mathf.Lerp(throwCharge.pitch, 1f, Time.deltaTime * 5f);
        if (!string.IsNullOrEmpty(prevUse)) animator.SetBool(Animator.StringToHash(prevUse), false);

        Item currentItem = character.data.currentItem;
        if (animator.GetBool(Animator.StringToHash("Consumed Item"))) finishTimer -= Time.deltaTime;
        else finishTimer = 0.25f;
        if (finishTimer <= 0f) animator.SetBool(Animator.StringToHash("Consumed Item"), false);

        if (currentItem != null)
        {
            float level = character.refs.items.throwChargeLevel;
            if (level > 0f)
            {
                throwCharge.volume = Mathf.Lerp(throwCharge.volume, 0.3f, Time.deltaTime * 10f);
                throwCharge.pitch = Mathf.Lerp(throwCharge.pitch, 2f + level * 3f, Time.deltaTime * 10f);
            }
            if (prevItem != currentItem)
            {
                foreach (SFX_Instance sfx in switchGeneric) sfx.Play(transform.position);
            }
            if (currentItem.TryGetComponent(out ItemUseFeedback feedback))
            {
                if (prevItem != currentItem)
                {
                    foreach (SFX_Instance sfx in feedback.equip) sfx.Play(transform.position);
                }
                if (!string.IsNullOrEmpty(feedback.useAnimation))
                {
                    animator.SetBool(Animator.StringToHash(feedback.useAnimation),
                        currentItem.isUsingPrimary && currentItem.castProgress < 1f);
                }
                prevUse = feedback.useAnimation;
            }
        }
        if (prevItem != null && currentItem == null)
        {
            foreach (SFX_Instance sfx in switchGeneric) sfx.Play(transform.position);
        }
        prevItem = currentItem;
    }
}

public enum DataEntryKey
{
    ItemUses,
    BackpackData
}

public class BackpackData
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
}

public class ItemInstanceData
{
    public Dictionary<DataEntryKey, object> data = new Dictionary<DataEntryKey, object>();

    public bool TryGetDataEntry<T>(DataEntryKey dataEntryKey, out T dataEntryValue) where T : class
    {
        dataEntryValue = data.TryGetValue(dataEntryKey, out object value) ? value as T : null;
        return dataEntryValue != null;
    }
}

public class ItemSlot
{
    public byte itemSlotID;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public Item prefab { get; set; }
    public ItemInstanceData data { get; set; }

    public virtual bool IsEmpty() => prefab == null;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType
    {
        None,
        Backpack
    }

    public BackpackType backpackType;

    public BackpackSlot(byte slotID)
        : base(slotID)
    {
    }

    public override bool IsEmpty() => prefab == null;
}

public class ThornOnMe : MonoBehaviour
{
    public bool stuckIn;
    public int type;

    public int GetThornDamage() => stuckIn ? 1 : 0;
}

public class StickyItemComponent : ItemComponent
{
    public static List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();

    public int addWeightToStuckPlayer;
    public int addThornsToStuckPlayer;

    public Character stuckToCharacter { get; set; }
}

public static class Ascents
{
    public static float etcDamageMultiplier { get; set; } = 1f;
}

public class Snowball : ItemComponent
{
    private enum ContactType
    {
        Unknown,
        RegularGround,
        SnowyGround,
        Snowball
    }

    private Collision _unprocessedContact;
    private Collider _lastCollision;
    private ContactType _lastContactType;
    private float _timeLastCollided;
    private float _timeLastTouchedScout;
    private Vector3? _previousPosition;
    public int terrainLayer = 8;
    public int characterLayer = 9;
    public float scaleRate = 1f;
    public float minimumSpeedToGrow = 1f;
    public ItemScaleSyncer scaleSyncer;

    private bool CanGrow => item.rig.linearVelocity.magnitude > minimumSpeedToGrow;

    /// <summary>Keeps the collision to process later; a touched character makes the item physical.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision other)
    {
        if (other.gameObject.layer == characterLayer)
        {
            _timeLastTouchedScout = Time.time;
            item.SetKinematic(false);
            return;
        }
        _unprocessedContact = other;
    }

    /// <summary>Classifies the kept collision and grows the snowball on snowy ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessLastCollision()
    {
        if (_unprocessedContact == null) return;
        _lastCollision = _unprocessedContact.collider;
        ContactType type = ClassifyCurrentContact();
        if (type == ContactType.SnowyGround)
        {
            if (CanGrow && _previousPosition.HasValue)
            {
                Vector3 motion = Vector3.ProjectOnPlane(transform.position - _previousPosition.Value,
                    _unprocessedContact.GetContact(0).normal);
                Scale(Mathf.Clamp(scaleRate * motion.magnitude, 0f, 0.1f));
            }
            _previousPosition = transform.position;
        }
        _timeLastCollided = Time.time;
        _lastContactType = type;
        _unprocessedContact = null;
    }

    private ContactType ClassifyCurrentContact()
    {
        GameObject other = _unprocessedContact.gameObject;
        if (other.layer == terrainLayer || other.CompareTag("Stone1"))
        {
            if (other.TryGetComponent(out Renderer renderer))
            {
                string material = renderer.sharedMaterial.name.ToLowerInvariant();
                return material.Contains("ice") || material.Contains("snow") ? ContactType.SnowyGround : ContactType.RegularGround;
            }
        }
        return other.CompareTag("Snowball") ? ContactType.Snowball : ContactType.Unknown;
    }

    private void Scale(float amount)
    {
        scaleSyncer.currentScale += amount / scaleSyncer.currentScale;
        UpdateMass();
    }

    private void UpdateMass() => item.rig.mass = scaleSyncer.currentScale;
}

public class Rope : Photon.Pun.MonoBehaviourPun
{
    public RopeClimbingAPI climbingAPI;
    public List<Transform> segments = new List<Transform>();

    public List<Transform> GetRopeSegments() => segments;
}

public class RopeClimbingAPI : MonoBehaviour
{
    public Rope rope;

    /// <summary>The segment at that fraction of the rope; an empty rope throws.</summary>
    public Transform GetSegmentFromPercent(float percent)
    {
        List<Transform> segments = rope.GetRopeSegments();
        return segments[Mathf.Clamp((int)(percent * (segments.Count - 1)), 0, segments.Count - 1)];
    }

    public Vector3 GetUp(float percent) => GetSegmentFromPercent(percent).rotation * Vector3.up;
}

namespace Peak
{
    public class ItemOptimizer : MonoBehaviour
    {
        public Item item;

        private void Awake()
        {
            item = GetComponent<Item>();
            if (item != null) ItemOptimizationManager.RegisterItem(this);
        }

        private void OnDestroy() => ItemOptimizationManager.DeregisterItem(item);
    }

    public static class ItemOptimizationManager
    {
        private static Dictionary<Item, ItemOptimizer> ITEM_DATA_LIST = new Dictionary<Item, ItemOptimizer>();

        internal static void RegisterItem(ItemOptimizer optimizer) => ITEM_DATA_LIST[optimizer.item] = optimizer;

        /// <summary>Removes the item; a null item throws, as the dictionary refuses a null key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeregisterItem(Item item) => ITEM_DATA_LIST.Remove(item);
    }
}
