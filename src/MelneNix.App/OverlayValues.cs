/*
 * Bundles every reading the overlay shows into one immutable record; only the first eight values
 * are required, the rest default to empty strings, null or zero, and Sample supplies a fixed
 * preview set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>All values the overlay can show in one place.</summary>
public sealed record OverlayValues(
    double Fps, double FrametimeMs,
    double? Low1, double? Gpu, double? Cpu, double? VramGb,
    string Game, bool Recording,
    HwSample Hw = default!, string GpuName = "", string CpuName = "", double[]? Frames = null,
    double? AvgFps = null, double? RecentLow1 = null,
    string RamKind = "", string Preset = "", string Resolution = "", string Api = "",
    double RecSeconds = 0, string GpuVendor = "")
{
    /// <summary>
    /// Built once and shared. The 120 frame times swing 0.8 ms around 6.9 ms, with 9 ms spikes at i
    /// = 0, 41 and 82 (i = 41 gives about 16.65 ms). Core i has load (i*37+12)%100, so core 1 is at
    /// 49, and every third core runs at 5350.
    /// </summary>
    public static OverlayValues Sample { get; } = new(
        144, 6.9, 98, 87, 41, 6.24,
        "Játék neve", true, new HwSample(null, null, null, 12, 64, 2520, 10501, 215, 48, null, 4850, null, 14.2, 32,
            new GpuSample("AMD Radeon Graphics", 6, 0.4, 0.5, 44, 600, null, 8, null),
            Enumerable.Range(0, 24).Select(i => new CoreSample((i * 37 + 12) % 100, i % 3 == 0 ? 5350 : 2675)).ToArray()),
        "NVIDIA GeForce RTX 4070", "AMD Ryzen 7 5800X3D",
        Enumerable.Range(0, 120).Select(i => 6.9 + Math.Sin(i / 5.0) * 0.8 + (i % 41 == 0 ? 9 : 0)).ToArray(),
        138, 98, "DDR5 6000", "Ultra", "3840x2160", "D3D12", 12);
}
