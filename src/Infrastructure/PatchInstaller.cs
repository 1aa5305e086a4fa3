using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PeakSafeOptimizer.Config;

namespace PeakSafeOptimizer.Infrastructure
{
    /// <summary>
    /// Installs patch definitions with explicit per-patch compatibility behavior.
    ///
    /// - Unknown MVID:  still installs, but every patch re-validates its own structure,
    ///   IL pattern, and target resolution. Anything that fails is skipped or failed with a
    ///   reason carrying the exception type and message; anything that succeeds is
    ///   Applied. Logged as compatibility=structural-validation (the game can update).
    /// - Current MVID:  identical validation, compatibility=certified. Certification is
    ///   a confidence marker, not a substitute for validation.
    ///
    /// Patches can also be enabled or disabled at runtime through Toggle.
    /// </summary>
    public sealed class PatchInstaller
    {
        private const string CertifiedMode = "certified";
        private const string StructuralMode = "structural-validation";

        private readonly Harmony _harmony;
        private readonly BuildFingerprint _fingerprint;
        private readonly ManualLogSource _log;
        // Factories from the patch catalog, set by Install.
        private Dictionary<PatchId, Func<PatchDefinition>> _factories;
        // Resolves a configured id to its instance group.
        private Func<PatchId, IReadOnlyList<PatchId>> _groupResolver;

        private readonly Dictionary<PatchId, InstalledPatch> _installed = new Dictionary<PatchId, InstalledPatch>();

        public PatchInstaller(Harmony harmony, BuildFingerprint fingerprint, ManualLogSource log)
        {
            _harmony = harmony;
            _fingerprint = fingerprint;
            _log = log;
        }

        /// <summary>
        /// Registers an instance-group resolver. Optional:
        /// without one nothing is promoted and group behavior is exactly single-patch.
        /// </summary>
        public void SetGroupResolver(Func<PatchId, IReadOnlyList<PatchId>> resolver)
        {
            _groupResolver = resolver;
        }

        public string CompatibilityMode
        {
            get { return (_fingerprint != null && _fingerprint.IsCurrent) ? CertifiedMode : StructuralMode; }
        }

        public PatchStatus Install(PatchCatalogSnapshot catalog)
        {
            // The factory map is rebuilt on every Install and replaces the previous one, so Toggle
            // only sees ids from the latest catalog. Null factories are left out, which later
            // shows up as SkippedNoDefinition.
            var registry = new Dictionary<PatchId, Func<PatchDefinition>>();
            foreach (var reg in catalog.Registrations)
            {
                if (reg.Factory != null) registry[reg.Id] = reg.Factory; // later registrations win
            }

            _factories = registry;
            var status = NewStatus();

            // Module-discovery failures are recorded first in the report.
            foreach (var failure in catalog.Failures) status.AddModuleFailure(failure);

            // Registration order = report order. An instance group (ResolveGroup)
            // installs its members together; every member of a group is handled once.
            var handled = new HashSet<PatchId>();
            foreach (var reg in catalog.Registrations)
            {
                // An id registered twice, or already covered by an earlier group, is passed over
                // without a second report row.
                if (handled.Contains(reg.Id)) continue;
                // A disabled registration marks only its own id as handled and never resolves its
                // group.
                if (!reg.Enabled)
                {
                    handled.Add(reg.Id);
                    status.Add(new PatchStatusEntry(reg.Id.ToString(), enabled: false,
                        result: PatchResult.SkippedDisabled, reason: "disabled by configuration"));
                    continue;
                }

                var group = ResolveGroup(reg.Id);
                // Every member is marked handled before installing, so a sibling's later
                // registration never retries a group that failed. For example, with group {A, B}
                // registered as A then B, B's row is always skipped.
                for (var i = 0; i < group.Count; i++) handled.Add(group[i]);
                InstallGroup(group, status);
            }

            return status;
        }

        public bool IsInstalled(PatchId id)
        {
            InstalledPatch installed;
            // A record waiting on a Reset retry, or kept only to detach a half-applied Patch, is
            // present but not live. It reads as not installed here; IsRecorded includes it.
            return _installed.TryGetValue(id, out installed) && !installed.ResetPending && !installed.AttachedAfterFailure;
        }

