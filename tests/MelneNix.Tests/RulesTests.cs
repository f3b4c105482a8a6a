/*
 * The rules the jobs rest on: PresentMon's CSV, the machine names sent with an upload, the GPU
 * choice and its counters, the hardware names, the update checks and the version comparison.
 */
using System.Security.Cryptography;
using System.Text;
using MelneNix.Core;

namespace MelneNix.Tests;

public class RulesTests
{
    [Fact]
    public void PresentMonCsv_reads_rows_by_the_header_it_last_saw()
    {
        // Fields are found by the names in the last header seen. Rows before any header, the
        // header line itself, rows with a non-numeric frame time and rows with only two fields all
        // give null.
        var csv = new PresentMonCsv();
        Assert.Null(csv.Parse("Game.exe,1,16.6"));   // no header yet
        Assert.Null(csv.Parse("Application,ProcessID,MsBetweenPresents,MsGPUActive,PresentMode"));
        Assert.Equal(new PresentFrame("Game.exe", 42, 16.5, 12.25, "Hardware: Independent Flip"),
            csv.Parse("Game.exe,42,16.5,12.25,Hardware: Independent Flip"));
        Assert.Null(csv.Parse("Game.exe,42,nem szám,1,x"));
        Assert.Null(csv.Parse("Game.exe,42"));
        // A quoted field keeps its comma. A "?" process id reads as 0 and a "?" GPU time as null,
        // and a row without the PresentMode field gets an empty mode.
        Assert.Equal(new PresentFrame("My, Game.exe", 0, 8, null, ""), csv.Parse("\"My, Game.exe\",?,8,?"));

        // The new header replaces the old one. ProcessName now supplies the app and the frame time
        // moves to the second column.
        csv.Parse("ProcessName,MsBetweenPresents");   // a new layout mid-stream
        Assert.Equal(new PresentFrame("B.exe", 0, 7, null, ""), csv.Parse("B.exe,7"));
    }

    [Fact]
    public void MachineNames_override_only_typed_fields_and_keep_the_readings()
    {
        var detected = new MachineInfo { Nev = "PC", Cpu = "AMD Ryzen 7", Gpu = "RTX 4070", Ram = "32 GB", Alaplap = "B650", Driver = "566", Ujjlenyomat = "ab" };
        // Typed names are trimmed, so the whitespace-only Gpu is ignored and Nev is cut to 120
        // characters. The replaced CPU name is kept under eredeti_cpu. Apply works on a copy, so
        // the detected Extra stays empty.
        var names = new MachineNames { Cpu = " Intel Core i7\n", Gpu = "   ", Nev = new string('x', 200) };
        var m = names.Apply(detected);
        Assert.Equal(("Intel Core i7", "RTX 4070", "566", "ab", 120), (m.Cpu, m.Gpu, m.Driver, m.Ujjlenyomat, m.Nev.Length));
        Assert.Equal("AMD Ryzen 7", m.Extra["eredeti_cpu"]);
        Assert.False(m.Extra.ContainsKey("eredeti_gpu"));
        Assert.Empty(detected.Extra);
        Assert.True(new MachineNames { Ram = " " }.IsEmpty);
    }

    [Fact]
    public void GpuPicker_takes_a_present_choice_then_load_then_the_last_then_memory()
    {
        // Empty candidate list gives null. A name not in the list falls through to the other
        // rules. With no load, dGPU wins on the larger 12 over 0.5. With loads of 30 against 0.4,
        // iGPU wins even though dGPU was last. With no load, the last choice beats the larger
        // memory.
        GpuCandidate[] two = [new("iGPU", 0.5, 0), new("dGPU", 12, 0)];
        Assert.Null(GpuPicker.Pick([], "auto", null));
        Assert.Equal("iGPU", GpuPicker.Pick(two, "iGPU", null));
        Assert.Equal("dGPU", GpuPicker.Pick(two, "eltűnt", null));
        Assert.Equal("iGPU", GpuPicker.Pick([new("iGPU", 0.5, 30), new("dGPU", 12, 0.4)], GpuPicker.Auto, "dGPU"));
        Assert.Equal("iGPU", GpuPicker.Pick(two, GpuPicker.Auto, "iGPU"));
        // The first occurrence keeps its plain name. Later repeats are numbered from #2 in the
        // order they appear.
        Assert.Equal(["A", "A #2", "B", "A #3"], GpuPicker.UniqueKeys(["A", "A", "B", "A"]));
    }

