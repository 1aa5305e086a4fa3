/*
 * Wires the plugin together and tears it down without leaving patches behind. Awake binds
 * settings, sets up rate-limited diagnostics and a lifecycle registry, installs the discovered
 * patch catalog through Harmony, then starts the two global lanes and subscribes to setting
 * changes. A setting change toggles one patch, immediately on the main thread or queued for Update
 * when raised elsewhere. Failed startup and OnDestroy share one teardown order: unsubscribe, shut
 * down the global lanes, uninstall all patches, and drop state only when the installer confirms
 * nothing is still installed.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using PeakSafeOptimizer.Diagnostics;
using PeakSafeOptimizer.Graphics;

namespace PeakSafeOptimizer;

/// <summary>
/// Composition root. Deliberately contains no gameplay logic: its single
/// responsibility is wiring configuration, diagnostics, discovery and
/// installation, plus fail-safe shutdown.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also passed as the Harmony instance id, so every patch this plugin applies is owned by that
    /// id.
    /// </summary>
    public const string PluginGuid = "com.peak.safeoptimizer";
    public const string PluginName = "PeakSafeOptimizer";
    public const string PluginVersion = "1.6.0";

    private Harmony? _harmony;
    private LifecycleRegistry? _lifecycle;
    private OptimizerConfig? _settings;
    private PatchInstaller? _installer;
    private BoneWeightCap? _boneWeightCap;
    private CollisionCallbackReuse? _collisionReuse;
    /// <summary>
    /// Set in Awake; OnSettingChanged compares the raising thread with it to choose between
    /// applying now and queuing.
    /// </summary>
    private int _mainThreadId;
    /// <summary>
    /// Concurrent because SettingChanged may be raised off the main thread. Only ids are queued, so
    /// the setting's current value is read when the change is applied.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<PatchId> _pendingSettingChanges = new();

    private void Awake()
    {
        try
        {
            _mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _settings = OptimizerConfig.Bind(Config);
            // Initialized before any patch is discovered or installed, so guard hits during
            // installation already have a logger.
            RateLimitedDiagnostics.Initialize(Logger, _settings.DetailedDiagnostics);

            _lifecycle = new LifecycleRegistry(Logger);
            // The reset is tied to the lifecycle registry, which is disposed only after a verified
            // uninstall.
            _lifecycle.Register(RateLimitedDiagnostics.Reset);

            BuildFingerprint build = BuildFingerprint.Capture();
            Logger.LogInfo(build.ToDiagnosticString());

            _harmony = new Harmony(PluginGuid);
            _installer = new PatchInstaller(_harmony, build, Logger);
            _installer.SetGroupResolver(_settings.GetGroupMembers);

            PatchCatalogSnapshot catalog = PatchCatalog.Discover(
                typeof(Plugin).Assembly, _settings, _lifecycle, Logger);
            PatchStatus status = _installer.Install(catalog);
            foreach (string line in status.FormatReport()) Logger.LogInfo(line);

            // The lanes are created after installation because collision reuse decides from which
            // Snowball guards are installed.
            _boneWeightCap = new BoneWeightCap(Logger);
            _collisionReuse = new CollisionCallbackReuse(Logger);
            _collisionReuse.Evaluate(_installer);
            // Subscribed last, so a hot reload can never run against a half-built installer or
            // settings.
            Config.SettingChanged += OnSettingChanged;
        }
        catch (Exception ex)
        {
            Logger.LogError($"Plugin startup failed safely; no failure will escape Awake. {ex}");
            // Startup may have stopped at any step; the teardown helpers tolerate fields that are
            // still null.
            RollbackAfterFailedStartup();
        }
    }

    /// <summary>
    /// Undoes a failed startup: the global lanes are restored first, then all
    /// patches are uninstalled. State is dropped only when every patch was
    /// verifiably removed; otherwise it is retained.
    /// </summary>
    private void RollbackAfterFailedStartup()
    {
        try
        {
            // Kept in its own try so an unsubscribe failure does not stop the lanes and patches
            // from being rolled back.
            Config.SettingChanged -= OnSettingChanged;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                $"Startup rollback: unsubscribe SettingChanged failed safely: {ex.GetType().Name}: {ex.Message}");
        }

        // The lanes go first because collision reuse must not stay active once the contact guards
        // it depends on detach.
        ShutdownGlobalLanes();
        // Fields are cleared only after a verified uninstall; otherwise they keep what live
        // patches may still use.
        if (UninstallAll("Startup rollback"))
        {
            DisposeLifecycle("Startup rollback");
            _lifecycle = null;
            _harmony = null;
            _installer = null;
            _settings = null;
            Logger.LogWarning("PeakSafeOptimizer | startup rolled back: all known patches were removed.");
        }
        else
        {
            Logger.LogError(
                "PeakSafeOptimizer | startup rollback could not account for every patch: " +
                "one or more records remain, either with Harmony methods still attached or " +
                "detached but with their Reset still failing. Their state was retained rather " +
                "than reset underneath a possibly live Harmony method.");
        }
    }

    /// <summary>
    /// Hot reload of a patch setting. Changes raised off the main thread are
    /// queued and applied from Update.
    /// </summary>
    private void OnSettingChanged(object? sender, BepInEx.Configuration.SettingChangedEventArgs args)
    {
        try
        {
            BepInEx.Configuration.ConfigEntryBase? changed = args?.ChangedSetting;
            if (changed is null || _settings is null ||
                !_settings.TryGetPatchIds(changed, out System.Collections.Generic.IReadOnlyList<PatchId>? ids))
                return;
            if (ids.Count == 0)
                return;
            // Only the first mapped id is toggled; further entries in the installer's result are
            // logged as dependents.
            PatchId id = ids[0];

            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _mainThreadId)
            {
                _pendingSettingChanges.Enqueue(id);
                return;
            }

            ApplySettingChange(id);
        }
        catch (Exception ex)
        {
            // The exception is swallowed so it does not propagate into whatever raised the setting
            // event.
            Logger.LogError($"HotReload failed safely: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Update()
    {
        // Queued changes are applied before the lanes update, so collision reuse evaluates against
        // the new patch set on the same frame.
        while (_pendingSettingChanges.TryDequeue(out PatchId id))
            ApplySettingChange(id);
        _boneWeightCap?.Update(UnityEngine.Time.unscaledDeltaTime);
        // Called every frame; Evaluate returns early when the wanted state already matches the
        // applied one.
        _collisionReuse?.Evaluate(_installer);
    }

    private void ApplySettingChange(PatchId id)
    {
        // After shutdown or rollback these are null, so queued changes still drained are dropped.
        if (_settings is null || _installer is null) return;

        bool enabled = _settings.IsEnabled(id);
        // The physics flag is restored before the guard set changes; the following Evaluate
        // reapplies it only if both guards are still installed.
        _collisionReuse?.SuspendForPatchChange();
        PatchStatus status = _installer.Toggle(id, enabled);
        _collisionReuse?.Evaluate(_installer);
        // The first entry is the toggled patch; any later entries are dependents affected by the
        // toggle.
        PatchStatusEntry? entry = status.Entries.Count > 0 ? status.Entries[0] : null;
        if (entry is null) return;

        // A result of Uninstalled is treated as Applied, so a successful disable logs
        // "disabled→uninstalled" whatever Outcome the entry carries.
        switch (entry.Result == PatchResult.Uninstalled ? PatchOutcome.Applied : entry.Outcome)
        {
            case PatchOutcome.Applied:
                Logger.LogInfo(enabled
                    ? $"HotReload: {id} enabled→installed"
                    : $"HotReload: {id} disabled→uninstalled");
                break;
            case PatchOutcome.Skipped:
                Logger.LogInfo(enabled
                    ? $"HotReload: {id} enabled→{entry.Result}: {entry.Reason}"
                    : $"HotReload: {id} disabled→{entry.Result}: {entry.Reason}");
                break;
            case PatchOutcome.Failed:
                Logger.LogError($"HotReload: {id} {entry.Result}: {entry.Reason}");
                break;
        }

        // Starts at 1 to skip the toggled patch already logged above.
        for (int i = 1; i < status.Entries.Count; i++)
        {
            PatchStatusEntry dependent = status.Entries[i];
            if (dependent.Outcome == PatchOutcome.Failed)
                Logger.LogError($"HotReload: {dependent.Name} {dependent.Result}: {dependent.Reason}");
            else
                Logger.LogInfo($"HotReload: {dependent.Name} {dependent.Result}: {dependent.Reason}");
        }
    }

    private void OnDestroy()
    {
        try
        {
            Config.SettingChanged -= OnSettingChanged;
        }
        catch (Exception ex)
        {
            Logger.LogError($"Unsubscribe SettingChanged failed: {ex}");
        }

        ShutdownGlobalLanes();
        // Same order as startup rollback: lanes restored first, then patches removed.
        if (UninstallAll("Shutdown"))
        {
            DisposeLifecycle("Shutdown");
            _lifecycle = null;
            _harmony = null;
            _installer = null;
            _settings = null;
        }
        else
        {
            // State is kept because clearing it could reset data still used by an attached Harmony
            // method.
            Logger.LogError(
                "PeakSafeOptimizer shutdown could not account for every patch: " +
                "one or more records remain, either with Harmony methods still attached or " +
                "detached but with their Reset still failing. Their state was retained to keep " +
                "those methods safe until process exit.");
        }
    }

    private bool UninstallAll(string phase)
    {
        // No installer means nothing was installed, which counts as a clean uninstall.
        if (_installer is null) return true;
        try
        {
            PatchStatus result = _installer.UninstallAll();
            foreach (PatchStatusEntry entry in result.Entries)
            {
                if (entry.Outcome == PatchOutcome.Failed)
                    Logger.LogError($"{phase}: {entry.Name} {entry.Result}: {entry.Reason}");
            }
            foreach (string line in result.FormatReport()) Logger.LogInfo(line);

            // Success is judged from the installer's own state rather than the report, so a report
            // without failures still has to leave no patch installed.
            return !_installer.HasInstalledPatches;
        }
        catch (Exception ex)
        {
            Logger.LogError($"{phase}: verified uninstall failed safely: {ex.GetType().Name}: {ex.Message}");
            // An exception counts as unverified, so the caller keeps state.
            return false;
        }
    }

    private void ShutdownGlobalLanes()
    {
        // Before the dependent patches detach: the global setting must
        // not outlive the contact guards it depends on.
        try { _collisionReuse?.Shutdown(); }
        catch (Exception ex)
        {
            Logger.LogError(
                $"Collision reuse shutdown failed safely: {ex.GetType().Name}: {ex.Message}");
        }
        // Cleared even when Shutdown threw, so Update stops driving a lane that is being torn
        // down.
        _collisionReuse = null;

        try { _boneWeightCap?.Shutdown(); }
        catch (Exception ex)
        {
            Logger.LogError($"Bone weight cap shutdown failed safely: {ex.GetType().Name}: {ex.Message}");
        }
        // Same as above: Update no longer calls a lane whose shutdown was attempted.
        _boneWeightCap = null;
    }

    private void DisposeLifecycle(string phase)
    {
        try
        {
            // Reached only after every patch was confirmed removed.
            _lifecycle?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogError($"{phase}: lifecycle dispose failed safely: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
