/*
 * Turns raw hardware strings into short display forms using regular expressions. It guesses a
 * vendor from a name, strips brand words from GPU and CPU names, reduces RAM text to type and
 * speed, names a resolution and picks a graphics API from loaded module names. Each method returns
 * an empty string when nothing matches, and the string-based methods treat null input as empty.
 */
using System.Text.RegularExpressions;

namespace MelneNix.Core;

/// <summary>
/// Hardvernevek (GPU, CPU, RAM, felbontás, grafikus API) egységes, rövid formára hozása.
/// </summary>
public static class HardwareNames
{
    public static string Vendor(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        // The checks run in order, so a name containing both "nvidia" and "amd" gives "nvidia".
        if (n.Contains("nvidia") || n.Contains("geforce") || Regex.IsMatch(n, @"\b(rtx|gtx)\b")) return "nvidia";
        if (n.Contains("amd") || n.Contains("radeon") || n.Contains("ryzen") || Regex.IsMatch(n, @"\brx ?\d")) return "amd";
        if (n.Contains("intel") || Regex.IsMatch(n, @"\b(arc|core i\d|i[3579]-)")) return "intel";
        return "";
    }

    /// <summary>
    /// Collapses the gaps left by the removals, e.g. "NVIDIA GeForce RTX 3080" becomes "  RTX 3080"
    /// after the replace and then "RTX 3080".
    /// </summary>
    static string Squash(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>"NVIDIA GeForce RTX 3080" → "RTX 3080".</summary>
    public static string ShortGpu(string name) =>
        Squash(Regex.Replace(name ?? "",
            @"\((R|TM)\)|NVIDIA|GeForce|AMD|Radeon(?= (RX|VII))|Intel|Laptop GPU|Graphics$", "",
            RegexOptions.IgnoreCase));

    /// <summary>"AMD Ryzen 9 5900X 12-Core Processor" → "R9 5900X".</summary>
    public static string ShortCpu(string name) =>
        Squash(Regex.Replace(
            Regex.Replace(
                Regex.Replace(name ?? "",
                    @"\((R|TM)\)|@.*$|\bCPU\b|\bProcessor\b|\b\d+-Core\b|\bwith .*$|\b\d+th Gen\b", "",
                    RegexOptions.IgnoreCase),
                @"\bAMD\b|\bIntel\b", "", RegexOptions.IgnoreCase),
            @"Ryzen (\d)", "R$1", RegexOptions.IgnoreCase));

    public static string RamKind(string ram)
    {
        // The speed group is optional: "DDR4-3200" gives "DDR4 3200", while a bare "ddr5" gives
        // "DDR5" because Squash trims the trailing space.
        var m = Regex.Match(ram ?? "", @"(DDR\d)(?:[- ](\d{3,5}))?", RegexOptions.IgnoreCase);
        if (!m.Success) return "";
        return Squash(m.Groups[1].Value.ToUpperInvariant() + " " + m.Groups[2].Value);
    }

    /// <summary>"2560x1440" → "1440p", "1920x1080" → "1080p", "3840x2160" → "4K", "3440x1440" → "UW 1440p".</summary>
    public static string ResolutionName(string resolution)
    {
        var m = Regex.Match(resolution ?? "", @"(\d{3,5})\s*[x×]\s*(\d{3,5})");
        if (!m.Success) return "";
        var w = int.Parse(m.Groups[1].Value);
        var h = int.Parse(m.Groups[2].Value);
        // Any height of 2000 or more counts as 4K; a width of at least twice the height adds "UW",
        // e.g. 3440x1440 gives 3440 ≥ 2880 and so "UW 1440p".
        if (h >= 2000) return "4K";
        return (w >= h * 2 ? "UW " : "") + $"{h}p";
    }

    public static string GraphicsApi(IEnumerable<string> modules)
    {
        var s = modules.Select(m => m.ToLowerInvariant()).ToHashSet();
        // The checks follow a fixed priority, so a process loading both d3d12.dll and d3d11.dll
        // reports D3D12.
        if (s.Contains("d3d12.dll")) return "D3D12";
        if (s.Contains("vulkan-1.dll")) return "Vulkan";
        if (s.Contains("d3d11.dll")) return "D3D11";
        if (s.Contains("d3d9.dll")) return "D3D9";
        if (s.Contains("opengl32.dll")) return "OpenGL";
        return "";
    }
}
