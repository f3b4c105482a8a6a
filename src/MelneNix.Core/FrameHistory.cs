/*
 * Keeps the latest size frame times in a fixed ring buffer guarded by a lock, so Add and Snapshot
 * may run on different threads; Snapshot copies them out oldest first.
 */
namespace MelneNix.Core;

/// <summary>
/// Ring-buffer a legfrissebb frametime-ok számára. Lockkal védett, így más szálról
/// írható és olvasható.
/// </summary>
public sealed class FrameHistory(int size = 240)
{
    readonly double[] _ring = new double[size];
    int _next, _count;
    readonly object _lock = new();

    public void Add(double frametimeMs)
    {
        if (!(frametimeMs > 0.05) || frametimeMs > 2000) return;
        lock (_lock)
        {
            _ring[_next] = frametimeMs;
            // Once the ring is full, _next overwrites the oldest entry and _count stays at the
            // ring length.
            _next = (_next + 1) % _ring.Length;
            if (_count < _ring.Length) _count++;
        }
    }

    public double[] Snapshot()
    {
        lock (_lock)
        {
            var arr = new double[_count];
            for (var i = 0; i < _count; i++)
                arr[i] = _ring[(_next - _count + i + _ring.Length) % _ring.Length];
            return arr;
        }
    }

    /// <summary>
    /// Stale values stay in the array but are never read, because Snapshot reads only _count
    /// entries.
    /// </summary>
    public void Clear() { lock (_lock) { _next = _count = 0; } }
}
