using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using PeakSafeOptimizer.Config;
using UnityEngine;
using Xunit;

namespace PeakSafeOptimizer.Tests;

public class StartupTests
{
    /// <summary>
    /// Reflection handle for the item method that the ItemCollisionMode switch patches; several
    /// tests check its patch state.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ItemCollisionMode =
        Game.Method(typeof(Item), "UpdateCollisionDetectionMode");

    /// <summary>
    /// Drives one Update message through the item and asks the host whether the method ran; the
    /// tests expect true while the patch is off and false while it is on.
    /// </summary>
    private static bool ItemRan(PluginHost host, Item item) => host.Ran(ItemCollisionMode, () => item.gameObject.SendMessage("Update"));

    /// <summary>
    /// The null-conditional makes a method with no patch info yield false instead of throwing.
    /// </summary>
    private static bool PluginPatches(System.Reflection.MethodBase target) =>
        Harmony.GetPatchInfo(target)?.Owners.Contains(Plugin.PluginGuid) == true;

    [Fact]
    public void Start_reports_every_registered_patch_applied()
    {
        using var host = new PluginHost();

        Assert.Contains(host.Log, line => line.Contains("Assembly-CSharp fingerprint: MVID="));
        // Of 33 registered patches, one is skipped: HeatEmissionScan, which has no definition.
        // That is why the loop below excludes it and checks the other 32 as applied.
        Assert.Contains(host.Log, line => line.Contains(
            "totals: registered=33, enabled=33, applied=32, skipped=1, failed=0, module-failures=0"));
        foreach (PatchId id in Enum.GetValues<PatchId>().Where(id => id != PatchId.HeatEmissionScan))
            Assert.Contains(host.Log, line => line.Contains("applied  : " + id + " ["));
        Assert.Contains(host.Log, line => line.Contains("skipped  : HeatEmissionScan [n/a] SkippedNoDefinition"));
    }

    [Fact]
    public void Config_file_holds_every_switch_and_a_switch_off_before_start_skips_its_patch()
    {
        // The config text is supplied before the host starts, so the switch is already off when
        // patches are first installed.
        using var host = new PluginHost("[Scale]\nItemCollisionMode = false\n");

        Assert.Contains(host.Log, line => line.Contains(
            "skipped  : ItemCollisionMode [n/a] SkippedDisabled: disabled by configuration"));
        Assert.False(PluginPatches(ItemCollisionMode));
        // With the patch never installed, the item method runs as normal.
        Assert.True(ItemRan(host, Game.MakeItem("Rock")));

        // The written file must keep the user's false value and also list every section and switch
        // key.
        string file = File.ReadAllText(host.ConfigPath);
        Assert.Contains("ItemCollisionMode = false", file);
        foreach (string section in new[] { "[Stability]", "[Scale]", "[ScaleExperimental]", "[Equivalent]" })
            Assert.Contains(section, file);
        foreach (string key in new[] { "SnowballContact", "RemoteRagdollLodPhysics", "Campfire", "RopeSegmentGuard",
                     "LightVolumeSampleCache", "DetailedDiagnostics", "CollisionCallbackReuse", "BoneWeightCap" })
            Assert.Contains(key + " = ", file);
        // SnowballContactSnapshot and HeatEmissionScan are patch names with no key of their own;
        // the snowball patches follow the single SnowballContact key instead.
        Assert.DoesNotContain("SnowballContactSnapshot", file);
        Assert.DoesNotContain("HeatEmissionScan", file);
    }

    [Fact]
    public void Hot_reload_uninstalls_and_reinstalls_a_patch_and_other_settings_toggle_none()
    {
        using var host = new PluginHost();
        Item item = Game.MakeItem("Rock");
        var entry = host.Switch("Scale", "ItemCollisionMode");

        // Setting the value on the main thread reloads at once, so the log line and the behaviour
        // change are visible before the next statement.
        entry.Value = false;
        Assert.Contains("Info: HotReload: ItemCollisionMode disabled→uninstalled", host.Log);
        Assert.True(ItemRan(host, item));

        entry.Value = true;
        Assert.Contains("Info: HotReload: ItemCollisionMode enabled→installed", host.Log);
        Assert.False(ItemRan(host, item));

        host.Switch("Diagnostics", "DetailedDiagnostics").Value = true;
        host.Switch("Engine", "BoneWeightCap").Value = true;
        // The two lines come from the ItemCollisionMode off and on; the diagnostics and
        // bone-weight switches add no HotReload line.
        Assert.Equal(2, host.Count("HotReload"));
    }

    [Fact]
    public void A_change_raised_off_the_main_thread_waits_for_the_next_update()
    {
        using var host = new PluginHost();
        Item item = Game.MakeItem("Rock");

        // The value is changed from a worker thread, so the reload is not applied right away.
        var worker = new Thread(() => host.Switch("Scale", "ItemCollisionMode").Value = false);
        worker.Start();
        worker.Join();
        // Until the next tick the patch stays installed.
        Assert.False(ItemRan(host, item));

        // The tick applies the queued change on the test thread.
        host.Tick();
        Assert.Contains("Info: HotReload: ItemCollisionMode disabled→uninstalled", host.Log);
        Assert.True(ItemRan(host, item));
    }

    [Fact]
    public void The_snowball_contact_switch_moves_both_guards_together()
    {
        using var host = new PluginHost();
        var stay = Game.Method(typeof(Snowball), "OnCollisionStay");
        var process = Game.Method(typeof(Snowball), "ProcessLastCollision");
        var entry = host.Switch("Scale", "SnowballContact");

        // One switch removes the patches on both Snowball methods; the two guards log in different
        // wordings.
        entry.Value = false;
        Assert.False(PluginPatches(stay));
        Assert.False(PluginPatches(process));
        Assert.Contains("Info: HotReload: SnowballContactSnapshot disabled→uninstalled", host.Log);
        Assert.Contains("Info: HotReload: SnowballContactConsume Uninstalled: uninstalled", host.Log);

        entry.Value = true;
        Assert.True(PluginPatches(stay));
        Assert.True(PluginPatches(process));
    }

    [Fact]
    public void Shutdown_leaves_no_patch_of_the_plugin_attached()
    {
        var host = new PluginHost();
        // The host is created outside the using, so Shutdown can be called explicitly while
        // disposal still follows.
        using (host)
        {
            Assert.Contains(Harmony.GetAllPatchedMethods(), PluginPatches);
            host.Shutdown();
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), PluginPatches);
            Assert.Contains(host.Log, line => line.Contains("removed  : Campfire [Universal] Uninstalled"));
            // Shutdown must remove every patch without logging any line that starts with Error.
            Assert.DoesNotContain(host.Log, line => line.StartsWith("Error"));
        }
    }
}
