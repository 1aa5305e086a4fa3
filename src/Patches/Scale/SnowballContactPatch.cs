/*
 * Takes over a Snowball's collision-stay handling and its deferred contact processing while
 * CollisionCallbackReuse.Active is set, and runs the game methods only on fallback paths.
 * StayPrefix copies the touched GameObject, the collider and the first contact normal into a
 * per-snowball Snapshot, then stores the Collision as the pending contact. ProcessPrefix later
 * reads that snapshot to classify the surface, grow the ball on snowy ground, and record the
 * contact time and type. Initialize must succeed before either prefix does its own work, because
 * it resolves the private Snowball members through reflection and stores the field accessors.
 * Reset clears those accessors, after which both prefixes defer to the game code.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PeakSafeOptimizer.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakSafeOptimizer.Patches.Scale
{
    internal static class SnowballContactPatch
    {
        /// <summary>
        /// Lowercase substrings that Classify looks for in a ground renderer's material name.
        /// </summary>
        private const string SnowName = "snow";
        private const string IceName = "ice";
        /// <summary>
        /// These tags are compared exactly with CompareTag. SnowballTag also serves as the fourth
        /// expected enum member name in RequireContactTypeField.
        /// </summary>
        private const string StoneTag = "Stone1";
        private const string SnowballTag = "Snowball";

        /// <summary>
        /// Holds values copied from a Collision during StayPrefix, so ProcessPrefix reads these
        /// copies instead of the stored Collision. ProcessPrefix clears Collider, GameObject and
        /// HasNormal after use; Normal keeps its old value but is ignored until HasNormal is set
        /// again.
        /// </summary>
        private sealed class Snapshot
        {
            internal Collider Collider;
            internal GameObject GameObject;
            internal Vector3 Normal;
            /// <summary>
            /// False when the collision reported no contact points, in which case Grow skips growth
            /// instead of projecting onto a zero normal.
            /// </summary>
            internal bool HasNormal;
        }

        /// <summary>
        /// Mirrors the game's contact enum. RequireContactTypeField checks that the names and
        /// values match, so the int cast used when storing _lastContactType lands on the same
        /// member.
        /// </summary>
        private enum ContactType
        {
            Unknown, RegularGround, SnowyGround, Snowball
        }

        /// <summary>
        /// Weakly keyed by snowball, so an entry does not keep a ball alive. Initialize and Reset
        /// replace the whole table to drop every entry.
        /// </summary>
        private static ConditionalWeakTable<Snowball, Snapshot> Snapshots =
            new ConditionalWeakTable<Snowball, Snapshot>();
        /// <summary>
        /// Accessors for private Snowball members, set only by Initialize once all of them exist.
        /// While they are null, both prefixes return true and the game methods run.
        /// </summary>
        private static AccessTools.FieldRef<Snowball, Collision> _unprocessedContact;
        private static AccessTools.FieldRef<Snowball, Collider> _lastCollision;
        private static AccessTools.FieldRef<Snowball, int> _terrainLayer;
        private static AccessTools.FieldRef<Snowball, int> _characterLayer;
        private static AccessTools.FieldRef<Snowball, int> _lastContactType;
        private static AccessTools.FieldRef<Snowball, float> _timeLastCollided;
        private static AccessTools.FieldRef<Snowball, float> _timeLastTouchedScout;
        private static AccessTools.FieldRef<Snowball, Vector3?> _previousPosition;
        private static AccessTools.FieldRef<Snowball, float> _scaleRate;
        private static AccessTools.FieldRef<Snowball, float> _minimumSpeedToGrow;
        private static AccessTools.FieldRef<Snowball, ItemScaleSyncer> _scaleSyncer;
        /// <summary>
        /// Open-instance delegate to the private UpdateMass method, called after growth changes the
        /// scale.
        /// </summary>
        private static Action<Snowball> _updateMass;

        /// <summary>
        /// All member checks run before any accessor is stored, so a missing or retyped member
        /// throws while the static fields still hold their earlier values. Some checked members,
        /// such as Scale and CanGrow, are not used through accessors here, but a mismatch in them
        /// still stops Initialize.
        /// </summary>
        internal static void Initialize()
        {
            ResolveStayTarget();
            ResolveProcessTarget();

            FieldInfo unprocessed = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "_unprocessedContact", typeof(Collision));
            FieldInfo lastCollision = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "_lastCollision", typeof(Collider));
            FieldInfo terrainLayer = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "terrainLayer", typeof(int));
            FieldInfo characterLayer = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "characterLayer", typeof(int));
            // Besides returning the field, this call verifies the enum layout. It is called a
            // second time below to supply the expected ClassifyCurrentContact return type.
            FieldInfo lastType = RequireContactTypeField();
            FieldInfo lastCollided = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "_timeLastCollided", typeof(float));
            FieldInfo lastScout = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "_timeLastTouchedScout", typeof(float));
            FieldInfo previousPosition = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "_previousPosition", typeof(Vector3?));
            FieldInfo scaleRate = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "scaleRate", typeof(float));
            FieldInfo minimumSpeed = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "minimumSpeedToGrow", typeof(float));
            FieldInfo syncer = ScaleValidation.RequireInstanceField(
                typeof(Snowball), "scaleSyncer", typeof(ItemScaleSyncer));
            MethodInfo updateMass = ScaleValidation.RequireInstanceMethod(
                typeof(Snowball), "UpdateMass", typeof(void),
                Array.Empty<Type>(), requirePublic: false);
            ScaleValidation.RequireInstanceProperty(
                typeof(Snowball), "CanGrow", typeof(bool));
            ScaleValidation.RequireInstanceField(
                typeof(ItemScaleSyncer), "currentScale", typeof(float));
            ScaleValidation.RequireInstanceField(typeof(Item), "rig", typeof(Rigidbody));
            ScaleValidation.RequireInstanceField(
                typeof(ItemComponent), "item", typeof(Item));
            ScaleValidation.RequireInstanceMethod(typeof(Snowball), "Scale",
                typeof(void), new[] { typeof(float) }, requirePublic: false);
            // ClassifyCurrentContact must return exactly the game's contact enum type.
            ScaleValidation.RequireInstanceMethod(
                typeof(Snowball), "ClassifyCurrentContact",
                RequireContactTypeField().FieldType,
                Array.Empty<Type>(), requirePublic: false);
            ScaleValidation.RequireInstanceMethod(typeof(Item), "SetKinematic",
                typeof(void), new[] { typeof(bool) }, requirePublic: true);

            AccessTools.FieldRef<Snowball, Collision> unprocessedRef =
                AccessTools.FieldRefAccess<Snowball, Collision>(unprocessed);
            AccessTools.FieldRef<Snowball, Collider> collisionRef =
                AccessTools.FieldRefAccess<Snowball, Collider>(lastCollision);
            AccessTools.FieldRef<Snowball, int> terrainRef =
                AccessTools.FieldRefAccess<Snowball, int>(terrainLayer);
            AccessTools.FieldRef<Snowball, int> characterRef =
                AccessTools.FieldRefAccess<Snowball, int>(characterLayer);
            AccessTools.FieldRef<Snowball, int> typeRef =
                AccessTools.FieldRefAccess<Snowball, int>(lastType);
            AccessTools.FieldRef<Snowball, float> collidedRef =
                AccessTools.FieldRefAccess<Snowball, float>(lastCollided);
            AccessTools.FieldRef<Snowball, float> scoutRef =
                AccessTools.FieldRefAccess<Snowball, float>(lastScout);
            AccessTools.FieldRef<Snowball, Vector3?> positionRef =
                AccessTools.FieldRefAccess<Snowball, Vector3?>(previousPosition);
            AccessTools.FieldRef<Snowball, float> rateRef =
                AccessTools.FieldRefAccess<Snowball, float>(scaleRate);
            AccessTools.FieldRef<Snowball, float> speedRef =
                AccessTools.FieldRefAccess<Snowball, float>(minimumSpeed);
            AccessTools.FieldRef<Snowball, ItemScaleSyncer> syncerRef =
                AccessTools.FieldRefAccess<Snowball, ItemScaleSyncer>(syncer);
            Action<Snowball> invokeUpdate =
                (Action<Snowball>)updateMass.CreateDelegate(typeof(Action<Snowball>));
            // All-or-nothing: if any accessor or the delegate failed to build, none of them is
            // assigned.
            if (unprocessedRef == null || collisionRef == null || terrainRef == null ||
                characterRef == null || typeRef == null || collidedRef == null ||
                scoutRef == null || positionRef == null || rateRef == null ||
                speedRef == null || syncerRef == null || invokeUpdate == null)
                throw new InvalidOperationException("SnowballContact accessor creation failed");

            _unprocessedContact = unprocessedRef;
            _lastCollision = collisionRef;
            _terrainLayer = terrainRef;
            _characterLayer = characterRef;
            _lastContactType = typeRef;
            _timeLastCollided = collidedRef;
            _timeLastTouchedScout = scoutRef;
            _previousPosition = positionRef;
            _scaleRate = rateRef;
            _minimumSpeedToGrow = speedRef;
            _scaleSyncer = syncerRef;
            _updateMass = invokeUpdate;
            // A fresh table discards snapshots taken before reinitialization.
            Snapshots = new ConditionalWeakTable<Snowball, Snapshot>();
        }

        /// <summary>
        /// Looks up OnCollisionStay(Collision), returning void, through ScaleValidation. Initialize
        /// calls it so the target check runs together with the other member checks.
        /// </summary>
        internal static MethodInfo ResolveStayTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(Snowball), "OnCollisionStay", typeof(void),
                new[] { typeof(Collision) }, requirePublic: false);
        }

        internal static MethodInfo ResolveProcessTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(Snowball), "ProcessLastCollision", typeof(void),
                Array.Empty<Type>(), requirePublic: false);
        }

        /// <summary>
        /// Nulls every accessor, which makes both prefixes return true and let the game methods
        /// run, and discards all snapshots.
        /// </summary>
        internal static void Reset()
        {
            _unprocessedContact = null;
            _lastCollision = null;
            _terrainLayer = null;
            _characterLayer = null;
            _lastContactType = null;
            _timeLastCollided = null;
            _timeLastTouchedScout = null;
            _previousPosition = null;
            _scaleRate = null;
            _minimumSpeedToGrow = null;
            _scaleSyncer = null;
            _updateMass = null;
            Snapshots = new ConditionalWeakTable<Snowball, Snapshot>();
        }

        /// <summary>
        /// Returning false skips the game's OnCollisionStay and returning true lets it run.
        /// Contacts that are not on the character layer are recorded for later processing.
        /// Character contacts set the scout-touch time and make the item non-kinematic right away.
        /// </summary>
        internal static bool StayPrefix(Snowball __instance, Collision other)
        {
            if (!CollisionCallbackReuse.Active) return true;
            if (_characterLayer == null || _unprocessedContact == null ||
                _timeLastTouchedScout == null || __instance == null || other == null)
                return true;

            GameObject gameObject;
            // Reading gameObject can throw. Such a contact is handed to the game method and
            // counted under a rate-limited diagnostic key.
            try { gameObject = other.gameObject; }
            catch (Exception)
            {
                RateLimitedDiagnostics.Hit(
                    "SnowballContactSnapshot.gameObject-unavailable");
                return true;
            }
            if (gameObject == null) return true;
            // Every contact not on the character layer becomes the pending contact, terrain and
            // other snowballs included. Only the latest stay callback before processing is kept,
            // because each callback overwrites the snapshot and _unprocessedContact.
            if (gameObject.layer != _characterLayer(__instance))
            {
                Snapshot snapshot = Snapshots.GetOrCreateValue(__instance);
                snapshot.GameObject = gameObject;
                snapshot.Collider = other.collider;
                // Only the first contact point's normal is kept; Grow uses it as the surface
                // plane.
                if (other.contactCount > 0)
                {
                    snapshot.Normal = other.GetContact(0).normal;
                    snapshot.HasNormal = true;
                }
                else
                {
                    snapshot.Normal = Vector3.zero;
                    snapshot.HasNormal = false;
                }
                // ProcessPrefix treats a non-null pending contact as the signal that a snapshot is
                // ready.
                _unprocessedContact(__instance) = other;
                return false;
            }

            // Without its item the snowball cannot be made non-kinematic, so the game method
            // handles this contact.
            Item item = __instance.item;
            if (item == null)
            {
                RateLimitedDiagnostics.Hit("SnowballContactSnapshot.item-unavailable");
                return true;
            }

            _timeLastTouchedScout(__instance) = Time.time;
            item.SetKinematic(false);
            return false;
        }

        /// <summary>
        /// Consumes the contact that StayPrefix recorded. It sets the last collider, classifies the
        /// snapshot and grows the ball on snowy ground when it moves fast enough, then stamps the
        /// time and contact type and clears the pending state. When reuse is inactive, the snapshot
        /// is dropped and the game method runs on its own data.
        /// </summary>
        internal static bool ProcessPrefix(Snowball __instance)
        {
            if (!CollisionCallbackReuse.Active)
            {
                if (__instance != null) Snapshots.Remove(__instance);
                return true;
            }
            if (_unprocessedContact == null || _lastCollision == null ||
                _lastContactType == null || _timeLastCollided == null ||
                _previousPosition == null || __instance == null) return true;

            Collision unprocessed = _unprocessedContact(__instance);
            // With nothing pending, the game method is skipped and no state changes.
            if (unprocessed == null) return false;
            Snapshot snapshot;
            // A pending contact with no usable snapshot falls back to the game method.
            if (!Snapshots.TryGetValue(__instance, out snapshot) ||
                snapshot == null || snapshot.GameObject == null)
            {
                RateLimitedDiagnostics.Hit("SnowballContactConsume.snapshot-unavailable");
                return true;
            }

            _lastCollision(__instance) = snapshot.Collider;
            ContactType type = Classify(__instance, snapshot);
            // The previous position is refreshed only on snowy contacts, so the next growth
            // measures movement since the last snowy contact. A ball too slow to grow still moves
            // this reference point.
            if (type == ContactType.SnowyGround)
            {
                if (CanGrow(__instance)) Grow(__instance, snapshot);
                _previousPosition(__instance) = __instance.transform.position;
            }

            _timeLastCollided(__instance) = Time.time;
            _lastContactType(__instance) = (int)type;
            _unprocessedContact(__instance) = null;
            // Clearing the references stops the snapshot from holding the GameObject and collider
            // until the next contact.
            snapshot.Collider = null;
            snapshot.GameObject = null;
            snapshot.HasNormal = false;
            return false;
        }

        /// <summary>
        /// Growth happens only when the item's rigidbody speed is strictly greater than
        /// minimumSpeedToGrow. A missing item or rigidbody means no growth.
        /// </summary>
        private static bool CanGrow(Snowball instance)
        {
            Rigidbody rig = instance.item != null ? instance.item.rig : null;
            return rig != null &&
                rig.linearVelocity.magnitude > _minimumSpeedToGrow(instance);
        }

        /// <summary>
        /// The distance moved since the last snowy contact is projected onto the contact plane, so
        /// motion along the normal adds nothing. The step is scaleRate times that distance, clamped
        /// to the range 0 to 0.1, then divided by the current scale. Example: scaleRate 0.5 and 0.1
        /// units moved give a step of 0.05, so a scale of 2 becomes 2.025. The first snowy contact
        /// only sets the reference position.
        /// </summary>
        private static void Grow(Snowball instance, Snapshot snapshot)
        {
            Vector3? previousPosition = _previousPosition(instance);
            if (!previousPosition.HasValue) return;
            if (!snapshot.HasNormal)
            {
                RateLimitedDiagnostics.Hit("SnowballContactConsume.no-contact-point");
                return;
            }

            ItemScaleSyncer syncer = _scaleSyncer(instance);
            if (syncer == null) return;
            Vector3 motion = instance.transform.position - previousPosition.Value;
            motion = Vector3.ProjectOnPlane(motion, snapshot.Normal);
            float grow = Mathf.Clamp(
                _scaleRate(instance) * motion.magnitude, 0f, 0.1f);
            // Because the step is divided by the current scale, each step gets smaller as the ball
            // grows.
            syncer.currentScale += grow / syncer.currentScale;
            _updateMass(instance);
        }

        /// <summary>
        /// Objects on the terrain layer or tagged Stone1 that have a Renderer count as snowy when
        /// the lowercased shared material name contains "ice" or "snow", and as regular ground
        /// otherwise. Ground without a Renderer, and anything else, counts as Snowball if tagged
        /// Snowball and as Unknown otherwise.
        /// </summary>
        private static ContactType Classify(Snowball instance, Snapshot snapshot)
        {
            GameObject gameObject = snapshot.GameObject;
            if (gameObject.layer == _terrainLayer(instance) ||
                gameObject.CompareTag(StoneTag))
            {
                Renderer renderer;
                if (gameObject.TryGetComponent(out renderer))
                {
                    string material = renderer.sharedMaterial.name.ToLowerInvariant();
                    return material.Contains(IceName) || material.Contains(SnowName)
                        ? ContactType.SnowyGround : ContactType.RegularGround;
                }
            }
            return gameObject.CompareTag(SnowballTag)
                ? ContactType.Snowball : ContactType.Unknown;
        }

        /// <summary>
        /// Finds the private _lastContactType field declared on Snowball and checks that its type
        /// is an int-backed enum. In value order, its names must be Unknown, RegularGround,
        /// SnowyGround and Snowball, with values 0 to 3, matching ContactType. Any difference
        /// throws, so a changed game enum stops Initialize instead of being misread through the int
        /// accessor.
        /// </summary>
        private static FieldInfo RequireContactTypeField()
        {
            FieldInfo field = typeof(Snowball).GetField(
                "_lastContactType",
                BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) throw new MissingFieldException(
                typeof(Snowball).FullName, "_lastContactType");
            Type enumType = field.FieldType;
            if (!enumType.IsEnum ||
                Enum.GetUnderlyingType(enumType) != typeof(int))
                throw new InvalidOperationException(
                    "Snowball._lastContactType is not an int-backed enum");
            string[] expected = { "Unknown", "RegularGround", "SnowyGround", SnowballTag };
            string[] actual = Enum.GetNames(enumType);
            if (actual.Length != expected.Length)
                throw new InvalidOperationException("Snowball ContactType member count changed");
            for (int index = 0; index < expected.Length; index++)
            {
                if (!String.Equals(actual[index], expected[index], StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Snowball ContactType." + expected[index] + " moved");
                int value = (int)Enum.Parse(enumType, expected[index]);
                if (value != index) throw new InvalidOperationException(
                    "Snowball ContactType." + expected[index] + " changed value");
            }
            return field;
        }
    }
}
