namespace PeakSafeOptimizer.Config;

/// <summary>
/// Every patch the plug-in knows. Declaration order is report order.
/// HeatEmissionScan is named by the compatibility policy but has no module,
/// so it has no switch and reports "no definition registered".
/// </summary>
public enum PatchId
{
    RunBasedValues,
    Parachute,
    BinocularSunGuard,
    ItemOptimizerDeregisterGuard,
    EmoteWheelGuard,
    IKItemGuard,
    RopeSegmentGuard,
    AnimatedMouthMaterial,
    BarAfflictionLayout,
    BodypartDragIdentity,
    BodypartMovementForceIdentity,
    CampfireProtectionMerge,
    CollisionCharacterLookup,
    CollisionContactsNoAlloc,
    IsLookedAtScan,
    ItemAudioManagerHash,
    ItemCollisionMode,
    LightVolumeSampleCache,
    PlayerNameUiWrites,
    SnowballContactSnapshot,
    SnowballContactConsume,
    ZombieScanRange,
    ZombieSpawnScanRange,
    RemoteRagdollLodAnimate,
    RemoteRagdollLodAnimator,
    RemoteRagdollLodMovementForce,
    RemoteRagdollLodPhysics,
    RemoteClusterAnimationThrottle,
    ExplosionScale,
    SleepingZombieScan,
    WeightRefreshCoalescing,
    Campfire,
    HeatEmissionScan
}
