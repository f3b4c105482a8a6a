/*
 * Defines the JSON shapes exchanged with the server: LiveSample holds one real-time frame-rate and
 * hardware reading, UploadResult is the server's reply to an upload, and MeasurementUpload is the
 * full report, which nests a MachineInfo under "gep". Every property has a fixed JsonPropertyName,
 * so renaming a C# member leaves the wire format unchanged, but editing an attribute string
 * changes it. The types hold no logic and no shared state. The defaults set at construction decide
 * what is sent for any field a caller leaves untouched.
 */
using System.Text.Json.Serialization;
namespace MelneNix.Core;

/// <summary>
/// Positional record: the property: target attaches each JsonPropertyName to the generated property
/// rather than to the constructor parameter. Nullable readings allow for values that can be
/// missing, and the trailing parameters default to null so callers may leave them out.
/// </summary>
public sealed record LiveSample(
    [property: JsonPropertyName("fps")] double Fps, [property: JsonPropertyName("ft")] double? Ft,
    [property: JsonPropertyName("low1")] double? Low1, [property: JsonPropertyName("gpu")] double? Gpu,
    [property: JsonPropertyName("cpu")] double? Cpu,
    [property: JsonPropertyName("vram")] double? Vram, [property: JsonPropertyName("jatek")] string? Jatek,
    [property: JsonPropertyName("rec")] bool Rec, [property: JsonPropertyName("gpu_temp")] double? GpuTemp = null,
    [property: JsonPropertyName("gpu_clock")] double? GpuClock = null, [property: JsonPropertyName("gpu_power")] double? GpuPower = null,
    [property: JsonPropertyName("cpu_clock")] double? CpuClock = null,
    [property: JsonPropertyName("cpu_temp")] double? CpuTemp = null, [property: JsonPropertyName("cpu_power")] double? CpuPower = null,
    [property: JsonPropertyName("mutat")] IReadOnlyList<string>? Show = null);

/// <summary>
/// Id, Figyelmeztetes and Hiba are nullable, so a reply without those keys still deserializes.
/// Kozzetetel is null when the record is constructed without it.
/// </summary>
public sealed record UploadResult(
    [property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("figyelmeztetes")] string? Figyelmeztetes, [property: JsonPropertyName("hiba")] string? Hiba,
    [property: JsonPropertyName("kozzetetel")] string? Kozzetetel = null);

public sealed class MachineInfo
{
    /// <summary>
    /// Environment.MachineName is read each time a MachineInfo is constructed, so every new
    /// instance starts with the local machine name unless it is overwritten.
    /// </summary>
    [JsonPropertyName("nev")] public string Nev { get; set; } = Environment.MachineName;
    /// <summary>
    /// The remaining text fields start as empty strings rather than null, so an unfilled field
    /// serializes as "".
    /// </summary>
    [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
    [JsonPropertyName("gpu")] public string Gpu { get; set; } = "";
    [JsonPropertyName("ram")] public string Ram { get; set; } = "";
    [JsonPropertyName("alaplap")] public string Alaplap { get; set; } = "";
    [JsonPropertyName("driver")] public string Driver { get; set; } = "";
    [JsonPropertyName("ujjlenyomat")] public string Ujjlenyomat { get; set; } = "";
    /// <summary>
    /// Starts as an empty dictionary so callers can add entries without a null check; if nothing is
    /// added, it serializes as an empty JSON object.
    /// </summary>
    [JsonPropertyName("extra")] public Dictionary<string, string> Extra { get; set; } = new();
}

public sealed class MeasurementUpload
{
    [JsonPropertyName("atlag_fps")] public double AtlagFps { get; set; }
    [JsonPropertyName("low1_fps")] public double Low1Fps { get; set; }
    [JsonPropertyName("low01_fps")] public double Low01Fps { get; set; }
    [JsonPropertyName("idotartam_mp")] public double IdotartamMp { get; set; }
    [JsonPropertyName("gpu_terheles")] public double? GpuTerheles { get; set; }
    [JsonPropertyName("cpu_terheles")] public double? CpuTerheles { get; set; }
    [JsonPropertyName("vram_gb")] public double? VramGb { get; set; }
    [JsonPropertyName("benchmark")] public bool Benchmark { get; set; }
    [JsonPropertyName("publikalas")] public string? Publikalas { get; set; }
    /// <summary>
    /// Each upload gets a fresh MachineInfo, so Gep is never null by default and carries the
    /// machine-name default.
    /// </summary>
    [JsonPropertyName("gep")] public MachineInfo Gep { get; set; } = new();
    [JsonPropertyName("jatek")] public string Jatek { get; set; } = "";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("felbontas")] public string Felbontas { get; set; } = "";
    [JsonPropertyName("beallitas")] public string Beallitas { get; set; } = "";
    [JsonPropertyName("felskalazas")] public string Felskalazas { get; set; } = "";
    [JsonPropertyName("frame_gen")] public string FrameGen { get; set; } = "";
    [JsonPropertyName("ray_tracing")] public string RayTracing { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a report goes out with this flag set unless a caller clears it.
    /// </summary>
    [JsonPropertyName("nyilvanos")] public bool Nyilvanos { get; set; } = true;
    /// <summary>
    /// Starts as an empty array, which serializes as [] rather than null; nothing here fixes a
    /// bucket count or width.
    /// </summary>
    [JsonPropertyName("frametime_hisztogram")] public int[] FrametimeHisztogram { get; set; } = Array.Empty<int>();

    [JsonPropertyName("meres_idopont")] public string MeresIdopont { get; set; } = "";
    [JsonPropertyName("jatek_verzio")] public string JatekVerzio { get; set; } = "";
    /// <summary>
    /// BeallitasForras and AppVerzio have non-empty defaults, so these keys are sent with those
    /// values whenever the caller leaves them unset.
    /// </summary>
    [JsonPropertyName("beallitas_forras")] public string BeallitasForras { get; set; } = "kezi";
    [JsonPropertyName("megjegyzes")] public string Megjegyzes { get; set; } = "";
    [JsonPropertyName("modulok")] public string[] Modulok { get; set; } = Array.Empty<string>();
    [JsonPropertyName("app_verzio")] public string AppVerzio { get; set; } = "0.1.0";
}