        /// <summary>True when at least one patch is recorded as installed.</summary>
        public bool HasInstalledPatches { get { return _installed.Count > 0; } }

        /// <summary>
        /// True when the id has a live or repair-blocked install record.
        /// </summary>
        private bool IsRecorded(PatchId id)
        {
            return _installed.ContainsKey(id);
        }

        /// <summary>
        /// Enables or disables a patch (and its group) at runtime. Fail-safe:
        /// - enable first runs the structural validation in Initialize. On validation
        ///   failure the patch is marked skipped or failed and the originals stay
        ///   untouched (Harmony patch is never applied).
        /// - on Harmony patch failure, the patch is marked failed.
        /// - disable unpatches fully; if unpatch fails, the tracked state is preserved
        ///   and the entry is marked failed-uninstall so the report never claims the
        ///   patch was removed when it was not.
        /// </summary>
        public PatchStatus Toggle(PatchId id, bool enabled)
        {
            var status = NewStatus();
            var group = ResolveGroup(id);

            if (enabled)
            {
                InstallGroup(group, status);
            }
            else
            {
                // Disabling has no all-or-nothing rule. Each member is uninstalled on its own, so
                // one failed uninstall leaves the other members removed.
                for (var i = 0; i < group.Count; i++) UninstallOne(group[i], status);
            }

            return status;
        }

        // ------------------------------------------------------------------
        // Instance groups. A group is installed as one unit with an
        // all-or-nothing contract for the members a call installs.
        // ------------------------------------------------------------------

        /// <summary>
        /// Resolves a configured id to the ids that must always move together. A
        /// resolver that throws, returns nothing, or returns a group without the id
        /// degrades to the single-member group.
        /// </summary>
        private IReadOnlyList<PatchId> ResolveGroup(PatchId id)
        {
            var resolver = _groupResolver;
            // The returned group always contains the requested id, so Install and Toggle always
            // act on at least that id.
            if (resolver == null) return new PatchId[] { id };
            try
            {
                var group = resolver(id);
                if (group == null || group.Count == 0) return new PatchId[] { id };
                for (var i = 0; i < group.Count; i++)
                {
                    // The resolver's list is used as returned, and members install in that order.
                    if (group[i] == id) return group;
                }

                return new PatchId[] { id };
            }
            catch (Exception ex)
            {
                // The failure is logged, not rethrown, so a throwing resolver never aborts Install
                // or Toggle.
                _log?.LogError("Patch group resolution failed safely for " + id + "; treating it as a single patch: " +
                    ex.GetType().Name + ": " + ex.Message);
                return new PatchId[] { id };
            }
        }

        /// <summary>
        /// Installs every member of a group. A single-member group takes the ordinary
        /// per-patch path unchanged. When a member fails mid-group, the siblings this
        /// call installed are withdrawn; members still live from an earlier install are
        /// reported as failed uninstalls and left in place.
        /// </summary>
        private void InstallGroup(IReadOnlyList<PatchId> group, PatchStatus status)
        {
            if (group.Count == 1)
            {
                InstallOne(group[0], status);
                return;
            }

            // Holds only members this call took from not installed to installed, so a rollback
            // never withdraws a member that an earlier call made live.
            var installedNow = new List<PatchId>(group.Count);
            for (var i = 0; i < group.Count; i++)
            {
                var member = group[i];
                var wasInstalled = IsInstalled(member);
                InstallOne(member, status);
                // IsInstalled is read before and after InstallOne, so a member reporting
                // SkippedAlreadyInstalled is not counted as installed by this call.
                if (!wasInstalled && IsInstalled(member)) installedNow.Add(member);

                // The first member that is not live stops the loop, and later members are never
                // attempted. A member that was already live passes this check.
                if (!IsInstalled(member))
                {
                    // FindReason searches newest first, so it picks up the row InstallOne just
                    // added for this member.
                    var failedReason = FindReason(status, member.ToString()) ?? "member did not install";
                    RollBackGroup(group, installedNow, member, failedReason, status);
                    return;
                }
            }
        }

