using UnityEngine;
using Xunit;

namespace PeakSafeOptimizer.Tests;

public class DiagnosticsAndLaneTests
{
    private const string EmoteFallback = "EmoteWheelGuard.localCharacter-unavailable";

    [Fact]
    public void A_fallback_is_logged_once_then_counted_once_a_minute_with_detailed_diagnostics()
    {
        using (var host = new PluginHost())
        {
            GUIManager gui = Game.Add<GUIManager>("GUI");
            void Hit() => Game.Call(gui, typeof(GUIManager), "UpdateEmoteWheel");

            Hit();
            Hit();
            Assert.Equal(1, host.Count(EmoteFallback));
            Assert.StartsWith("Warning: ", host.Log.Find(line => line.Contains(EmoteFallback)));

            Time.realtimeSinceStartup += 61f;
            Hit();
            Assert.Equal(1, host.Count(EmoteFallback));

            host.Switch("Diagnostics", "DetailedDiagnostics").Value = true;
            Hit();
            Assert.Contains(host.Log, line => line.Contains(EmoteFallback + ": 3 hit(s) since it was last logged."));
            Hit();
            Assert.Equal(2, host.Count(EmoteFallback));
        }

        using (var next = new PluginHost())
        {
            Game.Call(Game.Add<GUIManager>("GUI"), typeof(GUIManager), "UpdateEmoteWheel");
            Assert.Equal(1, next.Count(EmoteFallback + ": first hit"));
        }
    }

    [Fact]
    public void The_collision_reuse_lane_follows_the_snowball_guards_and_leaves_a_foreign_value_alone()
    {
        using var host = new PluginHost("[Engine]\nCollisionCallbackReuse = true\n");
        Assert.True(Physics.reuseCollisionCallbacks);
        Assert.True(CollisionCallbackReuse.Active);

        var snowball = host.Switch("Scale", "SnowballContact");
        snowball.Value = false;
        host.Tick();
        host.Tick();
        Assert.False(Physics.reuseCollisionCallbacks);
        Assert.False(CollisionCallbackReuse.Active);
        Assert.Contains(host.Log, line => line.Contains("reuseCollisionCallbacks restored to False (patch set changing)"));
        Assert.Equal(1, host.Count("CollisionCallbackReuse stays off"));

        snowball.Value = true;
        Assert.True(Physics.reuseCollisionCallbacks);
        Physics.reuseCollisionCallbacks = false;
        host.Switch("Engine", "CollisionCallbackReuse").Value = false;
        host.Tick();
        Assert.False(CollisionCallbackReuse.Active);
        Assert.Contains(host.Log, line => line.Contains("reuseCollisionCallbacks left as is (guard unavailable)"));
    }

    [Fact]
    public void The_bone_weight_cap_is_applied_reapplied_within_a_second_and_restored_at_shutdown()
    {
        using var host = new PluginHost("[Engine]\nBoneWeightCap = true\n");
        host.Tick();
        Assert.Equal(SkinWeights.TwoBones, QualitySettings.skinWeights);

        QualitySettings.skinWeights = SkinWeights.Unlimited;
        host.Tick(0.5f);
        Assert.Equal(SkinWeights.Unlimited, QualitySettings.skinWeights);
        host.Tick(0.6f);
        Assert.Equal(SkinWeights.TwoBones, QualitySettings.skinWeights);

        host.Shutdown();
        Assert.Equal(SkinWeights.Unlimited, QualitySettings.skinWeights);
        Assert.True(host.Log.FindIndex(line => line.Contains("skinWeights restored to Unlimited (shutdown)"))
            < host.Log.FindIndex(line => line.Contains("removed  :")));
    }

    [Fact]
    public void The_bone_weight_cap_never_raises_a_lower_value()
    {
        QualitySettings.skinWeights = SkinWeights.OneBone;
        using var host = new PluginHost("[Engine]\nBoneWeightCap = true\n");
        QualitySettings.skinWeights = SkinWeights.OneBone;
        host.Tick();
        Assert.Equal(SkinWeights.OneBone, QualitySettings.skinWeights);
    }
}
