using System;
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeakSafeOptimizer.Tests;

public class ScaleTests
{
    private static ContactPoint Up => new ContactPoint(Vector3.zero, Vector3.up);

    /// <summary>The camera at the origin looking along +z, and one name tag for the character.</summary>
    private static (UIPlayerNames Names, PlayerName Tag) NameUi(Character character)
    {
        Game.Add<Camera>("Camera").gameObject.AddComponent<MainCamera>();
        GUIManager gui = Game.Add<GUIManager>("GUI");
        UIPlayerNames names = gui.playerNames = gui.gameObject.AddComponent<UIPlayerNames>();
        names.audioSprites = new[] { new Sprite(), new Sprite(), new Sprite(), new Sprite() };
        names.mutedAudioSprite = new Sprite();
        PlayerName tag = Game.Add<PlayerName>("Name");
        tag.group = tag.gameObject.AddComponent<CanvasGroup>();
        tag.audioImage = tag.gameObject.AddComponent<Image>();
        tag.hostStar = new GameObject("Host star");
        tag.characterInteractable = character.gameObject.AddComponent<CharacterInteractible>();
        tag.characterInteractable.character = character;
        names.playerNameText = new[] { tag };
        return (names, tag);
    }

    [Fact]
    public void AnimatedMouthMaterial_drives_the_talk_sprite_like_vanilla()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var mouth = character.gameObject.AddComponent<AnimatedMouth>();
        mouth.character = character;
        mouth.audioSource = character.gameObject.AddComponent<AudioSource>();
        mouth.mouthRenderer = character.gameObject.AddComponent<Renderer>();
        mouth.mouthRenderer.sharedMaterial = new Material("Mouth");
        mouth.mouthTextures = new[] { new Texture2D(), new Texture2D(), new Texture2D(), new Texture2D() };
        Material material = mouth.mouthRenderer.material;
        int useTalkSprites = Shader.PropertyToID("_UseTalkSprites");
        float[] loud = { 1f, -1f }, silent = { 0f, 0f };
        bool Process(float[] buffer) => host.Ran(typeof(AnimatedMouth), "ProcessMicData", mouth, (object)buffer);
        Time.deltaTime = 0.1f;

        Assert.False(Process(loud));
        Assert.True(mouth.isSpeaking);
        Assert.Equal(3, mouth.amplitudeIndex);
        Assert.Equal(1, material.GetInt(useTalkSprites));
        Assert.Same(mouth.mouthTextures[3], material.GetTexture(Shader.PropertyToID("_TalkSprite")));

        Process(silent);
        Assert.False(mouth.isSpeaking);
        Assert.Equal(0, material.GetInt(useTalkSprites));

        mouth.pushToTalkSetting.Value = PushToTalkSetting.PushToTalkType.PushToTalk;
        Process(loud);
        Assert.False(mouth.isSpeaking);

        character.photonView.IsMine = false;
        var voice = character.gameObject.AddComponent<CharacterVoiceHandler>();
        voice.LastReadSquaredMax = 1f;
        voice.LastAudioBuffer = new[] { 0.5f };
        Process(silent);
        Assert.True(mouth.isSpeaking);
        Assert.Same(voice.LastAudioBuffer, mouth.m_lastSentLocalBuffer);

        voice.LastReadSquaredMax = 0f;
        character.data.dead = true;
        Assert.False(Process(silent));
        Assert.True(mouth.isSpeaking);

