/*
 * Counts how often each process is observed and picks which one to monitor, preferring executables
 * listed in the catalogue. Observe builds per-executable hit streaks, and CurrentTarget reads them
 * against the same clock. GpuSample holds one set of GPU readings, where only the name is
 * required, and HwSample one whole hardware reading.
 */
using System.IO;

namespace MelneNix.Core;

/// <summary>
/// Kiválasztja, hogy a mélyszintű grafikonok MELYIK játékot figyeljék, a folyamat-aktivitás alapján:
/// a katalógusban szereplő, legaktívabb folyamat a célpont, ennek hiányában a legaktívabb egyéb folyamat.
/// </summary>
public sealed class GameTracker
{
    readonly Dictionary<string, GameInfo> _byExe = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each executable, stores the count of consecutive sightings and the time it was last
    /// seen.
    /// </summary>
    readonly Dictionary<string, (int hits, DateTime last)> _activity = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "dwm.exe","explorer.exe","chrome.exe","msedge.exe","firefox.exe","opera.exe","Discord.exe",
        "steamwebhelper.exe","MelneNix.exe","obs64.exe","Teams.exe","ApplicationFrameHost.exe",
        "SearchHost.exe","TextInputHost.exe","ShellExperienceHost.exe"
    };

    public void SetCatalog(IEnumerable<GameInfo> games)
    {
        _byExe.Clear();
        // Every variant maps to its game; an executable listed by two games ends up with the later
        // one.
        foreach (var g in games) foreach (var e in g.Exe) _byExe[e] = g;
    }

    /// <summary>Megadja, hogy egy folyamathoz melyik játék tartozik (ismert katalógus vagy ismeretlen).</summary>
    public GameInfo? Lookup(string exe) => _byExe.TryGetValue(exe, out var g) ? g : null;

    /// <summary>Folyamat-aktivitás hozzáadása: az 5 mp-en belüli ismételt észleléseket összeszámoljuk.</summary>
    public void Observe(string exe, DateTime now)
    {
        if (string.IsNullOrEmpty(exe) || Ignored.Contains(exe)) return;
        // Sightings less than 5 seconds apart extend the streak; otherwise it restarts at 1.
        // Sightings at 0, 2 and 4 s give 3 hits, and one at 10 s resets the count to 1.
        _activity[exe] = _activity.TryGetValue(exe, out var a) && (now - a.last).TotalSeconds < 5
            ? (a.hits + 1, now) : (1, now);
    }

    /// <summary>Jelenleg monitorozandó folyamat: elsősorban a leggyakrabban aktív ismert játék.</summary>
    public string? CurrentTarget(DateTime now)
    {
        // Only processes seen within the last 3 seconds are candidates. When no catalogue entry is
        // active, the default pair has a null Key, so the most-hit process of any kind is chosen.
        var active = _activity.Where(kv => (now - kv.Value.last).TotalSeconds < 3).ToList();
        if (active.Count == 0) return null;
        var known = active.Where(kv => _byExe.ContainsKey(kv.Key)).OrderByDescending(kv => kv.Value.hits).FirstOrDefault();
        return known.Key ?? active.OrderByDescending(kv => kv.Value.hits).First().Key;
    }

    public string DisplayName(string exe)
        => Lookup(exe)?.Nev ?? Path.GetFileNameWithoutExtension(exe);
}

public sealed record GpuSample(string Name, double? Load = null, double? VramGb = null, double? VramTotalGb = null,
    double? TempC = null, double? ClockMhz = null, double? MemClockMhz = null, double? PowerW = null, double? FanPct = null);

/// <summary>
/// Egy hardver-leolvasás: a mért kártya, a processzor és a memória értékei, a második kártya és a
/// magonkénti sorok; ami nem olvasható, az null.
/// </summary>
public sealed record HwSample(double? GpuLoad, double? CpuLoad, double? VramGb, double? VramTotalGb,
    double? GpuTempC, double? GpuClockMhz, double? GpuMemClockMhz, double? GpuPowerW, double? GpuFanPct,
    double? CpuTempC, double? CpuClockMhz, double? CpuPowerW, double? RamUsedGb, double? RamTotalGb,
    GpuSample? Gpu2, IReadOnlyList<CoreSample>? Cores);
