/*
 * Builds the plug-in's settings from the fixed Switches table. Bind creates one bool entry per
 * row, defaulting to true, and fills two maps: each patch id to its entry, and each entry to its
 * ids. IsEnabled, TryGetPatchIds and GetGroupMembers only read those maps, and Bind is the only
 * way to get an instance, so the maps are always filled when they are read. DetailedDiagnostics
 * belongs to the instance. The two engine lanes are static properties that stay null until the
 * first Bind and are overwritten by each later one.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PeakSafeOptimizer.Config;

/// <summary>
/// The plug-in's settings: one switch per registered patch, in a section named
/// after the patch's folder, plus the diagnostics switch and the two
/// engine-wide lanes. The two SnowballContact ids share SnowballContactPatch's
/// static state, so they share one switch and move as one group.
/// </summary>
public sealed class OptimizerConfig
{
    private const string SnowballContactKey = "SnowballContact";

    /// <summary>
    /// This same array object is both the SnowballContact row's Ids and the value stored in
    /// _byEntry. GetGroupMembers therefore returns Snapshot then Consume for either id.
    /// </summary>
    private static readonly PatchId[] SnowballContactGroup =
        { PatchId.SnowballContactSnapshot, PatchId.SnowballContactConsume };

    /// <summary>
    /// Each row's Ids array is stored as it is. An id listed in two rows would end up mapped in
    /// _byId to the later row's entry. HeatEmissionScan appears in no row, so it has no switch.
    /// </summary>
    private static readonly (string Section, string Key, string Description, PatchId[] Ids)[] Switches =
    {
        ("Stability", "RunBasedValues", "Serializes null run-based value dictionaries as empty ones instead of failing.", new[] { PatchId.RunBasedValues }),
        ("Stability", "Parachute", "Checks the held item, inventory slots and backpack for a parachute while tolerating destroyed references.", new[] { PatchId.Parachute }),
        ("Stability", "BinocularSunGuard", "Skips the binocular sun check in Mesa only while a reference it reads is missing.", new[] { PatchId.BinocularSunGuard }),
        ("Stability", "ItemOptimizerDeregisterGuard", "Skips deregistering a null item from the item optimization manager.", new[] { PatchId.ItemOptimizerDeregisterGuard }),
        ("Stability", "EmoteWheelGuard", "Skips the emote wheel update while the local character's data, stats or input is missing.", new[] { PatchId.EmoteWheelGuard }),
        ("Stability", "IKItemGuard", "Guards hand IK against held items without Hand_L or Hand_R children.", new[] { PatchId.IKItemGuard }),
        ("Stability", "RopeSegmentGuard", "Defers rope climbing while the held rope has no climbing API or no segments.", new[] { PatchId.RopeSegmentGuard }),
        ("Scale", "AnimatedMouthMaterial", "Writes the mouth material's talk sprite properties only when they change.", new[] { PatchId.AnimatedMouthMaterial }),
        ("Scale", "BarAfflictionLayout", "Skips affliction bar layout updates whose width would not change.", new[] { PatchId.BarAfflictionLayout }),
        ("Scale", "BodypartDragIdentity", "Skips body part drag that works out to exactly 1 (a no-op).", new[] { PatchId.BodypartDragIdentity }),
        ("Scale", "BodypartMovementForceIdentity", "Skips body part movement force while the movement input is zero.", new[] { PatchId.BodypartMovementForceIdentity }),
        ("Scale", "CampfireProtectionMerge", "Merges the campfire's range scan and protection buff into one pass over the players.", new[] { PatchId.CampfireProtectionMerge }),
        ("Scale", "CollisionCharacterLookup", "Finds the character behind a collision through the collider map instead of a component search.", new[] { PatchId.CollisionCharacterLookup }),
        ("Scale", "CollisionContactsNoAlloc", "Reads a collision's first contact once instead of allocating the contacts array up to six times.", new[] { PatchId.CollisionContactsNoAlloc }),
        ("Scale", "IsLookedAtScan", "Computes the look-at vector once per name tag update.", new[] { PatchId.IsLookedAtScan }),
        ("Scale", "ItemAudioManagerHash", "Caches animator parameter hashes and writes item audio state only when it changes.", new[] { PatchId.ItemAudioManagerHash }),
        ("Scale", "ItemCollisionMode", "Writes an item's collision detection mode only when it differs.", new[] { PatchId.ItemCollisionMode }),
        ("Scale", "LightVolumeSampleCache", "Memoizes light volume alpha samples per voxel of the light-volume grid.", new[] { PatchId.LightVolumeSampleCache }),
        ("Scale", "PlayerNameUiWrites", "Writes player name UI alpha, sprites and active state only when they change.", new[] { PatchId.PlayerNameUiWrites }),
        ("Scale", SnowballContactKey, "Keeps snowball contacts valid when the engine reuses collision callbacks (both snowball guards).", SnowballContactGroup),
        ("Scale", "ZombieScanRange", "Compares squared distances when deciding whether a mushroom zombie may be disabled.", new[] { PatchId.ZombieScanRange }),
        ("Scale", "ZombieSpawnScanRange", "Compares squared distances when deciding whether a mushroom zombie may spawn.", new[] { PatchId.ZombieSpawnScanRange }),
        ("ScaleExperimental", "RemoteRagdollLodAnimate", "Skips body part animation for distant remote characters.", new[] { PatchId.RemoteRagdollLodAnimate }),
        ("ScaleExperimental", "RemoteRagdollLodAnimator", "Runs only the short tail of the animator update for distant remote characters.", new[] { PatchId.RemoteRagdollLodAnimator }),
        ("ScaleExperimental", "RemoteRagdollLodMovementForce", "Skips body part movement force for distant remote characters.", new[] { PatchId.RemoteRagdollLodMovementForce }),
        ("ScaleExperimental", "RemoteRagdollLodPhysics", "Skips the ragdoll physics update for distant remote characters.", new[] { PatchId.RemoteRagdollLodPhysics }),
        ("ScaleExperimental", "RemoteClusterAnimationThrottle", "Evaluates remote characters' animation every second physics tick.", new[] { PatchId.RemoteClusterAnimationThrottle }),
        ("ScaleExperimental", "ExplosionScale", "Caps explosion points by cluster and distance from the camera.", new[] { PatchId.ExplosionScale }),
        ("ScaleExperimental", "SleepingZombieScan", "Scans for a waking target with squared distances before the look and sight checks.", new[] { PatchId.SleepingZombieScan }),
        ("ScaleExperimental", "WeightRefreshCoalescing", "Skips a repeated carry weight refresh in the same frame when nothing changed.", new[] { PatchId.WeightRefreshCoalescing }),
        ("Equivalent", "Campfire", "Checks whether everyone is in the campfire's range in one pass.", new[] { PatchId.Campfire })
    };

    /// <summary>
    /// Holds only the ids that have a row. A missing key means the patch is not held back by
    /// configuration (see IsEnabled).
    /// </summary>
    private readonly Dictionary<PatchId, ConfigEntry<bool>> _byId = new Dictionary<PatchId, ConfigEntry<bool>>();
    /// <summary>
    /// Keyed by the entry object that ConfigFile.Bind returned, so a lookup must pass that same
    /// entry, as a SettingChanged handler receives it.
    /// </summary>
    private readonly Dictionary<ConfigEntryBase, PatchId[]> _byEntry = new Dictionary<ConfigEntryBase, PatchId[]>();

    /// <summary>
    /// Private, so every instance comes from Bind with both maps already filled.
    /// </summary>
    private OptimizerConfig()
    {
    }

    /// <summary>Logs every fallback hit again, at most once a minute per key, with its count.</summary>
    public ConfigEntry<bool> DetailedDiagnostics { get; private set; } = null!;

    /// <summary>Engine-wide Physics.reuseCollisionCallbacks lane (needs both snowball guards).</summary>
    public static ConfigEntry<bool>? CollisionCallbackReuse { get; private set; }

    /// <summary>Engine-wide QualitySettings.skinWeights cap at two bones.</summary>
    public static ConfigEntry<bool>? BoneWeightCap { get; private set; }

    /// <summary>
    /// Binds every table row first and the diagnostics and engine switches after, in that order.
    /// </summary>
    public static OptimizerConfig Bind(ConfigFile file)
    {
        var config = new OptimizerConfig();
        foreach (var (section, key, description, ids) in Switches)
        {
            // Every patch switch defaults to on. A value the user saved for this section and key
            // takes precedence over the default.
            ConfigEntry<bool> entry = file.Bind(section, key, true, description);
            config._byEntry[entry] = ids;
            // Example: the SnowballContact row gives _byEntry[entry] = [SnowballContactSnapshot,
            // SnowballContactConsume] and points both ids at that one entry. Setting it to false
            // then disables both ids together.
            foreach (PatchId id in ids) config._byId[id] = entry;
        }

        // The diagnostics and engine switches default to off, so they are opt-in. They are not in
        // _byEntry, so TryGetPatchIds returns false for them.
        config.DetailedDiagnostics = file.Bind("Diagnostics", "DetailedDiagnostics", false,
            "Logs each fallback key again at most once a minute with its count since it was last logged.");
        // Assigned to static properties from this factory, so a second Bind on another file
        // replaces what the first one set.
        CollisionCallbackReuse = file.Bind("Engine", "CollisionCallbackReuse", false,
            "Sets Physics.reuseCollisionCallbacks while both snowball contact guards are installed (engine-wide).");
        BoneWeightCap = file.Bind("Engine", "BoneWeightCap", false,
            "Caps QualitySettings.skinWeights at two bones (engine-wide; a lower value is left alone).");
        return config;
    }

    /// <summary>A patch without a switch of its own is not held back by configuration.</summary>
    public bool IsEnabled(PatchId id)
    {
        // Examples: HeatEmissionScan has no entry, so TryGetValue fails and the result is true.
        // ItemCollisionMode with its entry set to false returns false. With the entry true, it
        // returns true.
        return !_byId.TryGetValue(id, out ConfigEntry<bool>? entry) || entry.Value;
    }

    /// <summary>The ids behind a patch switch; false for every other setting.</summary>
    public bool TryGetPatchIds(ConfigEntryBase entry, out IReadOnlyList<PatchId>? ids)
    {
        // Set to null first so that ids is null whenever the result is false. Callers must check
        // the return value before using ids.
        ids = null;
        if (!_byEntry.TryGetValue(entry, out PatchId[]? found)) return false;
        ids = found;
        return true;
    }

    /// <summary>The ids that share one switch with the given id, the id alone otherwise.</summary>
    public IReadOnlyList<PatchId> GetGroupMembers(PatchId id)
    {
        // Examples: SnowballContactConsume gives its row's array of both snowball ids.
        // ItemCollisionMode gives its row's one-element array. HeatEmissionScan has no entry and
        // gets a new one-element array holding only itself.
        return _byId.TryGetValue(id, out ConfigEntry<bool>? entry) ? _byEntry[entry] : new[] { id };
    }
}