        character.data.dead = false;
        mouth.audioSource = null;
        Assert.False(Process(silent));
        Assert.True(mouth.isSpeaking);
    }

    [Fact]
    public void BarAfflictionLayout_skips_a_layout_whose_width_would_not_change()
    {
        using var host = new PluginHost();
        BarAffliction bar = Game.Add<BarAffliction>("Bar");
        bar.rtf = bar.gameObject.AddComponent<RectTransform>();
        StaminaBar stamina = Game.Add<StaminaBar>("Stamina");
        bar.width = bar.size = 5f;

        Assert.False(host.Ran(typeof(BarAffliction), "UpdateAffliction", bar, stamina));
        bar.size = 10f;
        Assert.True(host.Ran(typeof(BarAffliction), "UpdateAffliction", bar, stamina));
        Assert.Equal(5.5f, bar.width, 3);
    }

    [Fact]
    public void BodypartDragIdentity_skips_only_a_drag_that_works_out_to_one()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        Bodypart hip = character.refs.hip;
        hip.rig.linearVelocity = new Vector3(2f, 0f, 0f);
        bool Drag(float drag, bool ignoreRagdoll) => host.Ran(typeof(Bodypart), "Drag", hip, drag, ignoreRagdoll);

        Assert.False(Drag(1f, false));
        Assert.True(Drag(0.5f, false));
        Assert.Equal(1f, hip.rig.linearVelocity.x, 3);

        character.data.currentRagdollControll = 0f;
        Assert.False(Drag(0.5f, false));
        Assert.True(Drag(0.5f, true));
    }

    [Fact]
    public void BodypartMovementForceIdentity_skips_zero_movement_input()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        Bodypart hip = character.refs.hip;

        Assert.False(host.Ran(typeof(Bodypart), "AddMovementForce", hip, 5f));
        character.data.worldMovementInput_Lerp = new Vector3(1f, 0f, 0f);
        Assert.True(host.Ran(typeof(Bodypart), "AddMovementForce", hip, 5f));
        Assert.Equal(new Vector3(5f, 0f, 0f), hip.forcesToAdd);
    }

    [Fact]
    public void CampfireProtectionMerge_scans_once_and_buffs_the_local_character()
    {
        using var host = new PluginHost();
        Game.Add<PlayerHandler>("Players");
        Character near = Game.MakeCharacter("Near", new Vector3(3f, 0f, 0f), local: true);
        Character far = Game.MakeCharacter("Far", new Vector3(30f, 0f, 0f));
        OrbFogHandler fog = Game.MakeSingleton<OrbFogHandler>();
        Campfire campfire = Game.Add<Campfire>("Campfire");
        List<Affliction> buffs = near.refs.afflictions.afflictionList;
        near.refs.afflictions.canGetHungry = false;
        bool Apply() => host.Ran(typeof(Campfire), "ApplyCampfireProtection", campfire);

        Assert.False(Apply());
        Assert.Equal(new[] { near }, Game.Get<List<Character>>(campfire, "_charactersInRadius"));
        Assert.False(fog.PlayersAreResting);
        Assert.IsType<Affliction_NoHunger>(Assert.Single(buffs));

        Time.time += 1f;
        Apply();
        Assert.Single(buffs);
        Time.time += 2f;
        Apply();
        Assert.Equal(2, buffs.Count);

        far.data.dead = true;
        Apply();
        Assert.True(fog.PlayersAreResting);
    }

    [Fact]
    public void CollisionCharacterLookup_finds_the_player_stood_on_through_the_collider_map()
    {
        using var host = new PluginHost();
        Character me = Game.MakeCharacter("Me", Vector3.zero, local: true);
        var movement = me.gameObject.AddComponent<CharacterMovement>();
        Character other = Game.MakeCharacter("Other", new Vector3(0f, -1f, 0f));
        Bodypart torso = other.refs.ragdoll.partDict[BodypartType.Torso];
        var capsule = torso.gameObject.AddComponent<CapsuleCollider>();
        torso.colliders.Add(torso.gameObject.AddComponent<RigCreatorCollider>());
        other.gameObject.SendMessage("Start");
        bool result = false;
        bool Stand(Collision collision) =>
            host.Ran(Game.Method(typeof(CharacterMovement), "StandOnPlayer"), () => result = movement.StandOnPlayer(collision));

        other.data.isCrouching = true;
        me.data.sinceStandOnPlayer = 5f;
        Assert.False(Stand(new Collision(capsule, torso.rig, Up)));
        Assert.True(result);
        Assert.Equal(0f, me.data.sinceStandOnPlayer);
        Assert.Same(other, me.data.lastStoodOnPlayer);

        Assert.False(Stand(new Collision(capsule, null, Up)) || result);
        me.data.sincePalJump = 0.1f;
        Assert.False(Stand(new Collision(capsule, torso.rig, Up)) || result);
        me.data.sincePalJump = 10f;
        me.data.isCrouching = true;
        Assert.False(Stand(new Collision(capsule, torso.rig, Up)) || result);
        me.data.isCrouching = false;
        other.data.isCrouching = false;
        Assert.False(Stand(new Collision(capsule, torso.rig, Up)) || result);

        Assert.True(Stand(new Collision(Game.Add<CapsuleCollider>("Wall"), torso.rig, Up)));
        Assert.False(result);
    }

    [Fact]
    public void IsLookedAtScan_shows_the_name_of_a_character_in_front_of_the_camera_within_range()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", new Vector3(0f, 0f, 10f), local: true);
        var (names, tag) = NameUi(character);
        var mouth = character.gameObject.AddComponent<AnimatedMouth>();
        mouth.character = character;
        mouth.amplitudeIndex = 1;
        var looked = character.gameObject.AddComponent<IsLookedAt>();
        looked.mouth = mouth;
        looked.playerNamePos = new GameObject("Name position").transform;
        looked.playerNamePos.position = new Vector3(0f, 2f, 10f);
        Time.deltaTime = 0.05f;
        float AlphaAfterUpdate()
        {
            tag.group.alpha = 0.5f;
            Assert.False(host.Ran(typeof(IsLookedAt), "Update", looked));
            return tag.group.alpha;
        }

        Assert.Equal(0.75f, AlphaAfterUpdate(), 3);
        Assert.Equal(new Vector3(0f, 2f, 10f), tag.transform.position);
        Assert.Same(names.audioSprites[2], tag.audioImage.sprite);

        MainCamera.instance.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Assert.Equal(0.25f, AlphaAfterUpdate(), 3);
        MainCamera.instance.transform.rotation = Quaternion.identity;
        looked.transform.position = new Vector3(0f, 0f, 50f);
        Assert.Equal(0.25f, AlphaAfterUpdate(), 3);
        looked.transform.position = new Vector3(0f, 0f, 10f);
        character.data.isBlind = true;
        Assert.Equal(0.25f, AlphaAfterUpdate(), 3);
    }

    [Fact]
    public void ItemAudioManagerHash_clears_consume_bools_and_plays_switch_and_equip_sounds()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var manager = character.gameObject.AddComponent<ItemAudioManager>();
        manager.throwCharge = character.gameObject.AddComponent<AudioSource>();
        var switchSound = new SFX_Instance();
        manager.switchGeneric = new[] { switchSound };
        Animator animator = character.refs.animator;
        Item bandage = Game.MakeItem("Bandage");
        var feedback = bandage.gameObject.AddComponent<ItemUseFeedback>();
        feedback.useAnimation = "Heal Self";
        var equipSound = new SFX_Instance();
        feedback.equip = new[] { equipSound };
        bandage.isUsingPrimary = true;
        bandage.castProgress = 0.5f;
        character.data.currentItem = bandage;
        animator.SetBool(Animator.StringToHash("Eat"), true);
        animator.SetBool(Animator.StringToHash("Antidote"), true);
        bool Bool(string name) => animator.GetBool(Animator.StringToHash(name));
        bool Update() => host.Ran(typeof(ItemAudioManager), "Update", manager);
        Time.deltaTime = 0.1f;

        Assert.False(Update());
        Assert.False(Bool("Eat") || Bool("Antidote"));
        Assert.True(Bool("Heal Self"));
        Assert.Single(switchSound.playedAt);
        Assert.Single(equipSound.playedAt);
        Assert.Equal(0.5f, manager.throwCharge.volume, 3);

        bandage.castProgress = 1f;
        character.refs.items.throwChargeLevel = 1f;
        Update();
        Assert.Single(switchSound.playedAt);
        Assert.False(Bool("Heal Self"));
        Assert.Equal(0.3f, manager.throwCharge.volume, 3);
        Assert.Equal(5f, manager.throwCharge.pitch, 3);

        animator.SetBool(Animator.StringToHash("Consumed Item"), true);
        Update();
        Update();
        Assert.True(Bool("Consumed Item"));
        Update();
        Assert.False(Bool("Consumed Item"));
    }

    [Fact]
    public void PlayerNameUiWrites_writes_the_name_tag_like_vanilla()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var (names, tag) = NameUi(character);
        MainCamera.instance.transform.position = new Vector3(0f, 1f, 0f);
        character.photonView.Owner.IsMasterClient = true;
        Time.deltaTime = 0.05f;
        bool Update(bool visible, int amplitude) =>
            host.Ran(typeof(UIPlayerNames), "UpdateName", names, 0, new Vector3(0f, 3f, 5f), visible, amplitude);

        tag.group.alpha = 0.5f;
        Assert.False(Update(true, 1));
        Assert.Equal(new Vector3(0f, 2f, 5f), tag.transform.position);
        Assert.Equal(0.75f, tag.group.alpha, 3);
        Assert.Same(names.audioSprites[2], tag.audioImage.sprite);
        Assert.True(tag.hostStar.activeSelf);

        Update(true, 5);
        Assert.Same(names.audioSprites[3], tag.audioImage.sprite);
        Update(true, 0);
        Assert.Same(names.audioSprites[3], tag.audioImage.sprite);
        tag.audioImageTimeout = 0.01f;
        Update(true, 0);
        Assert.Same(names.audioSprites[0], tag.audioImage.sprite);

        AudioLevels.PlayerAudioLevels["Scout"] = 0f;
        Update(true, 1);
        Assert.Same(names.mutedAudioSprite, tag.audioImage.sprite);
        AudioLevels.PlayerAudioLevels.Clear();
        character.photonView.Owner.IsMasterClient = false;
        Update(true, 1);
        Assert.False(tag.hostStar.activeSelf);

        tag.group.alpha = 0.005f;
        Update(false, 0);
        Assert.Equal(0f, tag.group.alpha);
        Assert.False(tag.gameObject.activeSelf);
    }

    [Fact]
    public void SnowballContact_keeps_terrain_contacts_while_the_reuse_lane_is_active()
    {
        using var host = new PluginHost("[Engine]\nCollisionCallbackReuse = true\n");
        Item item = Game.MakeItem("Snowball");
        item.rig.isKinematic = true;
        var snowball = item.gameObject.AddComponent<Snowball>();
        snowball.scaleSyncer = item.gameObject.AddComponent<ItemScaleSyncer>();
        var ground = new GameObject("Ground") { layer = snowball.terrainLayer };
        Collider groundCollider = ground.AddComponent<Collider>();
        ground.AddComponent<Renderer>().sharedMaterial = new Material("Snow_Ground");
        var scout = new GameObject("Scout") { layer = snowball.characterLayer };
        bool Stay(Collider collider) => host.Ran(typeof(Snowball), "OnCollisionStay", snowball, new Collision(collider, null, Up));
        bool Process() => host.Ran(typeof(Snowball), "ProcessLastCollision", snowball);

        Assert.False(Stay(groundCollider));
        Assert.False(Process());
        item.transform.position = new Vector3(0.05f, 0f, 0f);
        item.rig.linearVelocity = new Vector3(5f, 0f, 0f);
        Stay(groundCollider);
        Process();
        Assert.Equal(1.05f, snowball.scaleSyncer.currentScale, 3);
        Assert.Equal(2, Convert.ToInt32(Game.Get<object>(snowball, "_lastContactType")));

        Time.time = 7f;
        Assert.False(Stay(scout.AddComponent<Collider>()));
        Assert.Equal(7f, Game.Get<float>(snowball, "_timeLastTouchedScout"));
        Assert.False(item.rig.isKinematic);

        host.Switch("Engine", "CollisionCallbackReuse").Value = false;
        host.Tick();
        Assert.True(Stay(groundCollider));
        Assert.True(Process());
    }

    [Fact]
    public void ZombieScanRange_decides_disabling_by_squared_distances()
    {
        using var host = new PluginHost();
        Character zombieCharacter = Game.MakeCharacter("Zombie", Vector3.zero);
        zombieCharacter.isZombie = true;
        Character.AllCharacters.Remove(zombieCharacter);
        var zombie = zombieCharacter.gameObject.AddComponent<MushroomZombie>();
        Character player = Game.MakeCharacter("Scout", new Vector3(150f, 0f, 0f), local: true);
        bool result = false;
        bool Ready()
        {
            Assert.False(host.Ran(Game.Method(typeof(MushroomZombie), "ReadyToDisable"), () => result = zombie.ReadyToDisable()));
            return result;
        }

        zombie.currentState = MushroomZombie.State.Awake;
        Assert.True(Ready());
        Game.Move(player, new Vector3(80f, 0f, 0f));
        Assert.False(Ready());
        zombie.currentState = MushroomZombie.State.Sleeping;
        Assert.True(Ready());
        Game.Move(player, new Vector3(40f, 0f, 0f));
        Assert.False(Ready());

        zombie.currentState = MushroomZombie.State.Dead;
        Time.time = 11f;
        Assert.True(Ready());
    }

    [Fact]
    public void ZombieSpawnScanRange_spawns_once_a_player_is_within_the_prefab_distance()
    {
        using var host = new PluginHost();
        MushroomZombie prefab = Game.Add<MushroomZombie>("Prefab");
        var spawner = Game.Add<MushroomZombieSpawner>("Spawner");
        spawner.mushroomZombiePrefab = prefab;
        Character player = Game.MakeCharacter("Scout", new Vector3(80f, 0f, 0f), local: true);
        bool result = false;
        bool Ready()
        {
            Assert.False(host.Ran(Game.Method(typeof(MushroomZombieSpawner), "ReadyToSpawn"), () => result = spawner.ReadyToSpawn()));
            return result;
        }

        Assert.False(Ready());
        Game.Move(player, new Vector3(prefab.distanceToEnable, 0f, 0f));
        Assert.False(Ready());
        Game.Move(player, new Vector3(30f, 0f, 0f));
        Assert.True(Ready());
        spawner.spawnedZombie = prefab;
        Assert.False(Ready());
    }

    [Fact]
    public void ItemCollisionMode_writes_the_mode_only_when_it_differs()
    {
        using var host = new PluginHost();
        Item item = Game.MakeItem("Rock");
        item.rig.collisionDetectionMode = CollisionDetectionMode.Discrete;
        int writes = item.rig.collisionDetectionModeWrites;
        bool Update() => host.Ran(typeof(Item), "UpdateCollisionDetectionMode", item);

        Assert.False(Update());
        Assert.Equal(CollisionDetectionMode.ContinuousDynamic, item.rig.collisionDetectionMode);
        Assert.False(Update());
        Assert.Equal(writes + 1, item.rig.collisionDetectionModeWrites);

        item.itemState = ItemState.Held;
        Assert.False(Update());
        Assert.Equal(CollisionDetectionMode.Discrete, item.rig.collisionDetectionMode);
    }

    [Fact]
    public void CollisionContactsNoAlloc_samples_the_ground_from_one_contact_read()
    {
        using var host = new PluginHost();
        Character character = Game.MakeCharacter("Scout", Vector3.zero, local: true);
        var movement = character.gameObject.AddComponent<CharacterMovement>();
        Collider ground = Game.Add<Collider>("Ground");
        bool Collide(Collision collision) =>
            host.Ran(typeof(CharacterMovement), "OnCollision", movement, collision, true, character.refs.hip);

        var flat = new Collision(ground, null, Up);
        Assert.False(Collide(flat));
        Assert.Equal(0, flat.contactsReads);
        Assert.Single(movement.groundSamples);
        Assert.Single(movement.groundSamples_All);

        Collide(new Collision(ground, null, new ContactPoint(Vector3.zero, Quaternion.Euler(70f, 0f, 0f) * Vector3.up)));
        Assert.Single(movement.groundSamples);
        Assert.Equal(2, movement.groundSamples_All.Count);

        var modifier = Game.Add<CollisionModifier>("Ice");
        modifier.standable = false;
        int collided = 0;
        modifier.onCollide = (_, _, _, _) => collided++;
        Collide(new Collision(modifier.gameObject.AddComponent<Collider>(), null, Up));
        Assert.Equal(1, collided);

        Rigidbody crate = Game.Add<Rigidbody>("Crate");
        Collide(new Collision(crate.gameObject.AddComponent<Collider>(), crate, Up));
        Assert.Equal(2, movement.groundSamples_All.Count);

        Assert.True(Collide(new Collision(ground, null)));
    }

    [Fact]
    public void LightVolumeSampleCache_answers_a_voxel_from_the_cache_until_the_lightmap_changes()
    {
        using var host = new PluginHost();
        LightVolume volume = Game.Add<LightVolume>("Light volume");
        Texture3D Lightmap(float alpha)
        {
            var texture = new Texture3D(4, 4, 4);
            texture.SetPixel(1, 1, 1, new Color(0f, 0f, 0f, alpha));
            var map = volume.lightMapData;
            map.Uncompressed = texture;
            volume.lightMapData = map;
            return texture;
        }
        float alpha = 0f;
        bool Sample(float x) => host.Ran(Game.Method(typeof(LightVolume), "SamplePositionAlpha"),
            () => alpha = volume.SamplePositionAlpha(new Vector3(x, 0.6f, 0.6f), true));

        Texture3D first = Lightmap(0.7f);
        Assert.True(Sample(0.6f));
        Assert.Equal(0.7f, alpha);
        first.SetPixel(1, 1, 1, new Color(0f, 0f, 0f, 0.2f));
        Assert.False(Sample(0.9f));
        Assert.Equal(0.7f, alpha);

        Lightmap(0.3f);
        Assert.True(Sample(0.9f));
        Assert.Equal(0.3f, alpha);
        Assert.True(Sample(float.NaN));
    }
}
