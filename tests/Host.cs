// The host's part for the tests, as the example does it: BepInEx loading the plug-in in a
// game folder, the game ticking frames, and a Harmony postfix of the tests' own that records
// whether a target's original ran.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PeakSafeOptimizer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakSafeOptimizer.Tests;

public sealed class PluginHost : IDisposable, ILogListener
{
    private readonly Harmony _observer = new Harmony("PeakSafeOptimizer.Tests.Observer");
    private readonly HashSet<MethodBase> _observed = new HashSet<MethodBase>();
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private bool _disposed;

    public PluginHost(string config = null)
    {
        Game.Reset();
        Folder = Path.Combine(Path.GetTempPath(), "pso-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        if (config != null) File.WriteAllText(ConfigPath, config);
        Directory.SetCurrentDirectory(Folder);
        lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Add(this);
        Manager = new GameObject("BepInEx_Manager");
        Plugin = Manager.AddComponent<Plugin>();
    }

    public string Folder { get; }
    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
    public GameObject Manager { get; }
    public Plugin Plugin { get; }
    public List<string> Log { get; } = new List<string>();

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Level + ": " + eventArgs.Data);

    public int Count(string text) => Log.FindAll(line => line.Contains(text)).Count;

    public ConfigEntry<bool> Switch(string section, string key) => Plugin.Config.Bind(section, key, true, string.Empty);

    /// <summary>One frame: the clocks advance and the plug-in's Update runs.</summary>
    public void Tick(float deltaTime = 1f / 60f)
    {
        Time.frameCount++;
        Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
        Time.time += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        Manager.SendMessage("Update");
    }

    /// <summary>Makes the call and tells whether the target's original ran.</summary>
    public bool Ran(MethodBase target, Action call)
    {
        if (_observed.Add(target))
            _observer.Patch(target, postfix: new HarmonyMethod(typeof(PluginHost), nameof(Observe)));
        Runs.Clear();
        call();
        Assert.NotEmpty(Runs);
        return Runs[Runs.Count - 1];
    }

    public bool Ran(Type owner, string method, object instance, params object[] args) =>
        Ran(Game.Method(owner, method), () => Game.Call(instance, owner, method, args));

    private static readonly List<bool> Runs = new List<bool>();

    private static void Observe(bool __runOriginal) => Runs.Add(__runOriginal);

    public void Shutdown() => UnityEngine.Object.Destroy(Manager);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Shutdown();
        _observer.UnpatchAll(_observer.Id);
        lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(Folder, true);
    }
}
