using System;
using BepInEx.Logging;
using PeakSafeOptimizer.Config;
using PeakSafeOptimizer.Infrastructure;
using UnityEngine;

namespace PeakSafeOptimizer;

/// <summary>
/// Runtime toggle for Unity's engine-wide Physics.reuseCollisionCallbacks,
/// gated on the Snowball contact guards.
///
/// WHY THERE IS NO PATCH CLASS. The setting is an ordinary public static
/// property on UnityEngine.Physics, so this controller writes it directly.
/// It keeps its own live flag (Active, a plain bool readers can check per
/// frame) instead of polling the global.
///
/// MANDATORY SIBLINGS. In reuse mode the engine hands out reused collision
/// objects, so the lane's gate requires BOTH Snowball guards
/// (SnowballContactSnapshot and SnowballContactConsume), not just one.
///
/// LIFECYCLE: every gate path that loses either guard restores the original
/// value, a patch-set change restores, and plugin shutdown restores.
/// </summary>
internal sealed class CollisionCallbackReuse
{
    private readonly ManualLogSource _log;
    private bool _applied;
    /// <summary>
    /// _originalValue is meaningful only while _hasOriginalValue is true.
    /// </summary>
    private bool _originalValue;
    private bool _hasOriginalValue;
    /// <summary>
    /// _wrote and _wroteValue record this lane's own write, so Restore can tell whether the
    /// property still holds it.
    /// </summary>
    private bool _wrote;
    private bool _wroteValue;
    /// <summary>
    /// Keeps the blocked warning to once per stretch of being enabled but blocked.
    /// </summary>
    private bool _loggedBlocked;

    /// <summary>
    /// Live flag readers check instead of polling the global. True exactly
    /// while this controller has written reuseCollisionCallbacks = true and
    /// has not yet restored.
    /// </summary>
    internal static bool Active { get; private set; }

    internal CollisionCallbackReuse(ManualLogSource log)
    {
        _log = log;
    }

    /// <summary>
    /// Main-thread re-evaluation: call after gate inputs may have changed
    /// (patch install/uninstall, hot reload of the setting).
    /// Cheap and idempotent.
    /// </summary>
    internal void Evaluate(PatchInstaller? installer)
    {
        // Example: setting on, Snapshot installed, Consume not gives want false. With _applied
        // false, the warning logs once, reporting installed=True and installed=False.
        bool want = OptimizerConfig.CollisionCallbackReuse?.Value == true
            && installer != null
            && installer.IsInstalled(PatchId.SnowballContactSnapshot)
            && installer.IsInstalled(PatchId.SnowballContactConsume);
        if (want == _applied)
        {
            if (!want && OptimizerConfig.CollisionCallbackReuse?.Value != true)
                _loggedBlocked = false; // re-arm so a later block logs again
            else if (!want && !_loggedBlocked)
                LogBlocked(installer); // silent block while enabled = unverifiable
            return;
        }

        // Any transition re-arms the blocked warning.
        _loggedBlocked = false;
        try
        {
            if (want)
            {
                // The original is captured at every apply, so a value others set while restored is
                // what the next restore puts back.
                _originalValue = Physics.reuseCollisionCallbacks;
                _hasOriginalValue = true;
                Active = true; // publish before the engine can call back
                Physics.reuseCollisionCallbacks = true;
                _wroteValue = true;
                _wrote = true;
                // _applied is set only after the write succeeds; a throwing write leaves the
                // decision open for the next Evaluate.
                _applied = true;
                _log?.LogInfo(
                    "PeakSafeOptimizer | Physics.reuseCollisionCallbacks = true " +
                    $"(was {_originalValue}); the Snowball cross-frame collision " +
                    "reference is guarded.");
            }
            else
                Restore("guard unavailable");
        }
        catch (Exception ex)
        {
            _log?.LogError($"Collision callback reuse toggle failed safely: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Restore-if-ours on plugin shutdown: runs BEFORE the dependent patches
    /// detach, so the flag is reset before the guards leave.
    /// </summary>
    internal void Shutdown()
    {
        // Nothing to restore unless this lane applied.
        if (_applied)
            Restore("shutdown");
    }

    /// <summary>
    /// Call before the dependent patch set is modified (e.g. a single-id hot
    /// reload): the gate re-evaluates after the change and re-applies if the
    /// set is still complete.
    /// </summary>
    internal void SuspendForPatchChange()
    {
        if (_applied)
            Restore("patch set changing");
    }

    private void Restore(string reason)
    {
        _applied = false; // decision first: a re-entrant Evaluate sees it closed
        // Without a captured original nothing was written, so only the flag is cleared.
        if (!_hasOriginalValue)
        {
            Active = false;
            return;
        }
        try
        {
            // Restore-if-ours: only put back the original when the value is
            // still the one this lane wrote. Something else touched it
            // (another mod, or a reapply between our write and this restore):
            // log and stand down rather than clobber.
            if (_wrote && Physics.reuseCollisionCallbacks == _wroteValue)
            {
                Physics.reuseCollisionCallbacks = _originalValue;
                Active = false; // cleared only once the restore actually landed
                _log?.LogInfo(
                    $"PeakSafeOptimizer | Physics.reuseCollisionCallbacks restored to {_originalValue} ({reason}).");
            }
            else
            {
                // Another actor wrote the property: its value is left alone,
                // but this lane no longer stands behind it.
                Active = false;
                _log?.LogInfo(
                    $"PeakSafeOptimizer | Physics.reuseCollisionCallbacks left as is ({reason}); " +
                    "its current value is not the one this lane wrote.");
            }
            // Cleared in both branches, so the next apply captures a fresh original.
            _wrote = false;
            _hasOriginalValue = false;
        }
        catch (Exception ex)
        {
            _log?.LogError($"Collision callback reuse restore failed safely: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void LogBlocked(PatchInstaller? installer)
    {
        _loggedBlocked = true;
        bool snapshot = installer != null
                        && installer.IsInstalled(PatchId.SnowballContactSnapshot);
        bool consume = installer != null
                       && installer.IsInstalled(PatchId.SnowballContactConsume);
        _log?.LogWarning(
            "PeakSafeOptimizer | CollisionCallbackReuse stays off: it needs both " +
            $"Snowball guards (SnowballContactSnapshot installed={snapshot}, " +
            $"SnowballContactConsume installed={consume}).");
    }
}
