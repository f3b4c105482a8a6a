/*
 * Turns GPU performance-counter instance names into the adapter LUID and process id that counter
 * readings are grouped by, and decides which adapter a measurement reads. ParseLuid and ParsePid
 * only match text patterns. ParseLuid renders what it finds through Format, so two names for one
 * adapter yield the same string even when their hex differs in case or digit count. GpuPicker.Pick
 * takes the candidate adapters, a saved choice and the last adapter measured, and answers in a
 * fixed order: a present manual choice, then a loaded adapter, then the last one, then the most
 * dedicated memory. UniqueKeys gives same-named adapters distinct names.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelneNix.Core;

/// <summary>
/// Reads the adapter LUID and the process id out of GPU performance counter instance names.
///
/// Pure and testable; no counter reads here.
/// </summary>
public static class GpuCounters
{
    // "luid_0x00000000_0x0001c117_phys_0_engtype_3D" and "pid_9352_luid_0x...".
    private static readonly Regex LuidRe = new(@"luid_0x([0-9A-Fa-f]{1,8})_0x([0-9A-Fa-f]{1,8})", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start, so a pid is read only from names that begin with it, while the LUID
    /// may sit anywhere in the name.
    /// </summary>
    private static readonly Regex PidRe = new(@"^pid_(\d+)_", RegexOptions.Compiled);

    /// <summary>The LUID an instance name carries, in the one form <see cref="Format"/> gives,
    /// or null when it carries none.</summary>
    public static string? ParseLuid(string instance)
    {
        // A null name is matched as empty and gives null. For example, "luid_0x0_0x1c117" gives
        // "0x00000000_0x0001C117". The digit groups are capped at eight, so uint.Parse cannot
        // overflow.
        var m = LuidRe.Match(instance ?? "");
        return !m.Success ? null
            : Format(
                uint.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                uint.Parse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    public static int ParsePid(string instance)
    {
        var m = PidRe.Match(instance ?? "");
        // Returns 0 when there is no pid prefix, and when the digits exceed int, which TryParse
        // rejects.
        return m.Success && int.TryParse(m.Groups[1].Value, out var pid) ? pid : 0;
    }

    /// <summary>One rendering of a LUID for the whole codebase; both words in uppercase hex,
    /// eight digits each.</summary>
    public static string Format(uint high, uint low) => $"0x{high:X8}_0x{low:X8}";
}

/// <summary>
/// Pick compares GameLoad against 1.0, and uses DedicatedGb only when no adapter is loaded and the
/// last adapter is gone.
/// </summary>
public sealed record GpuCandidate(string Key, double DedicatedGb, double GameLoad);

/// <summary>
/// Which adapter a measurement is taken on. Pure, so every adapter count can be unit-tested.
/// </summary>
public static class GpuPicker
{
    public const string Auto = "auto";

    /// <summary>The adapter to read, or null when there are none.
    /// A valid manual choice is taken as answered, even over a live load. The load rule
    /// applies to Auto - and to a choice whose adapter is no longer present.</summary>
    public static string? Pick(IReadOnlyList<GpuCandidate> candidates, string? choice, string? last)
    {
        // A choice that names no present adapter falls through to the load rule, the same as Auto.
        if (candidates.Count == 0) return null;
        if (!string.IsNullOrEmpty(choice) && choice != Auto
            && candidates.Any(c => c.Key == choice)) return choice;

        // 1. The loaded adapter wins: dedicated VRAM is a purchase, not evidence of what is running.
        var top = candidates.OrderByDescending(c => c.GameLoad).First();
        // Loads of 0.4 and 0.8 are both below 1.0 and fall through. On equal loads, the stable
        // sort keeps the earlier candidate.
        if (top.GameLoad >= 1.0) return top.Key;

        // 2. Nothing moving anywhere means the last adapter measured, if it is still present.
        if (last != null && candidates.Any(c => c.Key == last)) return last;

        // 3. With no signal either way, the adapter with the most dedicated memory.
        return candidates.OrderByDescending(c => c.DedicatedGb).First().Key;
    }

    /// <summary>Names shared by two adapters get a suffix: the Manual choice is stored by
    /// name, and which card a saved name meant must not change when a second card of the same
    /// model is first seen.</summary>
    public static string[] UniqueKeys(IEnumerable<string> names)
    {
        var seen = new Dictionary<string, int>();
        return names.Select(n =>
        {
            // For ["A", "A", "B"] this gives "A", "A #2", "B". The suffix follows enumeration
            // order, and names that differ only in case count as different.
            seen[n] = seen.GetValueOrDefault(n) + 1;
            return seen[n] == 1 ? n : $"{n} #{seen[n]}";
        }).ToArray();
    }
}