        private void RollBackGroup(IReadOnlyList<PatchId> group, List<PatchId> installedNow, PatchId failedMember,
            string failedReason, PatchStatus status)
        {
            _log?.LogWarning(failedMember + " could not be installed, so its whole switch is being rolled back (" +
                installedNow.Count + " sibling(s) to withdraw): " + failedReason);

            for (var i = 0; i < installedNow.Count; i++)
            {
                var id = installedNow[i];
                // Each withdrawal writes to its own scratch status. Only the single row passed to
                // Replace reaches the caller's report.
                var withdrawal = NewStatus();
                UninstallOne(id, withdrawal);

                // A member that is still recorded after the uninstall either has a
                // Harmony method still attached or a Reset that threw.
                if (IsRecorded(id))
                {
                    var why = FindReason(withdrawal, id.ToString()) ?? "uninstall incomplete";
                    InstalledPatch stranded;
                    var detail = _installed.TryGetValue(id, out stranded) && stranded.ResetPending
                        ? "Harmony methods are detached but its Reset threw, so its static state is not proven clean"
                        : "at least one Harmony method is still attached, so this member is still running";
                    // Replace overwrites this member's Applied row from this call, so the report
                    // never shows a member as both applied and withdrawn.
                    status.Replace(id.ToString(), new PatchStatusEntry(id.ToString(), enabled: true,
                        result: PatchResult.FailedUninstall,
                        reason: "group rollback for " + failedMember + " could not withdraw this member: " + detail +
                        " (" + why + ")"));
                }
                else
                {
                    status.Replace(id.ToString(), new PatchStatusEntry(id.ToString(), enabled: true,
                        result: PatchResult.SkippedGroupIncomplete,
                        reason: "withdrawn because " + failedMember + " could not be installed: " + failedReason));
                }
            }

            for (var i = 0; i < group.Count; i++)
            {
                var id = group[i];
                // The failing member already has its own row, and members this call installed were
                // settled in the loop above.
                if (id == failedMember || installedNow.Contains(id)) continue;

                if (IsInstalled(id))
                {
                    // An earlier install left this member live and it is not withdrawn
                    // here. Report that as a failed uninstall - never as cleanly
                    // removed - and deliberately leave the record in place.
                    status.Replace(id.ToString(), new PatchStatusEntry(id.ToString(), enabled: true,
                        result: PatchResult.FailedUninstall,
                        reason: "still installed from an earlier install while " + failedMember + " could not be " +
                        "installed (" + failedReason + "); this switch is now half installed and was left that way on " +
                        "purpose - toggle it off to remove this member"));
                    continue;
                }

                // Members that already have a row keep it. Members after the failing one have none
                // and get the not-attempted row.
                if (FindReason(status, id.ToString()) != null) continue;

                status.Add(new PatchStatusEntry(id.ToString(), enabled: true,
                    result: PatchResult.SkippedGroupIncomplete,
                    reason: "not attempted because " + failedMember + " could not be installed: " + failedReason));
            }
        }

        private static string FindReason(PatchStatus status, string name)
        {
            // Scans newest to oldest, so when a name repeats, the latest row's reason wins.
            // Returns null when no row matches.
            for (int i = status.Entries.Count - 1; i >= 0; i--)
            {
                if (string.Equals(status.Entries[i].Name, name, StringComparison.Ordinal)) return status.Entries[i].Reason;
            }

            return null;
        }

        /// <summary>Removes every recorded patch at once. Reports each via PatchStatus.</summary>
        public PatchStatus UninstallAll()
        {
            var status = NewStatus();
            // The keys are copied because UninstallOne removes entries from _installed. Records
            // whose uninstall fails stay and come back on later calls.
            var ids = new List<PatchId>(_installed.Keys);
            for (var i = 0; i < ids.Count; i++) UninstallOne(ids[i], status);
            return status;
        }

        private PatchStatus NewStatus()
        {
            // Each status captures the compatibility mode when it is created.
            return new PatchStatus { CompatibilityMode = CompatibilityMode, Fingerprint = _fingerprint };
        }

