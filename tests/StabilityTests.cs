using System;
using System.Collections.Generic;
using Peak;
using UnityEngine;
using Xunit;
using Zorro.Core.Serizalization;

namespace PeakSafeOptimizer.Tests;

/// <summary>
/// In these tests Ran returns false when a plugin guard skipped the original method body, and Count
/// tallies how often a diagnostic key was logged.
/// </summary>
public class StabilityTests
{
    [Fact]
    public void RunBasedValues_serializes_null_dictionaries_as_empty_ones()
    {
        using var host = new PluginHost();
        var values = new SerializableRunBasedValues();
        var serializer = new BinarySerializer();

        Assert.True(host.Ran(typeof(SerializableRunBasedValues).GetMethod("SerializeRunBasedValues"),
            () => values.SerializeRunBasedValues(serializer)));
        // A fresh instance has both dictionaries null. The guard writes them as empty, so the
        // output is eight zero bytes.
        Assert.Equal(new byte[8], serializer.ToArray());
        // Each null dictionary is reported exactly once per call.
        Assert.Equal(1, host.Count("RunBasedValues.runBasedInts-null"));
        Assert.Equal(1, host.Count("RunBasedValues.runBasedFloats-null"));
    }

    [Fact]
    public void Parachute_finds_the_held_slot_or_backpack_parachute_and_tolerates_missing_references()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        CharacterData data = character.data;
        var handler = character.gameObject.AddComponent<CharacterBackpackHandler>();
        character.refs.backpackHandler = handler;
        handler.activeBackpackVisuals = Game.Add<BackpackOnBackVisuals>("Backpack");
        bool Update() => host.Ran(typeof(CharacterData), "UpdateHasParachute", data);

        data.currentItem = Game.MakeItem("Held parachute", "Parachute");
        // With a parachute in hand, the guard sets the result itself and skips the original,
        // pointing currentParachuteItem at the held item.
        Assert.False(Update());
        Assert.True(data.hasParachute);
        Assert.Same(data.currentItem, data.currentParachuteItem);

        // If the held item is not a parachute, the slot is checked next. A slot match records the
        // slot and leaves the item reference null.
        data.currentItem = Game.MakeItem("Rope");
        character.player.itemSlots[1].prefab = Game.MakeItem("Slot parachute", "Parachute");
        Update();
        Assert.Same(character.player.itemSlots[1], data.currentParachuteSlot);
        Assert.Null(data.currentParachuteItem);

        // With the slot emptied, a parachute packed in the active backpack visuals is found.
        character.player.itemSlots[1].prefab = null;
        Item packed = Game.MakeItem("Packed parachute", "Parachute");
        handler.activeBackpackVisuals.items.Add(packed);
        Update();
        Assert.Same(packed, data.currentParachuteItem);

        // With no source left, all three fields must be cleared, not left stale.
        handler.activeBackpackVisuals.items.Clear();
        Update();
        Assert.False(data.hasParachute);
        Assert.Null(data.currentParachuteSlot);
        Assert.Null(data.currentParachuteItem);

        // A destroyed held item plus a null player skips the update and logs one diagnostic.
        UnityEngine.Object.Destroy(data.currentItem);
        character.player = null;
        Assert.False(Update());
        Assert.Equal(1, host.Count("Parachute.player-null-or-destroyed"));

        // A backpack handler attached to a different character counts as an invalid owner.
        character.player = character.GetComponent<Player>();
        Character other = Game.MakeCharacter("Other", Vector3.zero);
        character.refs.backpackHandler = other.gameObject.AddComponent<CharacterBackpackHandler>();
        Update();
        Assert.Equal(1, host.Count("Parachute.backpackHandler-owner-invalid"));

