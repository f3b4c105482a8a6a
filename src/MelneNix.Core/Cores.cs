/*
 * Merges per-logical-processor load and clock readings into one sample per physical core, using a
 * bit mask per core that lists its logical processors.
 */
namespace MelneNix.Core;

public sealed record CoreSample(double? Load = null, double? ClockMhz = null);

/// <summary>
/// Magonkénti minták összevonása: minden maszk egy fizikai magot jelöl, a bitjei a hozzá tartozó
/// logikai processzorok. A terhelés ezek átlaga (max. 100), az órajel a legnagyobb érték.
/// </summary>
public static class Cores
{
    public static List<CoreSample> Combine(
        IReadOnlyList<ulong> coreMasks,
        IReadOnlyList<double?> load,
        IReadOnlyList<double?> clock)
    {
        var result = new List<CoreSample>();
        foreach (var mask in coreMasks)
        {
            var loads = new List<double>();
            var clocks = new List<double>();
            for (var i = 0; i < 64; i++)
            {
                // Only bits 0 to 63 are tested; indices past the end of a list and null readings
                // are skipped.
                if ((mask & (1UL << i)) == 0) continue;
                if (i < load.Count && load[i] is { } l) loads.Add(l);
                if (i < clock.Count && clock[i] is { } c) clocks.Add(c);
            }
            // E.g. mask 0b11 with loads 40 and 60 and clocks 4200 and 4500 gives load 50 and clock
            // 4500; a core with no readings gets nulls.
            result.Add(new CoreSample(
                loads.Count > 0 ? Math.Min(100, loads.Average()) : null,
                clocks.Count > 0 ? clocks.Max() : null));
        }
        return result;
    }
}
