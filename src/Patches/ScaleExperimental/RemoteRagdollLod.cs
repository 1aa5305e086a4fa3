/*
 * Decides, for each remote character, whether its ragdoll can drop to a passive tier or have its
 * animation throttled, using per-character state kept in a weak table. Acquire builds field
 * accessors and the table, and Release clears them once every Acquire has been matched. Until
 * then, and after that, both query methods return false. ShouldDowngrade waits through a warm-up
 * of physics ticks, then combines a list of disqualifying conditions with a torso-to-viewpoint
 * distance that has separate enter and exit thresholds. A change of held item or crouch/sprint
 * pose resets a character back to full and restarts the warm-up.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental;

internal static class RemoteRagdollLod
{
    /// <summary>
    /// Values stored in State.Tier. Evaluate reads the current tier to pick which distance
    /// threshold applies.
    /// </summary>
    private const int TierFull = 0;
    private const int TierPassiveRagdoll = 2;

    /// <summary>
    /// Hysteresis: a full-tier character must be at least 60 units from the viewpoint to go
    /// passive, and a passive one stays passive until it comes closer than 50. At 55 units each
    /// keeps its current tier, so a character near one boundary does not flip every frame.
    /// </summary>
    private const float EnterDistance = 60f;
    private const float ExitDistance = 50f;
    /// <summary>
    /// Ragdoll control must be at least this value (0.9) for a character to qualify.
    /// </summary>
    private const float FullRagdollControlThreshold = 0.9f;
    /// <summary>
    /// Number of distinct physics ticks counted after a reset before the distance test is allowed
    /// to run.
    /// </summary>
    private const int WarmupPhysicsSteps = 15;
    /// <summary>
    /// A character whose item attached less than this many seconds ago is kept at full.
    /// </summary>
    private const float ItemAttachRecencySeconds = 0.5f;
    /// <summary>
    /// The grabJoint field is matched by this type name rather than by a Type object.
    /// </summary>
    private const string FixedJointTypeName = "UnityEngine.FixedJoint";

    /// <summary>
    /// Weak-keyed per-character state, so entries do not keep a Character alive. It is null before
    /// Acquire and after the final Release.
    /// </summary>
    private static ConditionalWeakTable<Character, State>? _states;
    private static AccessTools.FieldRef<Bodypart, Character>? _bodypartCharacter;
    private static AccessTools.FieldRef<CharacterData, Character>? _grabbedPlayer;
    private static AccessTools.FieldRef<CharacterData, Character>? _grabbingPlayer;
    private static Func<CharacterData, UnityEngine.Object?>? _grabJoint;
    /// <summary>
    /// Number of Acquire calls not yet matched by Release.
    /// </summary>
    private static int _refCount;

    /// <summary>
    /// Every accessor is built before any static is assigned. If validation or accessor creation
    /// throws, the previous accessors and the count stay as they were. The ??= keeps an existing
    /// table, so a second Acquire preserves per-character state.
    /// </summary>
    internal static void Acquire()
    {
        ValidateStructure();

        var partCharacter = ScaleValidation.RequireInstanceField(typeof(Bodypart), "character", typeof(Character));
        var grabJointField = ScaleValidation.RequireInstanceFieldByTypeName(typeof(CharacterData), "grabJoint", FixedJointTypeName);
        var grabbedField = ScaleValidation.RequireInstanceField(typeof(CharacterData), "grabbedPlayer", typeof(Character));
        var grabbingField = ScaleValidation.RequireInstanceField(typeof(CharacterData), "grabbingPlayer", typeof(Character));

        var characterRef = AccessTools.FieldRefAccess<Bodypart, Character>(partCharacter);
        var joint = ScaleEmit.CreateUnityObjectFieldGetter<CharacterData>(grabJointField);
        var grabbedRef = AccessTools.FieldRefAccess<CharacterData, Character>(grabbedField);
        var grabbingRef = AccessTools.FieldRefAccess<CharacterData, Character>(grabbingField);

        if (characterRef is null || grabbedRef is null || grabbingRef is null || joint is null)
        {
            throw new InvalidOperationException("RemoteRagdollLod accessor creation failed");
        }

        _states ??= new ConditionalWeakTable<Character, State>();
        _bodypartCharacter = characterRef;
        _grabbedPlayer = grabbedRef;
        _grabbingPlayer = grabbingRef;
        _grabJoint = joint;
        _refCount++;
    }

    /// <summary>
    /// The count only decrements while it is positive, and teardown runs only once it reaches zero.
    /// A Release with no outstanding Acquire also clears everything. Dropping _states discards all
    /// per-character state, so the next Acquire starts from fresh sentinels.
    /// </summary>
    internal static void Release()
    {
        if (_refCount > 0)
        {
            _refCount--;
        }

        if (_refCount > 0)
        {
            return;
        }

        _refCount = 0;
        _states = null;
        _bodypartCharacter = null;
        _grabbedPlayer = null;
        _grabbingPlayer = null;
        _grabJoint = null;
    }

    /// <summary>
    /// Returns null before Acquire, after the final Release, or for a destroyed part, because
    /// Unity's == null also matches destroyed objects.
    /// </summary>
    internal static Character? ResolveOwner(Bodypart part)
    {
        var getCharacter = _bodypartCharacter;
        if (getCharacter is null || part == null)
        {
            return null;
        }

        return getCharacter(part);
    }

    /// <summary>
    /// Steps run in this order: the accessor guard, the item-change reset, the pose-change reset,
    /// the same-frame cache, then either a warm-up step or Evaluate. A reset returns false for that
    /// frame and forces the tier back to full.
    /// </summary>
    internal static bool ShouldDowngrade(Character c)
    {
        var states = _states;
        var getJoint = _grabJoint;
        var getGrabbed = _grabbedPlayer;
        var getGrabbing = _grabbingPlayer;
        if (states is null || getJoint is null || getGrabbed is null || getGrabbing is null)
        {
            return false;
        }

        if (c == null)
        {
            return false;
        }

        var data = c.data;
        var local = Character.localCharacter;
        if (data == null || local == null)
        {
            return false;
        }

        int frame = Time.frameCount;

        var state = states.GetOrCreateValue(c);

        // Uses 0 when no item is held. A LastItemId of int.MinValue marks a first sighting, which
        // only records the value and does not reset.
        int itemId = data.currentItem != null ? data.currentItem.GetInstanceID() : 0;
        if (state.LastItemId == int.MinValue)
        {
            state.LastItemId = itemId;
        }
        else if (state.LastItemId != itemId)
        {
            state.LastItemId = itemId;
            state.Tier = TierFull;
            state.FullSteps = 0;
            state.LastWarmupTick = int.MinValue;
            state.LastResult = false;
            state.LastFrame = frame;
            return false;
        }

        // The item and pose checks run before the frame cache, so a change seen later in the same
        // frame overrides a cached true.
        int poseFlags = PoseFlags(data);
        if (state.LastPoseFlags == int.MinValue)
        {
            state.LastPoseFlags = poseFlags;
        }
        else if (state.LastPoseFlags != poseFlags)
        {
            state.LastPoseFlags = poseFlags;
            state.Tier = TierFull;
            state.FullSteps = 0;
            state.LastWarmupTick = int.MinValue;
            state.LastResult = false;
            state.LastFrame = frame;
            return false;
        }

        // Repeated calls within one rendered frame (for example, once per body part) reuse the
        // first result.
        if (state.LastFrame == frame)
        {
            return state.LastResult;
        }

        // During warm-up the result stays false, and FullSteps advances at most once per physics
        // tick however many frames pass. When the 15th tick is counted, that frame still returns
        // false, and the next new frame evaluates.
        bool warmedUp = state.FullSteps >= WarmupPhysicsSteps;
        bool passive = false;
        if (warmedUp)
        {
            // A missing observed character falls back to the local one, so distance is measured
            // from whoever is being viewed.
            var observed = Character.observedCharacter;
            if (observed == null)
            {
                observed = local;
            }

            passive = Evaluate(c, data, local, observed, getJoint, getGrabbed, getGrabbing, state.Tier);
        }
        else
        {
            int tick = PhysicsTick();
            if (state.LastWarmupTick != tick)
            {
                state.LastWarmupTick = tick;
                state.FullSteps++;
            }
        }

        // The tier follows the result, so the warm-up and every failed evaluation leave the
        // character at full.
        state.Tier = passive ? TierPassiveRagdoll : TierFull;
        state.LastFrame = frame;
        state.LastResult = passive;
        return passive;
    }

    /// <summary>
    /// Bit 0 is crouching and bit 1 is sprinting, so both together give 3. Values range from 0 to
    /// 3.
    /// </summary>
    private static int PoseFlags(CharacterData data)
    {
        int flags = data.isCrouching ? 1 : 0;
        if (data.isSprinting)
        {
            flags |= 2;
        }
        return flags;
    }

    /// <summary>
    /// Two independent groups: the Last* fields serve ShouldDowngrade and the Throttle* fields
    /// serve ShouldThrottleAnimation. int.MinValue means not yet seen.
    /// </summary>
    private sealed class State
    {
        internal int Tier;
        internal bool LastResult;
        internal int LastFrame = int.MinValue;
        internal int FullSteps;
        internal int LastItemId = int.MinValue;
        internal int LastPoseFlags = int.MinValue;
        internal int LastWarmupTick = int.MinValue;
        internal int ThrottleTick = int.MinValue;
        internal bool ThrottleResult;
        internal int ThrottleItemId = int.MinValue;
        internal int ThrottlePoseFlags = int.MinValue;
    }

    /// <summary>
    /// Applies only PassesFallbacks, with no warm-up and no distance test, and caches per physics
    /// tick instead of per frame. Pose flags are always 0–3, never the int.MinValue sentinel, so
    /// the first call for a character always records and returns false. Any later item or pose
    /// change does the same.
    /// </summary>
    internal static bool ShouldThrottleAnimation(Character c)
    {
        var states = _states;
        var getJoint = _grabJoint;
        var getGrabbed = _grabbedPlayer;
        var getGrabbing = _grabbingPlayer;
        if (states is null || getJoint is null || getGrabbed is null || getGrabbing is null)
        {
            return false;
        }

        if (c == null)
        {
            return false;
        }

        var data = c.data;
        var local = Character.localCharacter;
        var observed = Character.observedCharacter;
        if (observed == null)
        {
            observed = local;
        }

        if (data == null || local == null || observed == null)
        {
            return false;
        }

        var state = states.GetOrCreateValue(c);

        int itemId = data.currentItem != null ? data.currentItem.GetInstanceID() : 0;
        int poseFlags = PoseFlags(data);

        if (state.ThrottleItemId != itemId || state.ThrottlePoseFlags != poseFlags)
        {
            state.ThrottleItemId = itemId;
            state.ThrottlePoseFlags = poseFlags;
            state.ThrottleResult = false;
            state.ThrottleTick = PhysicsTick();
            return false;
        }

        int tick = PhysicsTick();
        if (state.ThrottleTick == tick)
        {
            return state.ThrottleResult;
        }

        bool eligible = PassesFallbacks(c, data, local, observed, getJoint, getGrabbed, getGrabbing);
        state.ThrottleTick = tick;
        state.ThrottleResult = eligible;
        return eligible;
    }

    /// <summary>
    /// Index of the current fixed step, constant between two physics steps, so it works as a cache
    /// key. For example, a fixed time of 0.5 with a step of 0.02 gives 25.
    /// </summary>
    internal static int PhysicsTick()
    {
        return (int)Math.Floor(Time.fixedTimeAsDouble / Time.fixedDeltaTime);
    }

    /// <summary>
    /// Scrambles the instance ID bits and clears the sign bit so the remainder lies in [0,
    /// interval). The interval must be positive, because zero throws DivideByZeroException.
    /// </summary>
    internal static int Phase(int instanceId, int interval)
    {
        uint h = unchecked((uint)instanceId);
        h = unchecked((h ^ (h >> 16)) * 0x7feb352d);
        h = unchecked((h ^ (h >> 15)) * 0x846ca68b);
        h = unchecked(h ^ (h >> 16));
        return unchecked((int)(h & 0x7fffffff)) % interval;
    }

    /// <summary>
    /// Fails closed: a failing fallback, a missing torso on either character, or a NaN distance all
    /// yield false (stay full).
    /// </summary>
    private static bool Evaluate(
        Character c,
        CharacterData data,
        Character local,
        Character viewpointCharacter,
        Func<CharacterData, UnityEngine.Object?> grabJoint,
        AccessTools.FieldRef<CharacterData, Character> grabbedPlayerRef,
        AccessTools.FieldRef<CharacterData, Character> grabbingPlayerRef,
        int tier)
    {
        if (!PassesFallbacks(c, data, local, viewpointCharacter, grabJoint, grabbedPlayerRef, grabbingPlayerRef))
        {
            return false;
        }

        if (!TryGetCenter(viewpointCharacter, out var viewpointCenter) || !TryGetCenter(c, out var center))
        {
            return false;
        }

        var distance = Vector3.Distance(viewpointCenter, center);
        if (float.IsNaN(distance))
        {
            return false;
        }

        // With distance 55, a passive character returns true (stays passive) and a full one
        // returns false.
        return tier == TierPassiveRagdoll ? distance >= ExitDistance : distance >= EnterDistance;
    }

    /// <summary>
    /// Returns true only when every check passes: the character is remote, not locally owned,
    /// player controlled, not warping, not carried, carrying or grabbed, alive, not fully passed
    /// out, not jointed, not climbing, reaching or kicking, not kinematic, has had an item attached
    /// for at least 0.5 s, has full ragdoll control, and is not the viewpoint.
    /// </summary>
    private static bool PassesFallbacks(
        Character c,
        CharacterData data,
        Character local,
        Character viewpointCharacter,
        Func<CharacterData, UnityEngine.Object?> grabJoint,
        AccessTools.FieldRef<CharacterData, Character> grabbedPlayerRef,
        AccessTools.FieldRef<CharacterData, Character> grabbingPlayerRef)
    {
        if (c == local)
        {
            return false;
        }

        var pv = c.photonView;
        // A null view or one owned by this client never qualifies, because only remote characters
        // are handled.
        if (pv == null || pv.IsMine)
        {
            return false;
        }

        if (!c.IsPlayerControlled)
        {
            return false;
        }

        if (c.warping)
        {
            return false;
        }

        if (data.carrier != null || data.carriedPlayer != null)
        {
            return false;
        }

        if (data.carrierCondor != null)
        {
            return false;
        }

        if (data.isCarried || grabbedPlayerRef(data) != null || grabbingPlayerRef(data) != null)
        {
            return false;
        }

        if (data.dead || data.fullyPassedOut)
        {
            return false;
        }

        if (grabJoint(data) != null)
        {
            return false;
        }

        if (data.isClimbing || data.isRopeClimbing || data.isVineClimbing)
        {
            return false;
        }

        if (data.currentClimbHandle != null || data.isReaching || data.isKicking)
        {
            return false;
        }

        if (data.isKinecmatic)
        {
            return false;
        }

        if (data.sinceItemAttach < ItemAttachRecencySeconds)
        {
            return false;
        }

        // Written as a negated comparison so that a NaN control value also fails.
        if (!(data.currentRagdollControll >= FullRagdollControlThreshold))
        {
            return false;
        }

        // Needed because the viewpoint can be a spectated remote character, which has already
        // passed the local and ownership checks.
        if (viewpointCharacter == c)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Takes the torso body part's world position as the centre. It fails with Vector3.zero if the
    /// refs, ragdoll, dictionary, torso or transform is missing.
    /// </summary>
    private static bool TryGetCenter(Character c, out Vector3 center)
    {
        center = Vector3.zero;
        var refs = c.refs;
        var ragdoll = refs?.ragdoll;
        if (ragdoll == null)
        {
            return false;
        }

        var dict = ragdoll.partDict;
        if (dict == null || !dict.TryGetValue(BodypartType.Torso, out var torso) || torso == null)
        {
            return false;
        }

        var t = torso.transform;
        if (t == null)
        {
            return false;
        }

        center = t.position;
        return true;
    }

    /// <summary>
    /// Checks by name and type the members this class reads, together with further Character,
    /// CharacterData, Bodypart, CharacterRagdoll and CharacterMovement members, so a mismatch
    /// surfaces during Acquire rather than in the middle of a frame.
    /// </summary>
    private static void ValidateStructure()
    {
        ScaleValidation.RequireStaticField(typeof(Character), "localCharacter", typeof(Character));
        ScaleValidation.RequireStaticProperty(typeof(Character), "observedCharacter", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
        ScaleValidation.RequireInstanceField(typeof(Character), "isBot", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(Character), "isZombie", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(Character), "isScoutmaster", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(Character), "IsPlayerControlled", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(Character), "warping", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(Character), "Center", typeof(Vector3));
        ScaleValidation.RequireInheritedInstanceProperty(typeof(Character), "photonView", typeof(PhotonView));
        ScaleValidation.RequireInstanceField(typeof(Character.CharacterRefs), "ragdoll", typeof(CharacterRagdoll));
        ScaleValidation.RequireInstanceField(typeof(CharacterRagdoll), "partDict", typeof(System.Collections.Generic.Dictionary<BodypartType, Bodypart>));
        ScaleValidation.RequireInheritedInstanceProperty(typeof(Bodypart), "transform", typeof(Transform));
        // TryGetCenter looks up BodypartType.Torso, so its absence throws here instead of silently
        // failing every lookup.
        if (!Enum.IsDefined(typeof(BodypartType), BodypartType.Torso))
        {
            throw new InvalidOperationException("BodypartType.Torso is no longer defined");
        }

        ScaleValidation.RequireInstanceField(typeof(CharacterData), "carrier", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "carriedPlayer", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "carrierCondor", typeof(Condor));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "grabbedPlayer", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "grabbingPlayer", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isCarried", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "currentClimbHandle", typeof(ClimbHandle));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isReaching", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isKicking", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "fullyPassedOut", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isClimbing", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isRopeClimbing", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isVineClimbing", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isKinecmatic", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "sinceItemAttach", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isCrouching", typeof(bool));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isSprinting", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "currentItem", typeof(Item));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "dead", typeof(bool));
        ScaleValidation.RequireInstanceProperty(typeof(CharacterData), "currentRagdollControll", typeof(float));
        ScaleValidation.RequireStaticProperty(typeof(Time), "fixedTimeAsDouble", typeof(double));
        ScaleValidation.RequireInstanceMethod(typeof(CharacterMovement), "FixedUpdate", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "Gravity", typeof(void), new[] { typeof(Vector3) }, false);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "ToggleUseGravity", typeof(void), new[] { typeof(bool) }, false);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "Drag", typeof(void), new[] { typeof(float), typeof(bool) }, false);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "ApplyForces", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceField(typeof(CharacterRagdoll), "firstFrame", typeof(bool));
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "SaveAnimationData", typeof(void), Type.EmptyTypes, true);
        ScaleValidation.RequireInstanceMethod(typeof(Bodypart), "SnapToAnim", typeof(void), Type.EmptyTypes, true);
        ScaleValidation.RequireInstanceMethod(typeof(CharacterRagdoll), "SnapToAnimation", typeof(void), Type.EmptyTypes, true);
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "targetHeadHeight", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "targetHipHeight", typeof(float));
        ScaleValidation.RequireInstanceMethod(typeof(CharacterMovement), "Stand", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceMethod(typeof(CharacterMovement), "RaycastGroundCheck", typeof(void), Type.EmptyTypes, false);
        ScaleValidation.RequireInstanceMethod(typeof(CharacterRagdoll), "SaveAdditionalTransformPositions", typeof(void), Type.EmptyTypes, false);
    }
}
