/*
 * Collects the per-patch result rows and module discovery failures produced by one install, toggle
 * or uninstall call, and turns them into prefixed log lines. Each row maps its detailed result
 * onto one of three outcomes (applied, skipped, failed), and those outcomes drive both the totals
 * and the report sections. Rows keep the order the installer adds them, except that Replace
 * rewrites an existing row in place so a rollback keeps the member's original position. The report
 * lists applied rows, then skipped and removed rows, then failed rows, then module failures, with
 * each section in insertion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeakSafeOptimizer.Infrastructure
{
    public sealed class PatchStatusEntry
    {
        public PatchStatusEntry(string name, bool enabled, PatchResult result, string reason, CompatibilityLevel? compatibility = null)
        {
            Name = name;
            Enabled = enabled;
            Result = result;
            Reason = reason;
            Compatibility = compatibility;
        }

        public string Name { get; }
        public bool Enabled { get; }
        public PatchResult Result { get; }
        public string Reason { get; }
        public CompatibilityLevel? Compatibility { get; }
        /// <summary>
        /// Outcome is derived from Result on every read rather than stored, so it cannot disagree
        /// with Result.
        /// </summary>
        public PatchOutcome Outcome { get { return Classify(Result); } }

        private static PatchOutcome Classify(PatchResult result)
        {
            switch (result)
            {
                case PatchResult.Applied: return PatchOutcome.Applied;
                // Uninstalled is counted as Skipped for the totals; FormatReport prints it under
                // the "removed" label instead of "skipped".
                case PatchResult.Uninstalled:
                case PatchResult.SkippedDisabled:
                case PatchResult.SkippedNoDefinition:
                case PatchResult.SkippedAlreadyInstalled:
                case PatchResult.SkippedNotInstalled:
                case PatchResult.SkippedStructureMismatch:
                case PatchResult.SkippedIlMismatch:
                case PatchResult.SkippedUncertifiedBuild:
                case PatchResult.SkippedGroupIncomplete:
                    return PatchOutcome.Skipped;
                case PatchResult.FailedFactory:
                case PatchResult.FailedInitialize:
                case PatchResult.FailedResolve:
                case PatchResult.FailedHarmonyMethod:
                case PatchResult.FailedPatch:
                case PatchResult.FailedUninstall:
                    return PatchOutcome.Failed;
                // Any value not listed above falls to the default and counts as Failed, so an
                // unrecognized result never raises the applied or skipped totals.
                default: return PatchOutcome.Failed;
            }
        }
    }

    public sealed class PatchStatus
    {
        internal const string LogPrefix = Plugin.PluginName;

        private readonly List<PatchStatusEntry> _entries = new List<PatchStatusEntry>();
        private readonly List<ModuleDiscoveryFailure> _moduleFailures = new List<ModuleDiscoveryFailure>();

        /// <summary>
        /// "unknown" survives only when nothing sets the mode; the installer's NewStatus sets it
        /// from the fingerprint on every status it creates.
        /// </summary>
        public string CompatibilityMode { get; internal set; } = "unknown";
        public IReadOnlyList<PatchStatusEntry> Entries { get { return _entries; } }
        public BuildFingerprint Fingerprint { get; internal set; }

        internal void Add(PatchStatusEntry entry) { _entries.Add(entry); }

        /// <summary>
        /// Rewrites the first entry for a name in place, so a group rollback can show
        /// a withdrawn member as withdrawn instead of applied. Falls back to
        /// appending when no earlier row exists.
        /// </summary>
        internal void Replace(string name, PatchStatusEntry entry)
        {
            // Names are matched ordinally and case-sensitively, and only the first matching row is
            // rewritten. Example: [A Applied, B Failed] with Replace("A", withdrawn) becomes [A
            // withdrawn, B Failed]; Replace("C", x) appends C at the end.
            for (var i = 0; i < _entries.Count; i++)
            {
                if (!string.Equals(_entries[i].Name, name, StringComparison.Ordinal)) continue;
                _entries[i] = entry;
                return;
            }

            _entries.Add(entry);
        }

        internal void AddModuleFailure(ModuleDiscoveryFailure failure) { _moduleFailures.Add(failure); }

        /// <summary>
        /// Each count rescans every entry; FormatReport reads them once into locals so the totals
        /// and guarantee lines agree.
        /// </summary>
        public int AppliedCount { get { return _entries.Count(x => x.Outcome == PatchOutcome.Applied); } }
        public int SkippedCount { get { return _entries.Count(x => x.Outcome == PatchOutcome.Skipped); } }
        public int FailedCount { get { return _entries.Count(x => x.Outcome == PatchOutcome.Failed); } }

        /// <summary>
        /// Per-patch report lines: build fingerprint, totals, and every applied,
        /// skipped and failed patch with its reason.
        /// </summary>
        public IReadOnlyList<string> FormatReport()
        {
            // These totals count rows, not distinct patches: a name with two rows is counted twice
            // in "registered". Uninstall rows carry enabled=false, so an uninstall report can show
            // enabled=0.
            var enabledCount = _entries.Count(x => x.Enabled);
            var applied = AppliedCount;
            var skipped = SkippedCount;
            var failed = FailedCount;

            var lines = new List<string>
            {
                Line("report begin (per-patch compatibility gating)"),
                Line(Fingerprint != null
                    ? "build: MVID=" + Fingerprint.ActualMvid + " expected=" + BuildFingerprint.CurrentAssemblyCSharpMvid + " " +
                      "certified=" + Fingerprint.IsCurrent + " SHA256=" + Fingerprint.Sha256
                    : "build: fingerprint unavailable"),
                Line("compatibility mode: " + CompatibilityMode),
                Line(string.Equals(CompatibilityMode, "certified", StringComparison.Ordinal)
                    ? "mode meaning: MVID matches the audited build; patch validation still runs and is still authoritative."
                    : "mode meaning: MVID is unknown (game update or different build). Every patch still validates and installs on its " +
                      "own assertions; the Fingerprint and StrictIl lines below are the ones worth re-reading against a fresh decompile.")
            };
            lines.Add(Line("totals: registered=" + _entries.Count + ", enabled=" + enabledCount +
                ", applied=" + applied + ", " +
                "skipped=" + skipped + ", failed=" + failed + ", module-failures=" + _moduleFailures.Count));

            foreach (var entry in _entries.Where(x => x.Outcome == PatchOutcome.Applied))
                lines.Add(Line("applied  : " + entry.Name + " [" + Describe(entry.Compatibility) + "] " + entry.Reason));
            foreach (var entry in _entries.Where(x => x.Outcome == PatchOutcome.Skipped))
            {
                // The labels are padded to the same width so the name column lines up across the
                // applied, removed, skipped and failed lines.
                var kind = entry.Result == PatchResult.Uninstalled ? "removed  " : "skipped  ";
                lines.Add(Line(kind + ": " + entry.Name + " [" + Describe(entry.Compatibility) + "] " + entry.Result + ": " + entry.Reason));
            }
            foreach (var entry in _entries.Where(x => x.Outcome == PatchOutcome.Failed))
                lines.Add(Line("failed   : " + entry.Name + " [" + Describe(entry.Compatibility) + "] " + entry.Result + ": " + entry.Reason));

            // Module failures come from catalog discovery, not from patches, so they are listed
            // after every patch row and counted only under module-failures.
            foreach (var failure in _moduleFailures)
                lines.Add(Line("module   : " + failure.Module + " Failed: " + failure.Reason));

            lines.Add(Line("guarantee: no patch was installed without passing its own compatibility check " +
                "(Initialize structural/IL validation + target resolution + Harmony patch). " +
                skipped + " skipped, " + failed + " failed, " + applied + " live."));
            lines.Add(Line("report end"));
            return lines;
        }

        private static string Line(string body)
        {
            // Every report line starts with the plugin name and " | ", which keeps the lines
            // together when searching a shared log.
            return LogPrefix + " | " + body;
        }

        private static string Describe(CompatibilityLevel? level)
        {
            return level.HasValue ? level.Value.ToString() : "n/a";
        }
    }
}
