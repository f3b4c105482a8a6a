/*
 * Writes a readable diagnostics file of the last measurement beside the app's other local files:
 * the result's figures, what detection found and the notes it left. Its own failure is swallowed,
 * so it never breaks the measurement.
 */
using System.IO;
using System.Text;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>Az utolsó mérés diagnosztikai fájlja (%AppData%\MelneNix\diagnosztika.txt).</summary>
public static class Diagnostics
{
    private static string FilePath => Path.Combine(AppSettings.Dir, "diagnosztika.txt");

    public static void Write(MeasurementResult r, DetectedInfo info, List<string> notes)
    {
        try
        {
            var s = info.Settings;
            var text = new StringBuilder()
                .AppendLine($"Mérés: {r.Game} ({r.Exe}, pid {r.Pid}), kezdete: {r.Started:O}")
                .AppendLine($"Átlag {r.AverageFps:0.0} FPS · 1% low {r.Low1Fps:0.0} · 0,1% low {r.Low01Fps:0.0}")
                .AppendLine($"{r.DurationSeconds:0.0} mp · {r.Frames} képkocka · GPU {r.GpuLoad:0}% · CPU {r.CpuLoad:0}% · VRAM {r.VramGb:0.00} GB")
                .AppendLine(s == null ? "Beállításfájl: nincs"
                    : $"Beállításfájl ({s.Source}, {s.Reliability}): felbontás {s.Resolution}, beállítás {s.Preset}, "
                      + $"felskálázás {s.Upscaler}, frame gen {s.FrameGen}, ray tracing {s.RayTracing}, {s.Note}")
                .AppendLine($"Ablakméret: {info.WindowResolution} · játékverzió: {info.GameVersion}")
                .AppendLine("Modulok: " + string.Join(", ", info.Modules))
                .AppendLine("Jegyzetek:");
            foreach (var note in notes) text.AppendLine("- " + note);
            Directory.CreateDirectory(AppSettings.Dir);
            File.WriteAllText(FilePath, text.ToString());
        }
        catch { }
    }
}