        /// <summary>
        /// Runs one id through its stages: existing record, factory, Initialize, ResolveTarget,
        /// Harmony methods, Patch. A failing stage adds one row and returns; only a Patch that
        /// returns records the id as live.
        /// </summary>
        private void InstallOne(PatchId id, PatchStatus status)
        {
            var name = id.ToString();
            {
                InstalledPatch existing;
                if (_installed.TryGetValue(id, out existing))
                {
                    // A record kept only to detach a half-applied Patch blocks reinstalling.
                    // Toggling off first makes UninstallOne detach those methods before Harmony
                    // patches the target again.
                    if (existing.AttachedAfterFailure)
                    {
                        Fail(status, name, existing.Compatibility, PatchResult.FailedPatch,
                            "Patch retry",
                            new InvalidOperationException("a previous Patch attempt left Harmony methods attached; turn this switch off and on again to detach them before installing"));
                        return;
                    }
                    if (!existing.ResetPending)
                    {
                        status.Add(new PatchStatusEntry(name, enabled: true, result: PatchResult.SkippedAlreadyInstalled,
                            reason: "already installed", compatibility: existing.Compatibility));
                        return;
                    }

                    // Retry a pending reset before reinstalling.
                    try
                    {
                        // The stale record is dropped only after this retry succeeds. If Reset
                        // throws again, the record and ResetPending stay and nothing is
                        // reinstalled.
                        if (existing.Reset != null) existing.Reset();
                    }
                    catch (Exception ex)
                    {
                        Fail(status, name, existing.Compatibility, PatchResult.FailedInitialize, "Reset retry", ex);
                        return;
                    }

                    _installed.Remove(id);
                    _log?.LogInfo(name + " pending reset succeeded on retry; reinstalling.");
                }
            }

            // _factories is null until Install runs, so a Toggle before Install reports
            // SkippedNoDefinition for every id.
            if (_factories == null || !_factories.TryGetValue(id, out var factory) || factory == null)
            {
                status.Add(new PatchStatusEntry(name, enabled: true,
                    result: PatchResult.SkippedNoDefinition, reason: "no definition registered"));
                return;
            }

            PatchDefinition definition;
            try
            {
                definition = factory();
            }
            catch (Exception ex)
            {
                Fail(status, name, null, PatchResult.FailedFactory, "factory", ex);
                return;
            }

            if (definition == null)
            {
                Fail(status, name, null, PatchResult.FailedFactory, "factory", new InvalidOperationException("returned null"));
                return;
            }
            // A definition for another id would be stored under the wrong key, so it is rejected
            // before Initialize runs.
            if (definition.Id != id)
            {
                Fail(status, name, definition.Compatibility, PatchResult.FailedFactory,
                    "factory", new InvalidOperationException("returned definition for " + definition.Id));
                return;
            }

            var level = definition.Compatibility;

            // Stage 1: structural validation (Initialize) and target resolution, before
            // touching the target method.
            try
            {
                // Initialize runs before the target is resolved or any Harmony method is built, so
                // a validation failure never touches the target. From here on, every failure calls
                // Reset to clear state left by a partial Initialize.
                definition.Initialize();
            }
            catch (Exception ex)
            {
                ResetUninstalledDefinition(name, definition);
                // Structural or IL drift becomes a Skipped result logged as a warning. Anything
                // else keeps this stage's Failed result and is logged as an error.
                var result = ClassifyValidationFailure(ex, PatchResult.FailedInitialize);
                if (result == PatchResult.FailedInitialize) Fail(status, name, level, result, "Initialize", ex);
                else Reject(status, name, level, result, "Initialize", ex);
                return;
            }

            MethodBase target;
            try
            {
                // A null target is turned into MissingMethodException, so it is classified as
                // SkippedStructureMismatch like a missing member.
                target = definition.ResolveTarget() ?? throw new MissingMethodException("resolver returned null");
            }
            catch (Exception ex)
            {
                ResetUninstalledDefinition(name, definition);
                var result = ClassifyValidationFailure(ex, PatchResult.FailedResolve);
                if (result == PatchResult.FailedResolve) Fail(status, name, level, result, "Resolve", ex);
                else Reject(status, name, level, result, "Resolve", ex);
                return;
            }

            // Stage 2: Harmony patch.
            HarmonyMethod prefix, postfix, transpiler, finalizer;
            try
            {
                // The four accessors are called before Patch, so a throwing accessor is reported
                // as FailedHarmonyMethod while the target is still untouched.
                prefix = definition.Prefix != null ? definition.Prefix() : null;
                postfix = definition.Postfix != null ? definition.Postfix() : null;
                transpiler = definition.Transpiler != null ? definition.Transpiler() : null;
                finalizer = definition.Finalizer != null ? definition.Finalizer() : null;
                // At least one Harmony method is required. A definition supplying none is reported
                // as FailedHarmonyMethod and is never recorded as Applied.
                if (prefix == null && postfix == null && transpiler == null && finalizer == null)
                {
                    throw new InvalidOperationException("definition supplied no Harmony method");
                }
            }
            catch (Exception ex)
            {
                ResetUninstalledDefinition(name, definition);
                Fail(status, name, level, PatchResult.FailedHarmonyMethod, "HarmonyMethod", ex);
                return;
            }

            try
            {
                _harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: transpiler, finalizer: finalizer);
            }
            catch (Exception ex)
            {
                // An IL-looking exception counts as SkippedIlMismatch only when a transpiler was
                // supplied; with only a prefix, postfix or finalizer, the same exception is
                // FailedPatch.
                var result = (transpiler != null && LooksLikeIlFailure(ex))
                    ? PatchResult.SkippedIlMismatch
                    : PatchResult.FailedPatch;
                if (result == PatchResult.SkippedIlMismatch) Reject(status, name, level, result, "Patch", ex);
                else Fail(status, name, level, result, "Patch", ex);

                // Harmony can throw after it has already attached one or more methods, so
                // record a repair-blocked entry whenever a method actually attached.
                // Uninstall can then detach exactly what was attached. A Patch that
                // attached nothing has nothing to detach and only resets.
                var partial = CreateInstalled(target, definition, prefix, postfix, transpiler, finalizer);
                // HasAttachedMethod asks Harmony directly, and a failed query counts as attached,
                // so in doubt the partial record is kept for uninstall.
                if (HasAttachedMethod(partial))
                {
                    // This flag makes IsInstalled false and blocks InstallOne until UninstallOne
                    // clears it.
                    partial.AttachedAfterFailure = true;
                    _installed[id] = partial;
                    _log?.LogWarning(name + " Patch threw after attaching at least one Harmony method; the patch is NOT active and is recorded only so an uninstall can detach what is attached. Turn this switch off and on again to clean it up.");
                }
                else if (definition.Reset != null)
                {
                    ResetUninstalledDefinition(name, definition);
                }
                return;
            }

