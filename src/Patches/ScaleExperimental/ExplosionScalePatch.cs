/*
 * Thins out and shrinks explosion effects before ExplosionEffect.GetPoints runs, by rewriting the
 * instance's point counts and baseScale in a Harmony prefix that always lets the original proceed.
 * Prefix first counts recent explosions near the same spot, using a 16-slot ring of positions and
 * times. It then records the new explosion and picks a cluster tier from that count. After that it
 * tightens the caps by distance from the camera or, failing that, from the local character's
 * torso. Initialize checks the members the prefix and the viewpoint lookup touch, and Reset
 * empties the ring so stale entries do not count as neighbours.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Patches.Scale;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.ScaleExperimental
{
    internal static class ExplosionScalePatch
    {
        private const string ExplosionOrbArrayTypeName = "ExplosionOrb[]";
        /// <summary>
        /// Size of the cluster ring; once it is full the oldest slot is overwritten, so at most 16
        /// recent explosions are compared against a new one.
        /// </summary>
        private const int RingCapacity = 16;

        /// <summary>
        /// Cluster tiers: one or two recent neighbours select the light tier, three or more the
        /// heavy tier. With the fixed caps of 2 and 1, the light tier leaves the counts at 2 and 1
        /// and only scales the radius by 0.85. The heavy tier drops to 1 point, no sub-points and
        /// 0.6 scale.
        /// </summary>
        private const int ClusterLightNeighbours = 1;
        private const int ClusterHeavyNeighbours = 3;
        private const int ClusterLightPointCap = 2;
        private const int ClusterLightSubPointCap = 1;
        private const int ClusterHeavyPointCap = 1;
        private const int ClusterHeavySubPointCap = 0;
        private const float ClusterLightScale = 0.85f;
        private const float ClusterHeavyScale = 0.6f;

        // Fixed point caps that do not depend on impact size.
        private const int PointCap = 2;
        private const int SubPointCap = 1;
        /// <summary>
        /// Converts baseScale into a neighbour radius: baseScale 1 gives about 6.1 units, or about
        /// 37.2 squared.
        /// </summary>
        private const float OrbRadiusPerBaseScale = 6.0962f;
        /// <summary>
        /// Ring entries older than this many seconds are ignored when counting neighbours.
        /// </summary>
        private const float ClusterWindowSeconds = 2.5f;
        /// <summary>
        /// Fallback neighbour radius, used squared (12.25) when the radius derived from baseScale
        /// is not positive or its square overflows.
        /// </summary>
        private const float ClusterRadius = 3.5f;
        /// <summary>
        /// Distance bands from the viewpoint: under 50 units keeps the caps, 50 up to 120 allows
        /// one point and no sub-points, and 120 or more allows none.
        /// </summary>
        private const float NearDistance = 50f;
        private const float FarDistance = 120f;
        /// <summary>
        /// Slots pair by index, holding the position and Time.time of each recorded explosion.
        /// Times start at negative infinity so unused slots always fail the age test.
        /// </summary>
        private static readonly Vector3[] _clusterPositions = new Vector3[RingCapacity];
        private static readonly float[] _clusterTimes = CreateEmptyTimes();
        /// <summary>
        /// Next slot Record writes; it wraps from 15 back to 0.
        /// </summary>
        private static int _clusterWriteIndex;

        /// <summary>
        /// Throws InvalidOperationException when the count fields or baseScale are no longer
        /// public, since Prefix reads and writes them directly.
        /// </summary>
        internal static void Initialize()
        {
            ResolveAndValidateTarget();

            var pointCount = ScaleValidation.RequireInstanceField(typeof(ExplosionEffect), "explosionPointCount", typeof(int));
            var subPointCount = ScaleValidation.RequireInstanceField(typeof(ExplosionEffect), "subExplosionPointCount", typeof(int));
            if (!pointCount.IsPublic || !subPointCount.IsPublic)
            {
                throw new InvalidOperationException(
                    "ExplosionEffect explosionPointCount/subExplosionPointCount are no longer public instance fields");
            }

            ScaleValidation.RequireInstanceFieldByTypeName(
                typeof(ExplosionEffect),
                "explosionPoints",
                ExplosionOrbArrayTypeName);
            ScaleValidation.RequireInstanceMethod(typeof(ExplosionEffect), "Start", typeof(void), Type.EmptyTypes);
            ScaleValidation.RequireInheritedInstanceProperty(
                typeof(ExplosionEffect),
                "transform",
                typeof(Transform));
            var baseScale = ScaleValidation.RequireInstanceField(typeof(ExplosionEffect), "baseScale", typeof(float));
            if (!baseScale.IsPublic)
            {
                throw new InvalidOperationException("ExplosionEffect.baseScale is no longer a public instance field");
            }
            ScaleValidation.RequireStaticField(typeof(MainCamera), "instance", typeof(MainCamera));
            ScaleValidation.RequireInheritedInstanceProperty(typeof(MainCamera), "transform", typeof(Transform));
            ScaleValidation.RequireStaticField(typeof(Character), "localCharacter", typeof(Character));
            ScaleValidation.RequireInstanceField(typeof(Character), "refs", typeof(Character.CharacterRefs));
            ScaleValidation.RequireInstanceProperty(typeof(Character), "Center", typeof(Vector3));
            ScaleValidation.RequireInstanceField(
                typeof(Character.CharacterRefs),
                "ragdoll",
                typeof(CharacterRagdoll));
            ScaleValidation.RequireInstanceField(
                typeof(CharacterRagdoll),
                "partDict",
                typeof(System.Collections.Generic.Dictionary<BodypartType, Bodypart>));
            ScaleValidation.RequireInheritedInstanceProperty(typeof(Bodypart), "transform", typeof(Transform));
            // The viewpoint fallback looks up the Torso key, so this enum member must exist.
            if (!Enum.IsDefined(typeof(BodypartType), BodypartType.Torso))
            {
                throw new InvalidOperationException("BodypartType.Torso is no longer defined");
            }
        }

        /// <summary>
        /// Returns the GetPoints method the prefix attaches to; Initialize also calls it so the
        /// target is checked together with the other members.
        /// </summary>
        internal static MethodInfo ResolveAndValidateTarget()
        {
            return ScaleValidation.RequireInstanceMethod(
                typeof(ExplosionEffect),
                "GetPoints",
                typeof(void),
                Type.EmptyTypes);
        }

        /// <summary>
        /// Restores the ring to its initial empty state; without this, explosions recorded earlier
        /// would still count as neighbours inside the 2.5-second window.
        /// </summary>
        internal static void Reset()
        {
            for (var i = 0; i < RingCapacity; i++)
            {
                _clusterTimes[i] = float.NegativeInfinity;
            }

            _clusterWriteIndex = 0;
        }

        /// <summary>
        /// Always returns true so GetPoints still runs, but with the counts and baseScale
        /// rewritten; the writes stay on that ExplosionEffect instance.
        /// </summary>
        internal static bool Prefix(ExplosionEffect __instance)
        {
            var originalPoints = __instance.explosionPointCount;
            var originalSubPoints = __instance.subExplosionPointCount;
            // A negative prefab count would give the Clamp further down a negative upper bound, so
            // the instance is left untouched and the case is only logged.
            if (originalPoints < 0 || originalSubPoints < 0)
            {
                RateLimitedDiagnostics.Hit("ExplosionScale.negative-prefab-count");
                return true;
            }

            var maximumPoints = PointCap;
            var maximumSubPoints = SubPointCap;
            var radiusScale = 1f;
            var baseScale = __instance.baseScale;
            var position = __instance.transform.position;
            var now = Time.time;

            // Neighbours are counted before this explosion is recorded, so it never counts itself;
            // the radius comes from baseScale before any cluster scaling.
            var neighborCount = CountClusterNeighbours(position, now, ResolveClusterRadiusSqr(baseScale));
            Record(position, now);
            // Example: four explosions at one spot within 2.5 seconds; the fourth sees three
            // neighbours and gets 1 point, 0 sub-points and 0.6 scale.
            if (neighborCount >= ClusterHeavyNeighbours)
            {
                maximumPoints = Math.Min(maximumPoints, ClusterHeavyPointCap);
                maximumSubPoints = Math.Min(maximumSubPoints, ClusterHeavySubPointCap);
                radiusScale = ClusterHeavyScale;
            }
            else if (neighborCount >= ClusterLightNeighbours)
            {
                maximumPoints = Math.Min(maximumPoints, ClusterLightPointCap);
                maximumSubPoints = Math.Min(maximumSubPoints, ClusterLightSubPointCap);
                radiusScale = ClusterLightScale;
            }

            // Without a viewpoint the distance caps are left out and only the cluster caps apply.
            if (TryGetViewpoint(out var viewpoint))
            {
                var distanceSqr = (position - viewpoint).sqrMagnitude;
                // Squared distances avoid a square root: 80 units away gives 6400, which lies
                // between 2500 and 14400, so at most one point and no sub-points.
                if (distanceSqr >= FarDistance * FarDistance)
                {
                    maximumPoints = Math.Min(maximumPoints, 0);
                    maximumSubPoints = Math.Min(maximumSubPoints, 0);
                }
                else if (distanceSqr >= NearDistance * NearDistance)
                {
                    maximumPoints = Math.Min(maximumPoints, 1);
                    maximumSubPoints = Math.Min(maximumSubPoints, 0);
                }
            }

            // The caps can only lower the prefab counts: an original of 0 stays 0, and a cap of 2
            // against an original of 1 is cut back to 1.
            maximumPoints = Mathf.Clamp(maximumPoints, 0, originalPoints);
            maximumSubPoints = Mathf.Clamp(maximumSubPoints, 0, originalSubPoints);
            // The fields are written only when a count actually changed.
            if (maximumPoints != originalPoints || maximumSubPoints != originalSubPoints)
            {
                __instance.explosionPointCount = maximumPoints;
                __instance.subExplosionPointCount = maximumSubPoints;
            }

            // Example: baseScale 2 in the heavy tier becomes 1.2. The less-than test skips zero,
            // negative and NaN scales, where multiplying would not make the value smaller.
            if (radiusScale < 1f)
            {
                var clustered = baseScale * radiusScale;
                if (clustered < baseScale)
                {
                    __instance.baseScale = clustered;
                }
            }

            return true;
        }

        /// <summary>
        /// Squares the radius derived from baseScale. A zero, negative or NaN baseScale, or a
        /// square that overflows to infinity, falls back to 12.25.
        /// </summary>
        private static float ResolveClusterRadiusSqr(float baseScale)
        {
            var orbRadius = baseScale * OrbRadiusPerBaseScale;
            var squared = orbRadius * orbRadius;
            return orbRadius > 0f && squared > 0f && !float.IsInfinity(squared)
                ? squared
                : ClusterRadius * ClusterRadius;
        }

        /// <summary>
        /// Counts ring entries within radiusSqr of position whose time lies between now minus 2.5
        /// seconds and now. Entries stamped after now are skipped, and so are the negative-infinity
        /// placeholders.
        /// </summary>
        private static int CountClusterNeighbours(Vector3 position, float now, float radiusSqr)
        {
            var count = 0;
            for (var i = 0; i < RingCapacity; i++)
            {
                var time = _clusterTimes[i];
                if (time > now || now - time > ClusterWindowSeconds)
                {
                    continue;
                }

                if ((_clusterPositions[i] - position).sqrMagnitude <= radiusSqr)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Overwrites the oldest slot and advances the cursor with wraparound.
        /// </summary>
        private static void Record(Vector3 position, float now)
        {
            var index = _clusterWriteIndex;
            _clusterPositions[index] = position;
            _clusterTimes[index] = now;
            index++;
            _clusterWriteIndex = index == RingCapacity ? 0 : index;
        }

        /// <summary>
        /// Prefers the main camera's position; otherwise it uses the local character's torso,
        /// reached through a null-checked chain of refs, ragdoll and partDict. Any exception is
        /// logged at a limited rate and treated as having no viewpoint.
        /// </summary>
        private static bool TryGetViewpoint(out Vector3 viewpoint)
        {
            viewpoint = Vector3.zero;
            try
            {
                var mainCamera = MainCamera.instance;
                if (mainCamera != null)
                {
                    var cameraTransform = mainCamera.transform;
                    if (cameraTransform != null)
                    {
                        viewpoint = cameraTransform.position;
                        return true;
                    }
                }

                var localCharacter = Character.localCharacter;
                var refs = localCharacter != null ? localCharacter.refs : null;
                var ragdoll = refs != null ? refs.ragdoll : null;
                var parts = ragdoll != null ? ragdoll.partDict : null;
                if (parts == null || !parts.TryGetValue(BodypartType.Torso, out var torso) || torso == null)
                {
                    return false;
                }

                var torsoTransform = torso.transform;
                if (torsoTransform == null)
                {
                    return false;
                }

                viewpoint = torsoTransform.position;
                return true;
            }
            catch (Exception)
            {
                RateLimitedDiagnostics.Hit("ExplosionScale.viewpoint-unavailable");
                viewpoint = Vector3.zero;
                return false;
            }
        }

        /// <summary>
        /// Fills the initial times with negative infinity, as Reset does, because a zero time would
        /// count as recent while Time.time is still below 2.5.
        /// </summary>
        private static float[] CreateEmptyTimes()
        {
            var times = new float[RingCapacity];
            for (var i = 0; i < times.Length; i++)
            {
                times[i] = float.NegativeInfinity;
            }

            return times;
        }
    }
}
