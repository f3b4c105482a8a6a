/*
 * Thread-safe wrappers over RecentStats for the measurement session: RollingFps holds the live
 * readings of the followed game over a short window of summed frame time, and FrameStats keeps
 * every frame of a running recording and derives its figures and FPS histogram. Frames arrive on
 * PresentMon's thread and are read on the UI thread, so every member takes the lock.
 */
namespace MelneNix.Core;

/// <summary>Élő FPS és átlagos képkockaidő a legutóbbi windowMs ezredmásodpercnyi képkockából.</summary>
public sealed class RollingFps(double windowMs)
{
    readonly RecentStats _stats = new(windowMs);
    readonly object _lock = new();

    public void Add(double frametimeMs) { lock (_lock) _stats.Add(frametimeMs); }

    public double Fps { get { lock (_lock) return _stats.AverageFps; } }

    /// <summary>0, amíg nincs képkocka.</summary>
    public double AvgFrametimeMs
    {
        get { lock (_lock) return _stats.Count == 0 ? 0 : _stats.SumMs / _stats.Count; }
    }
}

/// <summary>Egy futó mérés összes képkockája: átlag, 1 % és 0,1 % low, időtartam, hisztogram.</summary>
public sealed class FrameStats
{
    /// <summary>
    /// An infinite window keeps every frame of the run; the same frame times are rejected as in
    /// RecentStats.
    /// </summary>
    readonly RecentStats _stats = new(double.PositiveInfinity);
    readonly object _lock = new();

    public void Add(double frametimeMs) { lock (_lock) _stats.Add(frametimeMs); }
    public void Clear() { lock (_lock) _stats.Clear(); }

    public int FrameCount { get { lock (_lock) return _stats.Count; } }
    /// <summary>A képkockaidők összege másodpercben.</summary>
    public double DurationSeconds { get { lock (_lock) return _stats.SumMs / 1000.0; } }
    public double AverageFps { get { lock (_lock) return _stats.AverageFps; } }
    public double Low1Fps { get { lock (_lock) return _stats.LowFps(0.01); } }
    public double Low01Fps { get { lock (_lock) return _stats.LowFps(0.001); } }

    /// <summary>
    /// Equal-width FPS buckets from 0 to maxFps, each frame counted by its own FPS; frames faster
    /// than maxFps go to the last bucket. With 32 buckets and 480, a 60 FPS frame lands in bucket 4.
    /// </summary>
    public int[] FpsHistogram(int buckets, double maxFps)
    {
        double[] frames;
        lock (_lock) frames = _stats.Frames();
        var counts = new int[buckets];
        foreach (var ft in frames)
            counts[Math.Min(buckets - 1, (int)(1000.0 / ft / maxFps * buckets))]++;
        return counts;
    }
}