        // A scoutmaster keeps hasParachute set even though no parachute source exists.
        character.isScoutmaster = true;
        data.hasParachute = true;
        Update();
        Assert.True(data.hasParachute);
    }

    [Fact]
    public void BinocularSunGuard_skips_vanilla_only_when_a_rendering_mesa_frame_lacks_a_reference()
    {
        using var host = new PluginHost();
        Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var overlay = Game.Add<Action_ShowBinocularOverlay>("Binoculars");
        MapHandler map = Game.MakeSingleton<MapHandler>();
        map.segments = new[] { Biome.BiomeType.Mesa };
        Game.Add<DayNightManager>("DayNight").sun = Game.Add<Light>("Sun");
        DayNightManager.instance.sun.intensity = 10f;
        Game.Add<Camera>("Camera").gameObject.AddComponent<MainCamera>();
        AchievementManager achievements = Game.MakeSingleton<AchievementManager>();
        bool Test() => host.Ran(typeof(Action_ShowBinocularOverlay), "TestLookAtSun", overlay);

        // With every reference present in a Mesa frame under a bright sun, the original runs.
        Assert.True(Test());

        // The skip happens only in this combination: Mesa, a strong sun and a missing reference.
        // Changing the biome or dimming the sun lets the original run again.
        UnityEngine.Object.Destroy(MainCamera.instance);
        Assert.False(Test());
        map.segments = new[] { Biome.BiomeType.Alpine };
        Assert.True(Test());
        map.segments = new[] { Biome.BiomeType.Mesa };
        DayNightManager.instance.sun.intensity = 1f;
        Assert.True(Test());
        DayNightManager.instance.sun.intensity = 10f;
        Game.Add<Camera>("Camera").gameObject.AddComponent<MainCamera>();

        // A missing achievement manager or torso body part is another missing reference.
        UnityEngine.Object.Destroy(achievements);
        Assert.False(Test());
        Game.MakeSingleton<AchievementManager>();
        Character.localCharacter.refs.ragdoll.partDict.Remove(BodypartType.Torso);
        Assert.False(Test());

        // Segment 3 is out of range for a one-element segments array, so the biome query fails.
        // The guard skips and logs once.
        map.currentSegment = 3;
        Assert.False(Test());
        Assert.Equal(1, host.Count("BinocularSunGuard.biome-query-failed"));
    }

    [Fact]
    public void ItemOptimizerDeregisterGuard_skips_a_null_item_and_lets_vanilla_remove_a_registered_one()
    {
        using var host = new PluginHost();
        Item item = Game.MakeItem("Rock");
        item.gameObject.AddComponent<ItemOptimizer>();
        var registry = Game.GetStatic<Dictionary<Item, ItemOptimizer>>(typeof(ItemOptimizationManager), "ITEM_DATA_LIST");
        Assert.True(registry.ContainsKey(item));

        // A null item never reaches the original. A registered item does, and the original removes
        // it from the registry.
        Assert.False(host.Ran(typeof(ItemOptimizationManager), "DeregisterItem", null, new object[] { null }));
        Assert.True(host.Ran(typeof(ItemOptimizationManager), "DeregisterItem", null, item));
        Assert.False(registry.ContainsKey(item));
    }

    [Fact]
    public void EmoteWheelGuard_skips_the_update_while_a_reference_vanilla_reads_is_missing()
    {
        using var host = new PluginHost();
        GUIManager gui = Game.Add<GUIManager>("GUI");
        bool Update() => host.Ran(typeof(GUIManager), "UpdateEmoteWheel", gui);

        // With no local character yet, the update is skipped.
        Assert.False(Update());
        Character local = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        CharacterStats stats = local.refs.stats;
        local.refs.stats = null;
        Assert.False(Update());
        local.refs.stats = stats;
        CharacterInput input = local.input;
        local.input = null;
        Assert.False(Update());

        // A dead character lets the original run even while input is still null.
        local.data.dead = true;
        Assert.True(Update());

        local.data.dead = false;
        local.input = input;
        input.emoteIsPressed = true;
        Assert.True(Update());
        Assert.True(local.data.usingEmoteWheel);
    }

    [Fact]
    public void IKItemGuard_guards_hand_IK_against_items_without_hand_nodes()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        CharacterAnimations animations = character.refs.animations;
        bool Configure() => host.Ran(typeof(CharacterAnimations), "ConfigureIK", animations);
        Transform Hand(Item item, string name, Vector3 position)
        {
            Transform hand = new GameObject(name).transform;
            hand.SetParent(item.transform);
            hand.position = position;
            return hand;
        }

        // With no held item, no hand nodes are needed, so the original runs.
        Assert.True(Configure());

        Item item = Game.MakeItem("Lantern");
        character.data.currentItem = item;
        Assert.False(Configure());

        // With only Hand_L present, the guard places the left target itself and still skips the
        // original. Both hands are needed before the original runs.
        Hand(item, "Hand_L", new Vector3(1f, 2f, 3f));
        Assert.False(Configure());
        Assert.Equal(new Vector3(1f, 2f, 3f), character.refs.IKHandTargetLeft.position);

        Hand(item, "Hand_R", new Vector3(4f, 5f, 6f));
        Assert.True(Configure());
        Assert.Equal(new Vector3(4f, 5f, 6f), character.refs.IKHandTargetRight.position);
    }

    [Fact]
    public void RopeSegmentGuard_defers_climbing_a_rope_without_climbing_api_or_segments()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var handling = character.gameObject.AddComponent<CharacterRopeHandling>();
        var rope = Game.Add<Photon.Pun.PhotonView>("Rope").gameObject.AddComponent<Rope>();
        character.data.heldRope = rope;
        character.data.ropeClimbNormal = new Vector3(0f, 0f, 1f);
        bool Climb() => host.Ran(typeof(CharacterRopeHandling), "Climbing", handling);

        // While skipped, the world normal is copied from ropeClimbNormal so climbing state stays
        // consistent.
        Assert.False(Climb());
        Assert.Equal(character.data.ropeClimbNormal, character.data.ropeClimbWorldNormal);

        rope.climbingAPI = rope.gameObject.AddComponent<RopeClimbingAPI>();
        rope.climbingAPI.rope = rope;
        // The value is reset so the next copy is visible. A climbing API without segments is still
        // skipped.
        character.data.ropeClimbWorldNormal = Vector3.zero;
        Assert.False(Climb());
        Assert.Equal(character.data.ropeClimbNormal, character.data.ropeClimbWorldNormal);

        // A single segment is enough for the original to run.
        rope.segments.Add(new GameObject("Segment").transform);
        Assert.True(Climb());
        Assert.Equal(Vector3.up, character.data.ropeClimbWorldUp);
    }
}
