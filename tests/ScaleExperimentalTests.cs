using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakSafeOptimizer.Tests;

public class ScaleExperimentalTests
{
    /// <summary>One frame with one physics tick.</summary>
    private static void Frame()
    {
        Time.frameCount++;
        Time.fixedTimeAsDouble += Time.fixedDeltaTime;
    }

    [Fact]
    public void RemoteRagdollLod_downgrades_a_distant_remote_player_after_warm_up()
    {
        using var host = new PluginHost();
        Character local = Game.MakeCharacter("Local", Vector3.zero, local: true);
        Character remote = Game.MakeCharacter("Remote", new Vector3(70f, 0f, 0f));
        remote.data.worldMovementInput_Lerp = new Vector3(1f, 0f, 0f);
        Bodypart hip = remote.refs.hip;
        bool Animate(Bodypart part) => host.Ran(typeof(Bodypart), "Animate", part, 1f, 1f);
        void WarmUp()
        {
            for (int i = 0; i < 15; i++)
            {
                Frame();
                Assert.True(Animate(hip));
            }
            Frame();
        }

        WarmUp();
        Assert.False(Animate(hip));
        Assert.False(host.Ran(typeof(Bodypart), "AddMovementForce", hip, 1f));
        Assert.False(host.Ran(typeof(CharacterRagdoll), "FixedUpdate", remote.refs.ragdoll));
        hip.transform.position = new Vector3(70f, 0.5f, 0f);
        Assert.False(host.Ran(typeof(CharacterAnimations), "Update", remote.refs.animations));
        Assert.Equal(hip.transform.position, remote.refs.animationPositionTransform.position);
        Assert.True(Animate(local.refs.hip));

        Frame();
        Game.Move(remote, new Vector3(55f, 0f, 0f));
        Assert.False(Animate(hip));
        Frame();
        Game.Move(remote, new Vector3(40f, 0f, 0f));
        Assert.True(Animate(hip));

        Game.Move(remote, new Vector3(70f, 0f, 0f));
        Frame();
        Assert.False(Animate(hip));
        Frame();
        remote.data.currentItem = Game.MakeItem("Torch");
        Assert.True(Animate(hip));

        WarmUp();
        Assert.False(Animate(hip));
        Frame();
        remote.data.isCrouching = true;
        Assert.True(Animate(hip));
    }

    [Fact]
    public void RemoteClusterAnimationThrottle_evaluates_a_remote_animation_every_second_tick()
    {
        using var host = new PluginHost();
        Game.MakeCharacter("Local", Vector3.zero, local: true);
        Character remote = Game.MakeCharacter("Remote", new Vector3(10f, 0f, 0f));
        bool Tick()
        {
            Frame();
            return host.Ran(typeof(CharacterRagdoll), "FixedUpdate", remote.refs.ragdoll);
        }

        Assert.True(Tick());
        Assert.True(Tick());
        var graph = remote.refs.animator.playableGraph;
        var deltas = new List<float>();
        float last = graph.evaluatedTime;
        for (int i = 0; i < 8; i++)
        {
            Assert.False(Tick());
            if (graph.evaluatedTime == last) continue;
            deltas.Add(graph.evaluatedTime - last);
            last = graph.evaluatedTime;
        }

        Assert.Equal(4, deltas.Count);
        Assert.All(deltas.Skip(1), delta => Assert.Equal(2 * Time.fixedDeltaTime, delta, 5));
        Assert.Equal(graph.evaluatedTime, remote.refs.ikRigBuilder.evaluatedTime, 5);
    }

    [Fact]
    public void RemoteClusterAnimationThrottle_stands_down_after_eight_failed_replacements()
    {
        using var host = new PluginHost();
        Game.MakeCharacter("Local", Vector3.zero, local: true);
        for (int n = 0; n < 8; n++)
        {
            CharacterRagdoll broken = Game.MakeCharacter("Broken " + n, new Vector3(10f, 0f, n)).refs.ragdoll;
            Game.Set(broken, "firstFrame", false);
            broken.partList.Add(null);
            for (int i = 0; i < 3; i++)
            {
                Frame();
                try
                {
                    Game.Call(broken, typeof(CharacterRagdoll), "FixedUpdate");
                }
                catch (NullReferenceException)
                {
                    // Vanilla meets the same broken part whenever the throttle yields to it.
                }
            }
        }

        Assert.Equal(1, host.Count("RemoteClusterAnimationThrottle.lane-disabled"));
        CharacterRagdoll healthy = Game.MakeCharacter("Healthy", new Vector3(10f, 0f, 20f)).refs.ragdoll;
        for (int i = 0; i < 4; i++)
        {
            Frame();
            Assert.True(host.Ran(typeof(CharacterRagdoll), "FixedUpdate", healthy));
        }
    }