    [Fact]
    public void GpuCounters_read_luid_and_pid_from_instance_names()
    {
        // Both the short and the zero-padded forms come out as eight upper-case hex digits per
        // part. A name with no luid gives null.
        Assert.Equal("0x00000000_0x0001C117", GpuCounters.ParseLuid("pid_9352_luid_0x0_0x1c117_phys_0_engtype_3D"));
        Assert.Equal(GpuCounters.Format(0, 0x1C117), GpuCounters.ParseLuid("luid_0x00000000_0x0001C117_phys_0"));
        Assert.Null(GpuCounters.ParseLuid("phys_0"));
        Assert.Equal(9352, GpuCounters.ParsePid("pid_9352_luid_0x0_0x1"));
        // The test expects 0 when pid is not at the front of the name, and when the number is too
        // large for an int.
        Assert.Equal(0, GpuCounters.ParsePid("luid_0x0_0x1_pid_9352_"));
        Assert.Equal(0, GpuCounters.ParsePid("pid_99999999999_luid"));
    }

    [Fact]
    public void HardwareNames_shorten_and_classify()
    {
        Assert.Equal("nvidia", HardwareNames.Vendor("NVIDIA GeForce RTX 3080"));
        Assert.Equal("amd", HardwareNames.Vendor("Radeon RX 7800 XT"));
        Assert.Equal("intel", HardwareNames.Vendor("Intel(R) Arc(TM) A770"));
        // A null name gives "" for the vendor.
        Assert.Equal("", HardwareNames.Vendor(null!));
        Assert.Equal("RTX 3080", HardwareNames.ShortGpu("NVIDIA GeForce RTX 3080"));
        Assert.Equal("R9 5900X", HardwareNames.ShortCpu("AMD Ryzen 9 5900X 12-Core Processor"));
        Assert.Equal("Core i7-12700K", HardwareNames.ShortCpu("12th Gen Intel(R) Core(TM) i7-12700K"));
        Assert.Equal("DDR5 6000", HardwareNames.RamKind("32 GB DDR5-6000"));
        // The × sign is accepted, and 3440 wide at 1440 is named UW 1440p. Text without a size
        // gives "".
        Assert.Equal(("1440p", "UW 1440p", "4K", ""), (HardwareNames.ResolutionName("2560x1440"),
            HardwareNames.ResolutionName("3440 × 1440"), HardwareNames.ResolutionName("3840x2160"), HardwareNames.ResolutionName("nagy")));
        // The lower-case d3d12.dll still yields D3D12, so module names are compared without regard
        // to case. D3D12 is chosen here even though D3D11.dll is also loaded.
        Assert.Equal("D3D12", HardwareNames.GraphicsApi(["kernel32.dll", "D3D11.dll", "d3d12.dll"]));
        Assert.Equal("", HardwareNames.GraphicsApi(["kernel32.dll"]));
    }

    [Fact]
    public void Updates_accept_only_trusted_links_and_matching_files()
    {
        // Only https on the default port, with no user part and exactly the listed host, passes. A
        // host that merely starts with the allowed name fails.
        Assert.True(Updates.Allowed("https://downloads.example/MelneNix-Setup.exe"));
        Assert.False(Updates.Allowed("http://downloads.example/s.exe"));
        Assert.False(Updates.Allowed("https://downloads.example:8443/s.exe"));
        Assert.False(Updates.Allowed("https://user@downloads.example/s.exe"));
        Assert.False(Updates.Allowed("https://downloads.example.evil/s.exe"));
        Assert.False(Updates.Allowed("nem url"));

        var data = Encoding.UTF8.GetBytes("telepítő");
        var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        using var file = new MemoryStream(data);
        // The stream starts at position 3, yet the match succeeds, so the hash is not taken from
        // the current position onward. The expected hash is trimmed. A wrong length, a changed
        // character or an empty hash all fail.
        file.Position = 3;
        Assert.True(Updates.Matches(file, data.Length, " " + hash + " "));
        Assert.False(Updates.Matches(file, data.Length + 1, hash));
        Assert.False(Updates.Matches(file, data.Length, hash.Replace(hash[0], hash[0] == 'a' ? 'b' : 'a')));
        Assert.False(Updates.Matches(file, data.Length, ""));
    }

    [Fact]
    public void VersionCompare_is_numeric_and_rejects_bad_text()
    {
        // Parts compare as numbers, so 10 beats 9 where a text comparison would not. Equal
        // versions, text that does not parse, and null all give false.
        Assert.True(VersionCompare.IsNewer("0.10.0", "0.9.9"));
        Assert.False(VersionCompare.IsNewer("0.1.0", "0.1.0"));
        Assert.False(VersionCompare.IsNewer("béta", "0.1.0"));
        Assert.False(VersionCompare.IsNewer("0.2.0", null!));
    }
}