            {
                var installed = CreateInstalled(target, definition, prefix, postfix, transpiler, finalizer);
                // The record is stored only after Patch returns, so a record with neither flag set
                // always means a Patch that succeeded.
                _installed[id] = installed;
                status.Add(new PatchStatusEntry(name, enabled: true, result: PatchResult.Applied,
                    reason: FormatMethod(target), compatibility: level));
            }
        }

        private static void AddMethod(InstalledPatch installed, string kind, HarmonyMethod harmonyMethod)
        {
            var patchMethod = harmonyMethod != null ? harmonyMethod.method : null;
            // A HarmonyMethod with no resolved method adds no record, so uninstall never passes a
            // null method to Unpatch.
            if (patchMethod != null) installed.Methods.Add(new PatchMethodRecord(kind, patchMethod));
        }

        private static InstalledPatch CreateInstalled(MethodBase target, PatchDefinition definition,
            HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer)
        {
            // The record keeps the definition's Reset delegate, so uninstall can run it without
            // the definition.
            var injected = new InstalledPatch
            {
                Target = target,
                Reset = definition.Reset,
                Compatibility = definition.Compatibility
            };

            AddMethod(injected, "prefix", prefix);
            AddMethod(injected, "postfix", postfix);
            AddMethod(injected, "transpiler", transpiler);
            AddMethod(injected, "finalizer", finalizer);
            return injected;
        }

