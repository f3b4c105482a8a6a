/*
 * Keeps the frame times that fill roughly the last windowMs milliseconds of rendering and derives
 * average and low FPS from them. Add keeps a running sum and drops the oldest frames once that sum
 * passes the window.
 */
namespace MelneNix.Core;

/// <summary>
/// Statisztika a legfrissebb frametime-okból, idő szerint csúszó ablakban.
/// Mint a FrameHistory, csak darabszám helyett idő-ablakkal (alapból 1 perc).
/// </summary>
public sealed class RecentStats(double windowMs = 60000)
{
    double _sum;
    readonly Queue<double> _q = new();

    public void Add(double frametimeMs)
    {
        // Written as !(x > 0.05) so that NaN is rejected as well.
        if (!(frametimeMs > 0.05) || frametimeMs > 2000) return;
        _q.Enqueue(frametimeMs);
        // The window is measured by summed frame time, not wall clock; one frame always stays,
        // even if it alone exceeds the window.
        _sum += frametimeMs;
        while (_sum > windowMs && _q.Count > 1) _sum -= _q.Dequeue();
    }

    public void Clear() { _q.Clear(); _sum = 0; }

    /// <summary>Hány képkocka van a mintában.</summary>
    public int Count => _q.Count;

    /// <summary>A mintában lévő képkockaidők összege (ms).</summary>
    internal double SumMs => _sum;

    /// <summary>A minta képkockaidői, a legrégebbitől.</summary>
    internal double[] Frames() => _q.ToArray();

    /// <summary>
    /// E.g. 120 frames summing to 1000 ms give 120 FPS.
    /// </summary>
    public double AverageFps => _sum <= 0 ? 0 : _q.Count * 1000.0 / _sum;

    public double LowFps(double fraction)
    {
        if (_q.Count == 0) return 0;
        var arr = _q.ToArray();
        Array.Sort(arr);
        // Averages the slowest fraction of frames, e.g. fraction 0.01 over 250 frames gives
        // ceil(2.5) = 3 frames, and at least one frame is always used.
        var n = Math.Max(1, (int)Math.Ceiling(arr.Length * fraction));
        double sum = 0;
        for (var i = arr.Length - n; i < arr.Length; i++) sum += arr[i];
        return 1000.0 / (sum / n);
    }
}