    [Fact]
    public void ExplosionScale_caps_points_by_cluster_and_distance_from_the_camera()
    {
        using var host = new PluginHost();
        Game.Add<Camera>("Camera").gameObject.AddComponent<MainCamera>();
        ExplosionEffect Explode(float x)
        {
            var effect = Game.Add<ExplosionEffect>("Explosion");
            effect.transform.position = new Vector3(x, 0f, 0f);
            Assert.True(host.Ran(Game.Method(typeof(ExplosionEffect), "GetPoints"), () => effect.gameObject.SendMessage("Start")));
            return effect;
        }
        void AssertPoints(ExplosionEffect effect, int points, int subPoints)
        {
            Assert.Equal(points, effect.explosionPointCount);
            Assert.Equal(subPoints, effect.subExplosionPointCount);
            Assert.Equal(points + subPoints, effect.explosionPoints.Length);
        }

        AssertPoints(Explode(10f), 2, 1);
        Explode(10f);
        Explode(10f);
        ExplosionEffect fourth = Explode(10f);
        AssertPoints(fourth, 1, 0);
        Assert.Equal(0.6f, fourth.baseScale, 4);
        AssertPoints(Explode(80f), 1, 0);
        AssertPoints(Explode(200f), 0, 0);
    }

    [Fact]
    public void SleepingZombieScan_wakes_only_for_a_near_target_looking_at_a_visible_zombie()
    {
        using var host = new PluginHost();
        Character zombieCharacter = Game.MakeCharacter("Zombie", Vector3.zero);
        zombieCharacter.isZombie = true;
        var zombie = zombieCharacter.gameObject.AddComponent<MushroomZombie>();
        Character player = Game.MakeCharacter("Scout", new Vector3(0f, 0f, 5f), local: true);
        Transform head = player.refs.head.transform;
        bool Sleep() => host.Ran(typeof(MushroomZombie), "DoSleeping", zombie);

        Assert.False(Sleep());
        Assert.Equal(MushroomZombie.State.Sleeping, zombie.currentState);
        Assert.Equal(10f, zombieCharacter.data.fallSeconds);

        head.rotation = Quaternion.Euler(0f, 180f, 0f);
        zombie.visible = false;
        Sleep();
        zombie.visible = true;
        Game.Move(player, new Vector3(0f, 0f, 20f));
        Sleep();
        Assert.Equal(MushroomZombie.State.Sleeping, zombie.currentState);

        Game.Move(player, new Vector3(0f, 0f, 5f));
        Sleep();
        Assert.Equal(MushroomZombie.State.Awake, zombie.currentState);
    }

    [Fact]
    public void WeightRefreshCoalescing_skips_a_repeated_refresh_in_the_same_frame_with_nothing_changed()
    {
        using var host = new PluginHost();
        Game.Add<PlayerHandler>("Players");
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        bool Refresh() => host.Ran(typeof(CharacterItems), "RefreshAllCharacterCarryWeightRPC", character.refs.items);

        Time.frameCount = 1;
        Assert.True(Refresh());
        Assert.False(Refresh());
        Time.frameCount = 2;
        Assert.True(Refresh());

        character.player.itemSlots[0].prefab = Game.MakeItem("Rope");
        Assert.True(Refresh());
        Assert.False(Refresh());
        StickyItemComponent.ALL_STUCK_ITEMS.Add(Game.MakeItem("Burr").gameObject.AddComponent<StickyItemComponent>());
        Assert.True(Refresh());
        character.refs.afflictions.physicalThorns.Add(Game.Add<ThornOnMe>("Thorn"));
        Assert.True(Refresh());
        character.refs.afflictions.physicalThorns[0].stuckIn = true;
        Assert.True(Refresh());
        Assert.Equal(1, character.refs.afflictions.currentWeight);
    }

    [Fact]
    public void Campfire_checks_everyone_in_range_in_one_pass()
    {
        using var host = new PluginHost();
        Game.Add<PlayerHandler>("Players");
        Character near = Game.MakeCharacter("Near", new Vector3(5f, 0f, 0f), local: true);
        Character far = Game.MakeCharacter("Far", new Vector3(20f, 0f, 0f));
        Campfire campfire = Game.Add<Campfire>("Campfire");
        bool result = false;
        bool Check(float range)
        {
            Assert.False(host.Ran(Game.Method(typeof(Campfire), "EveryoneInRange"), () => result = campfire.EveryoneInRange(range)));
            return result;
        }

        Assert.False(Check(10f));
        Assert.Equal(new[] { near }, Game.Get<List<Character>>(campfire, "_charactersInRadius"));
        Assert.True(Check(30f));
        Assert.Equal(new[] { near, far }, Game.Get<List<Character>>(campfire, "_charactersInRadius"));
        far.data.dead = true;
        Assert.True(Check(10f));
    }
}
