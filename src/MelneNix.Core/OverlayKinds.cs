/*
 * Catalogs every overlay widget kind as a fixed string key. From those keys it derives the flat
 * list, the display groups, the labels, the card heights and the free and brand flags. Per-core
 * kinds are not constants: Core builds "core1" to "core24" from MaxCores, and CoreNumber parses
 * them back. All, the processor group and the Label fallback therefore depend on those two
 * agreeing. GroupOf returns the first group that contains a kind. An unknown kind gets an empty
 * group key, and its own string as its label.
 */
namespace MelneNix.Core;

/// <summary>Az overlay widget-fajták azonosítói, csoportjai és feliratai.</summary>
public static class OverlayKinds
{
    /// <summary>
    /// Matching is ordinal and case-sensitive everywhere, because the helpers use constant patterns
    /// or Contains on string arrays, so "FPS" is not recognised as Fps.
    /// </summary>
    public const string Fps = "fps";
    public const string Frametime = "frametime";
    public const string Low1 = "low1";
    public const string Gpu = "gpu";
    public const string Cpu = "cpu";
    public const string Vram = "vram";
    public const string Game = "game";
    public const string Rec = "rec";
    public const string GpuName = "gpu_name";
    public const string GpuTemp = "gpu_temp";
    public const string GpuClock = "gpu_clock";
    public const string GpuMemClock = "gpu_mem_clock";
    public const string GpuPower = "gpu_power";
    public const string GpuFan = "gpu_fan";
    public const string CpuName = "cpu_name";
    public const string CpuTemp = "cpu_temp";
    public const string CpuClock = "cpu_clock";
    public const string CpuPower = "cpu_power";
    public const string Ram = "ram";
    public const string Gpu2Name = "gpu2_name";
    public const string Gpu2Load = "gpu2_load";
    public const string Gpu2Temp = "gpu2_temp";
    public const string Gpu2Clock = "gpu2_clock";
    public const string Gpu2Power = "gpu2_power";
    public const string Gpu2Vram = "gpu2_vram";
    public const string Graph = "graph";

    /// <summary>Az animált kártyák kind-jai.</summary>
    public static readonly string[] Cards = ["card_simple", "card_cpu", "card_ram", "card_gpu", "card_fps", "card_full"];
    /// <summary>
    /// These constants repeat the literals in Cards. IsFree, HasBrand and CardHeight match the
    /// constants, while IsCard and the card group use the array, so a changed value must change in
    /// both. Cards also has to stay above All and Groups: static readonly fields initialize in
    /// textual order, and spreading a still-null array would make type initialization fail.
    /// </summary>
    public const string CardSimple = "card_simple";
    public const string CardCpu = "card_cpu";
    public const string CardRam = "card_ram";
    public const string CardGpu = "card_gpu";
    public const string CardFps = "card_fps";
    public const string CardFull = "card_full";

    /// <summary>Az összes kind: az alap widgetek, a magok és a kártyák.</summary>
    public static readonly string[] All =
    [
        Fps, Frametime, Low1, Gpu, Cpu, Vram, Game, Rec,
        GpuName, GpuTemp, GpuClock, GpuMemClock, GpuPower, GpuFan,
        CpuName, CpuTemp, CpuClock, CpuPower, Ram,
        Gpu2Name, Gpu2Load, Gpu2Temp, Gpu2Clock, Gpu2Power, Gpu2Vram,
        Graph,
        .. Enumerable.Range(1, MaxCores).Select(Core),
        .. Cards,
    ];

    /// <summary>
    /// Linear search over the six card kinds. CardHeight gives 300 both to card_simple and to any
    /// kind that is not a card, so a height of 300 alone does not show that a kind is a card.
    /// </summary>
    public static bool IsCard(string kind) => Cards.Contains(kind);

    /// <summary>Az ingyenes kind-ok.</summary>
    public static bool IsFree(string kind) => kind is Fps or Gpu or Cpu or Rec
        or Frametime or Low1 or Vram or Game or CardSimple;

