/*
 * Replaces CharacterMovement.OnCollision with a Harmony prefix that repeats its ground-sample
 * logic but reads the first contact only once. Initialize checks each member the prefix touches,
 * then binds the private ones into a field ref and open-instance delegates. These are stored in
 * the static fields only after every binding succeeds, and Reset clears them again. The prefix
 * returns true, so the original runs, when an accessor is unbound or the collision has no usable
 * contact, character or collider, and records a diagnostics hit for each case. Otherwise it
 * returns false and the original is skipped.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale;

/// <summary>
/// CharacterMovement.OnCollision runs from every body part's collision enter and stay and
/// reads collision.contacts, a new array on each read, up to six times. The prefix does the
/// same work reading the first contact once through collision.GetContact(0) and skips the
/// original. No contact point, or an unavailable member, lets the original run.
/// </summary>
internal static class CollisionContactsNoAllocPatch
{
    /// <summary>
    /// Open-instance delegate shapes: the first parameter receives the CharacterMovement, so one
    /// delegate serves every instance without a per-object bind.
    /// </summary>
    private delegate bool RigidbodyPredicate(CharacterMovement instance, Rigidbody rig);
    private delegate bool MovementCheck(CharacterMovement instance);
    private delegate bool AnglePredicate(CharacterMovement instance, float angle);
    private delegate void SampleAction(CharacterMovement instance, PlayerGroundSample sample);

    /// <summary>
    /// Null until Initialize finishes and again after Reset; the prefix treats any null here as a
    /// reason to fall back to the original.
    /// </summary>
    private static AccessTools.FieldRef<CharacterMovement, Character>? _character;
    private static RigidbodyPredicate? _standableRig;
    private static MovementCheck? _doGroundChecks;
    private static AnglePredicate? _acceptableAngle;
    private static SampleAction? _addGroundSample;
    private static SampleAction? _addGroundSampleAll;

    /// <summary>
    /// The fields are assigned only at the end, so an exception from any earlier check or binding
    /// leaves them as they were.
    /// </summary>
    internal static void Initialize()
    {
        ResolveAndValidateTarget();
        Type movement = typeof(CharacterMovement);
        var characterField = ScaleValidation.RequireInstanceField(movement, "character", typeof(Character));
        // StandOnPlayer is checked but not bound, because the prefix calls it directly as a public
        // method.
        ScaleValidation.RequireInstanceMethod(movement, "StandOnPlayer", typeof(bool), new[] { typeof(Collision) }, true);
        var standableRig = ScaleValidation.RequireInstanceMethod(
            movement, "StandableRig", typeof(bool), new[] { typeof(Rigidbody) });
        var doGroundChecks = ScaleValidation.RequireInstanceMethod(movement, "DoGroundChecks", typeof(bool), Type.EmptyTypes);
        var acceptableAngle = ScaleValidation.RequireInstanceMethod(
            movement, "AcceptableAngle", typeof(bool), new[] { typeof(float) });
        var addGroundSample = ScaleValidation.RequireInstanceMethod(
            movement, "AddGroundSample", typeof(void), new[] { typeof(PlayerGroundSample) });
        var addGroundSampleAll = ScaleValidation.RequireInstanceMethod(
            movement, "AddGroundSample_All", typeof(void), new[] { typeof(PlayerGroundSample) });
        // The prefix builds PlayerGroundSample(point, normal), so a missing two-Vector3
        // constructor has to fail here rather than inside a physics callback.
        if (typeof(PlayerGroundSample).GetConstructor(new[] { typeof(Vector3), typeof(Vector3) }) is null)
        {
            throw new MissingMethodException(typeof(PlayerGroundSample).FullName, ".ctor(Vector3, Vector3)");
        }

        // The members the prefix uses directly on CollisionModifier, Collision and ContactPoint
        // are checked up front so that a changed build is caught during setup.
        ScaleValidation.RequireInstanceField(typeof(CollisionModifier), "standable", typeof(bool));
        ScaleValidation.RequireInstanceMethod(typeof(CollisionModifier), "Collide", typeof(void),
            new[] { typeof(Character), typeof(ContactPoint), typeof(Collision), typeof(Bodypart) }, true);
        ScaleValidation.RequireInstanceMethod(typeof(CollisionModifier), "CanStand", typeof(bool),
            new[] { typeof(Character) }, true);
        ScaleValidation.RequireInstanceProperty(typeof(Collision), "contactCount", typeof(int));
        ScaleValidation.RequireInstanceProperty(typeof(Collision), "collider", typeof(Collider));
        ScaleValidation.RequireInstanceProperty(typeof(Collision), "rigidbody", typeof(Rigidbody));
        ScaleValidation.RequireInstanceMethod(typeof(Collision), "GetContact", typeof(ContactPoint), new[] { typeof(int) }, true);
        ScaleValidation.RequireInstanceProperty(typeof(ContactPoint), "point", typeof(Vector3));
        ScaleValidation.RequireInstanceProperty(typeof(ContactPoint), "normal", typeof(Vector3));

        var characterRef = AccessTools.FieldRefAccess<CharacterMovement, Character>(characterField);
        var standableRigCheck = AccessTools.MethodDelegate<RigidbodyPredicate>(standableRig, null, true, null);
        var doGroundChecksCheck = AccessTools.MethodDelegate<MovementCheck>(doGroundChecks, null, true, null);
        var acceptableAngleCheck = AccessTools.MethodDelegate<AnglePredicate>(acceptableAngle, null, true, null);
        var addSample = AccessTools.MethodDelegate<SampleAction>(addGroundSample, null, true, null);
        var addSampleAll = AccessTools.MethodDelegate<SampleAction>(addGroundSampleAll, null, true, null);
        // Binding can yield null, so a null result is turned into an exception that keeps every
        // field unbound.
        if (characterRef is null || standableRigCheck is null || doGroundChecksCheck is null
            || acceptableAngleCheck is null || addSample is null || addSampleAll is null)
        {
            throw new InvalidOperationException("CollisionContactsNoAlloc delegate binding failed");
        }

        _character = characterRef;
        _standableRig = standableRigCheck;
        _doGroundChecks = doGroundChecksCheck;
        _acceptableAngle = acceptableAngleCheck;
        _addGroundSample = addSample;
        _addGroundSampleAll = addSampleAll;
    }

    /// <summary>
    /// Also used as the patch target; the prefix leaves out the collisionEnter parameter because
    /// this logic never reads it.
    /// </summary>
    internal static MethodInfo ResolveAndValidateTarget() => ScaleValidation.RequireInstanceMethod(
        typeof(CharacterMovement),
        "OnCollision",
        typeof(void),
        new[] { typeof(Collision), typeof(bool), typeof(Bodypart) });

    internal static void Reset()
    {
        _character = null;
        _standableRig = null;
        _doGroundChecks = null;
        _acceptableAngle = null;
        _addGroundSample = null;
        _addGroundSampleAll = null;
    }

    /// <summary>
    /// Harmony prefix contract: returning true runs the original OnCollision, and returning false
    /// skips it.
    /// </summary>
    internal static bool Prefix(CharacterMovement __instance, Collision collision, Bodypart bodypart)
    {
        // Each field is copied to a local so the null check and the later calls see the same
        // delegate even if Reset runs meanwhile.
        var characterAccessor = _character;
        var standableRig = _standableRig;
        var doGroundChecks = _doGroundChecks;
        var acceptableAngle = _acceptableAngle;
        var addGroundSample = _addGroundSample;
        var addGroundSampleAll = _addGroundSampleAll;
        if (characterAccessor is null || standableRig is null || doGroundChecks is null || acceptableAngle is null
            || addGroundSample is null || addGroundSampleAll is null)
        {
            RateLimitedDiagnostics.Hit("CollisionContactsNoAlloc.accessors-unavailable");
            return true;
        }

        // With no contact, GetContact(0) has nothing to read, so the case is left to the original.
        if (collision is null || collision.contactCount == 0)
        {
            RateLimitedDiagnostics.Hit("CollisionContactsNoAlloc.no-contact-point");
            return true;
        }

        // Unity's == treats a destroyed Character or Collider as null, so both live and destroyed
        // missing objects fall back.
        var character = characterAccessor(__instance);
        var collider = collision.collider;
        if (character == null || collider == null)
        {
            RateLimitedDiagnostics.Hit("CollisionContactsNoAlloc.character-or-collider-null");
            return true;
        }

        // The one contact read that replaces every collision.contacts[0].
        ContactPoint contact = collision.GetContact(0);
        // This matches the original's order: the modifier's Collide gets the same contact first,
        // and a non-standable result ends the call without adding any sample.
        var modifier = collider.GetComponent<CollisionModifier>();
        if (modifier != null)
        {
            modifier.Collide(character, contact, collision, bodypart);
            if (!modifier.standable || !modifier.CanStand(character))
            {
                return false;
            }
        }

        // StandOnPlayer can write state (such as the last player stood on), so it is called
        // exactly once, before the rigidbody check.
        bool standOnPlayer = __instance.StandOnPlayer(collision);
        if (!standOnPlayer && !standableRig(__instance, collision.rigidbody))
        {
            return false;
        }

        if (!doGroundChecks(__instance))
        {
            return false;
        }

        // The sample is built once and added to both lists. Vector3.Angle gives degrees from up: a
        // flat floor with normal (0,1,0) gives 0, and a wall gives 90. A rejected angle still
        // lands in the all-samples list.
        var sample = new PlayerGroundSample(contact.point, contact.normal);
        if (acceptableAngle(__instance, Vector3.Angle(Vector3.up, contact.normal)) || standOnPlayer)
        {
            addGroundSample(__instance, sample);
        }

        addGroundSampleAll(__instance, sample);
        // The original is skipped even when no ground sample was accepted, because every branch it
        // would take has already run here.
        return false;
    }
}
