/*
 * Looks into the followed game's process: the client size of its main window, the graphics API and
 * the upscaler libraries among its loaded modules, and the file version of its executable.
 * DetectedInfo bundles what a finished measurement's detection found. Failures are thrown, so the
 * caller can note them.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>Egy méréshez felismert adatok: beállításfájl, ablakméret, felskálázó modulok, játékverzió.</summary>
public sealed record DetectedInfo(DetectedSettings? Settings, string? WindowResolution, string[] Modules, string? GameVersion);

/// <summary>A futó játék folyamatának vizsgálata a folyamat azonosítója alapján.</summary>
public static class ProcessProbe
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out Rect rect);

    /// <summary>
    /// Name parts of the DLSS, FSR and XeSS libraries, e.g. nvngx_dlss.dll,
    /// amd_fidelityfx_dx12.dll, ffx_fsr2_api_x64.dll and libxess.dll.
    /// </summary>
    private static readonly string[] Upscalers = ["nvngx_dlss", "amd_fidelityfx", "ffx_fsr", "libxess"];

    /// <summary>A játék főablakának kliensmérete „SZxM" alakban, vagy null.</summary>
    public static string? ClientResolution(int pid)
    {
        using var p = Process.GetProcessById(pid);
        var hwnd = p.MainWindowHandle;
        if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out var r)) return null;
        var (w, h) = (r.Right - r.Left, r.Bottom - r.Top);
        return w > 0 && h > 0 ? $"{w}x{h}" : null;
    }

    public static string GraphicsApi(int pid) => HardwareNames.GraphicsApi(Modules(pid));

    /// <summary>A betöltött felskálázó könyvtárak fájlnevei.</summary>
    public static string[] UpscalerModules(int pid) =>
        Modules(pid).Where(m => Upscalers.Any(u => m.StartsWith(u, StringComparison.OrdinalIgnoreCase)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>A játék exe-jének fájlverziója, vagy null.</summary>
    public static string? GameVersion(int pid)
    {
        using var p = Process.GetProcessById(pid);
        var version = p.MainModule?.FileVersionInfo.FileVersion?.Trim();
        return string.IsNullOrEmpty(version) ? null : version;
    }

    private static List<string> Modules(int pid)
    {
        using var p = Process.GetProcessById(pid);
        return p.Modules.Cast<ProcessModule>().Select(m => Path.GetFileName(m.FileName)).ToList();
    }
}