    /// <summary>Kap-e márka kijelzést.</summary>
    public static bool HasBrand(string kind) => kind is CardSimple or CardFps or CardFull;

    /// <summary>Az animált kártyák elvárt magassága.</summary>
    public static double CardHeight(string kind) => kind switch
    {
        CardCpu => 136,
        CardRam => 74,
        CardGpu => 170,
        CardFps => 148,
        CardFull => 700,
        _ => 300,
    };

    // ---------- magok ----------
    public const int MaxCores = 24;

    /// <summary>
    /// There is no range check: Core(7) gives "core7", but Core(30) gives a key that CoreNumber
    /// rejects. CoreNumber parses the text after "core" and accepts it only within 1 to MaxCores.
    /// For example, "core12" gives 12, and Label shows it as "12. mag". "core0", "core25" and a
    /// bare "core" all give 0, so each is labelled as itself.
    /// </summary>
    public static string Core(int n) => "core" + n;

    /// <summary>&gt; 0, ha <c>kind</c> mag-widget.</summary>
    public static int CoreNumber(string kind)
        => kind.StartsWith("core", StringComparison.Ordinal)
           && int.TryParse(kind.AsSpan(4), out var core) && core >= 1 && core <= MaxCores
            ? core : 0;

    // ---------- csoportok ----------
    /// <summary>kulcs, felirat, kind-készlet.</summary>
    public static readonly (string Group, string Label, string[] Kinds)[] Groups =
    [
        ("kartya", "Animált kártyák", Cards),
        ("teljesitmeny", "Teljesítmény", [Fps, Frametime, Graph, Low1, Game, Rec]),
        ("gpu", "Videókártya",
            [GpuName, Gpu, GpuTemp, GpuClock, GpuMemClock, GpuPower, GpuFan, Vram]),
        ("cpu", "Processzor", [CpuName, Cpu, CpuTemp, CpuClock, CpuPower, .. Enumerable.Range(1, MaxCores).Select(Core)]),
        ("ram", "Memória", [Ram]),
        ("gpu2", "Második videókártya (ha van)",
            [Gpu2Name, Gpu2Load, Gpu2Temp, Gpu2Clock, Gpu2Power, Gpu2Vram]),
    ];

    /// <summary>A widget csoportja — ismeretlenre üres.</summary>
    public static string GroupOf(string kind)
        => Groups.FirstOrDefault(g => g.Kinds.Contains(kind)).Group ?? "";

    /// <summary>Felirat.</summary>
    public static string Label(string kind) => kind switch
    {
        Fps => "FPS",
        Frametime => "Képkockaidő (ms)",
        Low1 => "1% low",
        Gpu => "GPU-terhelés",
        Cpu => "CPU-terhelés",
        Vram => "VRAM",
        Game => "Játék neve",
        Rec => "Mérés jelzése (REC)",
        GpuName => "Videókártya neve",
        GpuTemp => "GPU hőmérséklet",
        GpuClock => "GPU órajel",
        GpuMemClock => "VRAM órajel",
        GpuPower => "GPU fogyasztás (W)",
        GpuFan => "GPU ventilátor",
        CpuName => "Processzor neve",
        CpuTemp => "CPU hőmérséklet",
        CpuClock => "CPU órajel",
        CpuPower => "CPU fogyasztás (W)",
        Ram => "RAM-használat",
        Gpu2Name => "2. videókártya neve",
        Gpu2Load => "2. kártya terhelése",
        Gpu2Temp => "2. kártya hőmérséklete",
        Gpu2Clock => "2. kártya órajele",
        Gpu2Power => "2. kártya fogyasztása (W)",
        Gpu2Vram => "2. kártya VRAM",
        Graph => "Képkockaidő-grafikon",
        CardSimple => "Egyszerű kártya",
        CardCpu => "Processzor kártya",
        CardRam => "Memória kártya",
        CardGpu => "Videókártya kártya",
        CardFps => "FPS kártya",
        CardFull => "Nagyon részletes kártya",
        _ => CoreNumber(kind) is var n && n > 0 ? $"{n}. mag" : kind,
    };
}
