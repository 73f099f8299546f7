/*
 * Keeps a bounded rolling window of integer samples with summary statistics, and adds
 * null-tolerant validity, display and copy helpers for AxisConfig.
 */
namespace PriveTro.Pro.Core.Utilities;

using System;
using System.Collections.Generic;
using System.Linq;
using PriveTro.Pro.Core.Models;

public class InputHistory
{
    private readonly Queue<int> _history;
    private readonly int _maxSize;

    public InputHistory(int maxSize = 10)
    {
        _maxSize = maxSize;
        _history = new Queue<int>(maxSize);
    }

    /// <summary>
    /// The new value is enqueued before the size check, so with maxSize 3, adding 1, 2, 3, 4 leaves
    /// 2, 3, 4; with maxSize 0 the queue stays empty.
    /// </summary>
    public void Add(int value)
    {
        _history.Enqueue(value);
        if (_history.Count > _maxSize)
            _history.Dequeue();
    }

    /// <summary>
    /// The cast truncates, so samples 1 and 2 average 1; an empty history reports 0 for all three
    /// statistics.
    /// </summary>
    public int Average() => _history.Count > 0 ? (int)_history.Average() : 0;
    public int Min() => _history.Count > 0 ? _history.Min() : 0;
    public int Max() => _history.Count > 0 ? _history.Max() : 0;

    public bool HasSignificantChange(int threshold = 1000)
    {
        if (_history.Count < 2) return false;
        // The spread must strictly exceed the threshold: samples 0 and 1000 with the default
        // return false.
        return (Max() - Min()) > threshold;
    }

    public void Clear() => _history.Clear();
}

// Extension methods for AxisConfig
public static class AxisConfigExtensions
{
    public static bool IsValid(this AxisConfig? config)
    {
        return config != null &&
               !string.IsNullOrEmpty(config.DeviceGuid) &&
               !string.IsNullOrEmpty(config.AxisName) &&
               config.Max > config.Min;
    }

    public static string ToDisplayString(this AxisConfig? config)
    {
        if (config == null || !config.IsValid())
            return "[NOT CONFIGURED]";

        return $"{config.AxisName} [{config.Min}-{config.Max}] {(config.Invert ? "INVERTED" : "normal")}";
    }

    public static AxisConfig Clone(this AxisConfig? config)
    {
        // A null input yields null despite the non-nullable return type.
        if (config == null) return null!;
        return new AxisConfig
        {
            Name = config.Name,
            DeviceGuid = config.DeviceGuid,
            AxisName = config.AxisName,
            Min = config.Min,
            Max = config.Max,
            Invert = config.Invert
        };
    }
}
