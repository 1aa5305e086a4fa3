using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PeakSafeOptimizer.Diagnostics;

/// <summary>
/// Counts every fallback a patch takes, per key. The first hit of a key is
/// logged once as a warning; with DetailedDiagnostics on, a key is logged again
/// at most once a minute (realtimeSinceStartup) with its count since it was
/// last logged. Hit never throws into a patch.
/// </summary>
internal static class RateLimitedDiagnostics
{
    private const float DetailedIntervalSeconds = 60f;

    private static readonly object Gate = new object();
    private static readonly Dictionary<string, Counter> Counters = new Dictionary<string, Counter>();
    private static ManualLogSource? _log;
    private static ConfigEntry<bool>? _detailed;

    internal static void Initialize(ManualLogSource log, ConfigEntry<bool> detailed)
    {
        lock (Gate)
        {
            _log = log;
            _detailed = detailed;
        }
    }

    internal static void Hit(string key)
    {
        lock (Gate)
        {
            if (!Counters.TryGetValue(key, out Counter? counter))
            {
                counter = new Counter();
                Counters[key] = counter;
            }

            counter.SinceLogged++;
            float now = Time.realtimeSinceStartup;
            if (!counter.Logged)
            {
                counter.Logged = true;
                counter.LastLoggedAt = now;
                counter.SinceLogged = 0;
                _log?.LogWarning("PeakSafeOptimizer | fallback " + key +
                    ": first hit (further hits are counted; DetailedDiagnostics logs them once a minute).");
                return;
            }

            if (_detailed?.Value == true && now - counter.LastLoggedAt >= DetailedIntervalSeconds)
            {
                _log?.LogWarning("PeakSafeOptimizer | fallback " + key + ": " + counter.SinceLogged +
                    " hit(s) since it was last logged.");
                counter.LastLoggedAt = now;
                counter.SinceLogged = 0;
            }
        }
    }

    /// <summary>Clears every count and forgets what was logged.</summary>
    internal static void Reset()
    {
        lock (Gate) Counters.Clear();
    }

    private sealed class Counter
    {
        internal bool Logged;
        internal float LastLoggedAt;
        internal int SinceLogged;
    }
}
