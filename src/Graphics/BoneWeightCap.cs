using System;
using BepInEx.Logging;
using PeakSafeOptimizer.Config;
using UnityEngine;

namespace PeakSafeOptimizer.Graphics;

/// <summary>
/// Runtime cap of Unity's engine-wide QualitySettings.skinWeights at two bones,
/// built like CollisionCallbackReuse. While the BoneWeightCap switch is on, a
/// higher value is lowered to TwoBones (a lower one is never raised); Update
/// re-checks about once a second of unscaled time, so a value the game writes
/// back is capped again and a switch turned off restores. Shutdown restores the
/// original only while the current value is still the one this lane wrote.
/// </summary>
internal sealed class BoneWeightCap
{
    private const float RecheckSeconds = 1f;

    private readonly ManualLogSource _log;
    private float _sinceCheck = RecheckSeconds;
    private bool _wrote;
    private SkinWeights _originalValue;

    internal BoneWeightCap(ManualLogSource log)
    {
        _log = log;
    }

    internal void Update(float unscaledDeltaTime)
    {
        _sinceCheck += unscaledDeltaTime;
        if (_sinceCheck < RecheckSeconds) return;
        _sinceCheck = 0f;
        try
        {
            if (OptimizerConfig.BoneWeightCap?.Value != true)
            {
                if (_wrote) Restore("switched off");
                return;
            }

            SkinWeights current = QualitySettings.skinWeights;
            if (current <= SkinWeights.TwoBones) return;
            _originalValue = current;
            QualitySettings.skinWeights = SkinWeights.TwoBones;
            _wrote = true;
            _log?.LogInfo($"PeakSafeOptimizer | QualitySettings.skinWeights = TwoBones (was {current}).");
        }
        catch (Exception ex)
        {
            _log?.LogError($"Bone weight cap toggle failed safely: {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal void Shutdown()
    {
        if (_wrote) Restore("shutdown");
    }

    private void Restore(string reason)
    {
        _wrote = false;
        if (QualitySettings.skinWeights == SkinWeights.TwoBones)
        {
            QualitySettings.skinWeights = _originalValue;
            _log?.LogInfo($"PeakSafeOptimizer | QualitySettings.skinWeights restored to {_originalValue} ({reason}).");
        }
        else
        {
            _log?.LogInfo($"PeakSafeOptimizer | QualitySettings.skinWeights left as is ({reason}); " +
                "its current value is not the one this lane wrote.");
        }
    }
}