        private bool HasAttachedMethod(InstalledPatch installed)
        {
            for (var i = 0; i < installed.Methods.Count; i++)
            {
                var method = installed.Methods[i];
                if (IsStillAttached(installed.Target, method.Method)) return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the definition's Reset on a path where the patch was not installed.
        /// A failing Reset is logged, never rethrown.
        /// </summary>
        private void ResetUninstalledDefinition(string name, PatchDefinition definition)
        {
            if (definition.Reset == null) return;

            try
            {
                definition.Reset();
            }
            catch (Exception ex)
            {
                _log?.LogError(name + " reset failed safely after an uninstalled initialization path: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches every recorded method, then runs Reset, then drops the record. The record is
        /// removed only when both steps succeed, so any failure leaves it for a retry.
        /// </summary>
        private void UninstallOne(PatchId id, PatchStatus status)
        {
            var name = id.ToString();
            {
                InstalledPatch installed;
                if (!_installed.TryGetValue(id, out installed))
                {
                    // An id with no record is reported as skipped, not failed, so Toggle(false)
                    // and UninstallAll can be repeated.
                    status.Add(new PatchStatusEntry(name, enabled: false, result: PatchResult.SkippedNotInstalled, reason: "not installed"));
                    return;
                }

                var removalFailures = new List<string>();
                foreach (var method in installed.Methods)
                {
                    // Methods detached by an earlier partial uninstall are skipped, so a retry
                    // only calls Unpatch for what is left.
                    if (method.Removed) continue;
                    try
                    {
                        _harmony.Unpatch(installed.Target, method.Method);
                        method.Removed = true;
                    }
                    catch (Exception ex)
                    {
                        // Unpatch can throw even though the method is already detached.
                        // Checking before concluding the patch is still live keeps the
                        // uninstall idempotent.
                        if (!IsStillAttached(installed.Target, method.Method))
                        {
                            method.Removed = true;
                            _log?.LogWarning(name + " " + method.Kind + " Unpatch threw but the method is already detached: " +
                                ex.GetType().Name + ": " + ex.Message);
                            continue;
                        }

                        removalFailures.Add(method.Kind + ": " + ex.GetType().Name + ": " + ex.Message);
                        _log?.LogError(name + " " + method.Kind + " uninstall failed safely: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // While any method is still attached, Reset is not run and the record stays, so
                // ResetPending is never set while a Harmony method is still attached.
                if (removalFailures.Count > 0)
                {
                    // Keep the record so it can be retried later; never claim it was removed.
                    status.Add(new PatchStatusEntry(name, enabled: false, result: PatchResult.FailedUninstall,
                        reason: "uninstall incomplete, patch left installed (" + string.Join("; ", removalFailures) + ")",
                        compatibility: installed.Compatibility));
                    return;
                }

                // Every method is detached at this point, so the half-applied state is over even
                // if Reset throws below.
                installed.AttachedAfterFailure = false;
                if (installed.Reset != null)
                {
                    try
                    {
                        installed.Reset();
                    }
                    catch (Exception ex)
                    {
                        _log?.LogError(name + " reset failed safely after uninstall: " + ex.GetType().Name + ": " + ex.Message);
                        // With ResetPending set, IsInstalled is false but the record stays. The
                        // next InstallOne retries Reset before reinstalling, and a later
                        // UninstallOne skips the detached methods and only retries Reset.
                        installed.ResetPending = true;
                        status.Add(new PatchStatusEntry(name, enabled: false, result: PatchResult.FailedUninstall,
                            reason: "Harmony methods detached but reset failed (" + ex.GetType().Name + ": " + ex.Message + ")",
                            compatibility: installed.Compatibility));
                        return;
                    }
                }

                _installed.Remove(id);
                status.Add(new PatchStatusEntry(name, enabled: false, result: PatchResult.Uninstalled,
                    reason:"uninstalled",
                    compatibility: installed.Compatibility));
            }
        }

        // Detects whether a patch method is actually still attached to the target, so
        // uninstall can treat a detached method as success.
        private bool IsStillAttached(MethodBase target, MethodInfo patchMethod)
        {
            try
            {
                var info = Harmony.GetPatchInfo(target);
                // With no patch info, Harmony holds no patches for the target, so the method
                // counts as detached.
                if (info == null) return false;
                return Contains(info.Prefixes, patchMethod) || Contains(info.Postfixes, patchMethod)
                    || Contains(info.Transpilers, patchMethod) || Contains(info.Finalizers, patchMethod);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Harmony patch-info query failed; assuming still attached: " + ex.GetType().Name + ": " + ex.Message);
                // A failed query counts as attached, so an uncertain method stays recorded and
                // reported instead of being dropped.
                return true;
            }
        }

        private static bool Contains(IEnumerable<Patch> patches, MethodInfo method)
        {
            if (patches == null) return false;
            foreach (var p in patches)
            {
                if (p != null && p.PatchMethod == method) return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies why a definition's structural validation (Initialize) or
        /// target resolution (ResolveTarget) threw, so the report can say whether
        /// the game no longer looks the way this version expects
        /// (SkippedStructureMismatch / SkippedIlMismatch) or the validation found a
        /// real problem (the given fallback).
        /// </summary>
        private static PatchResult ClassifyValidationFailure(Exception ex, PatchResult fallback)
        {
            // Order matters here: the IL check runs first, so a MissingMemberException whose
            // message contains "pattern" is reported as SkippedIlMismatch rather than
            // SkippedStructureMismatch.
            if (LooksLikeIlFailure(ex)) return PatchResult.SkippedIlMismatch;
            if (ex is MissingMemberException || ex is TypeLoadException) return PatchResult.SkippedStructureMismatch;
            // Any InvalidOperationException is treated as structural drift, except
            // accessor creation or binding failures, which stay honest failures.
            if (ex is InvalidOperationException && !LooksLikeAccessorEmissionFailure(ex)) return PatchResult.SkippedStructureMismatch;
            return fallback;
        }

        private static bool LooksLikeAccessorEmissionFailure(Exception ex)
        {
            // Search the whole inner-exception chain, not only the outer message.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                string message = current.Message ?? string.Empty;
                // EndsWith is ordinal, so the match is case-sensitive and a trailing period or
                // space defeats it.
                if (message.EndsWith("creation failed", StringComparison.Ordinal) ||
                    message.EndsWith("binding failed", StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// Heuristic: classifies exceptions thrown while validating/patching an opcode region as IL
        /// mismatches, so the report can say SkippedIlMismatch instead of a generic plugin failure.
        /// </summary>
        private static bool LooksLikeIlFailure(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                // Any HarmonyException in the chain counts as an IL failure.
                if (string.Equals(current.GetType().Name, "HarmonyException", StringComparison.Ordinal)) return true;

                var message = current.Message ?? string.Empty;
                // "IL " with its trailing space is matched case-sensitively; the other words
                // ignore case. A message such as "expected 1 match, found 0" counts.
                if (message.IndexOf("IL ", StringComparison.Ordinal) >= 0 ||
                    message.IndexOf("instruction", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("pattern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("audited", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("found 0", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Reject is for expected drift and logs a warning; Fail logs an error. Both add one row
        /// marked enabled.
        /// </summary>
        private void Reject(PatchStatus status, string name, CompatibilityLevel? level, PatchResult result, string stage, Exception ex)
        {
            var reason = stage + ": " + ex.GetType().Name + ": " + ex.Message;
            status.Add(new PatchStatusEntry(name, enabled: true, result: result, reason: reason, compatibility: level));
            _log?.LogWarning(name + " skipped safely (" + result + ") at " + reason);
        }

        private void Fail(PatchStatus status, string name, CompatibilityLevel? level, PatchResult result, string stage, Exception ex)
        {
            var reason = stage + ": " + ex.GetType().Name + ": " + ex.Message;
            status.Add(new PatchStatusEntry(name, enabled: true, result: result, reason: reason, compatibility: level));
            _log?.LogError(name + " patch failed safely at " + reason);
        }

        private static string FormatMethod(MethodBase method)
        {
            // A method without a declaring type gives a name that starts with ".".
            return method.DeclaringType?.FullName + "." + method.Name;
        }

        private sealed class PatchMethodRecord
        {
            internal PatchMethodRecord(string kind, MethodInfo method)
            {
                Kind = kind;
                Method = method;
            }

            internal string Kind { get; }
            internal MethodInfo Method { get; }
            /// <summary>
            /// Removed persists on the record across uninstall attempts, so a retry skips methods
            /// that are already detached.
            /// </summary>
            internal bool Removed { get; set; }
        }

        /// <summary>
        /// Per-id install state. Neither flag set means live; ResetPending means detached but Reset
        /// threw; AttachedAfterFailure means Patch threw after something attached.
        /// </summary>
        private sealed class InstalledPatch
        {
            internal MethodBase Target;
            internal Action Reset;
            internal CompatibilityLevel Compatibility;
            internal bool ResetPending;
            internal bool AttachedAfterFailure;
            internal readonly List<PatchMethodRecord> Methods = new List<PatchMethodRecord>();
        }
    }
}
