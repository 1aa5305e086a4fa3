namespace PeakSafeOptimizer.Infrastructure
{
    /// <summary>
    /// A patch module: discovered by PatchCatalog in the plug-in's own assembly,
    /// it registers one factory per PatchId it owns.
    /// </summary>
    public interface IPatchModule
    {
        void Register(PatchModuleContext context);
    }

    /// <summary>What happened to one patch in an install, toggle or uninstall.</summary>
    public enum PatchResult
    {
        Applied,
        Uninstalled,
        SkippedDisabled,
        SkippedNoDefinition,
        SkippedAlreadyInstalled,
        SkippedNotInstalled,
        SkippedStructureMismatch,
        SkippedIlMismatch,
        SkippedUncertifiedBuild,
        SkippedGroupIncomplete,
        FailedFactory,
        FailedInitialize,
        FailedResolve,
        FailedHarmonyMethod,
        FailedPatch,
        FailedUninstall
    }

    /// <summary>The report column a PatchResult falls into.</summary>
    public enum PatchOutcome
    {
        Applied,
        Skipped,
        Failed
    }

    /// <summary>How strongly a patch depends on the audited game build, weakest first.</summary>
    public enum CompatibilityLevel
    {
        Universal,
        MvidOnly,
        StrictIl
    }
}
