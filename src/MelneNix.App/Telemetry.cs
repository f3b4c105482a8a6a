/*
 * Samples GPU and CPU hardware readings by combining Windows performance counters with the vendor
 * readers `NvmlReader` and `AmdReader`. The constructor lists the DXGI adapters, pairs each with
 * an NVML device or the AMD reader, opens the CPU, power and thermal counters, and then builds the
 * GPU counters. Each `Sample` call rebuilds those GPU counters when they are over ten seconds old.
 * It then sums the 3D engine load per adapter, asks `GpuPicker` for the main adapter, and
 * publishes everything as one `HwSample` in `Hw`. The counters are kept between calls, so they
 * must be disposed.
 */
using System.Diagnostics;
using MelneNix.Core;
namespace MelneNix.App;

public sealed class Telemetry : IDisposable
{
    /// <summary>
    /// Replaced wholesale by every `Refresh`, which disposes the previous counters first.
    /// </summary>
    private List<Engine> _eng = new();
    private List<Mem> _mem = new();
    private readonly NvmlReader _nvml = new();
    private readonly AmdReader? _amd;
    private readonly List<Adapter> _adapters = new();
    private readonly List<PerformanceCounter> _zones = new();
    private PerformanceCounter? _cpu;
    private PerformanceCounter? _cpuFreq, _cpuPerf, _cpuPower;
    private DateTime _lastRefresh;
    /// <summary>
    /// The key picked on the previous `Sample`; it is passed back into `GpuPicker.Pick` and then
    /// overwritten.
    /// </summary>
    private string _last = "";

    public bool CoresEnabled { get; set; }
    private readonly List<ulong> _coreMasks = CoreTopology.Masks();
    /// <summary>
    /// Created lazily on the first per-core read. A null entry keeps the list index equal to the
    /// logical processor number when that processor's counters could not be opened.
    /// </summary>
    private List<(PerformanceCounter util, PerformanceCounter freq, PerformanceCounter perf)?>? _threads;

    /// <summary>
    /// All fields stay null until the first `Sample`.
    /// </summary>
    public HwSample Hw { get; private set; } = new(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
    public string PrimaryName { get; private set; } = "";
    /// <summary>
    /// Leaves out the fallback adapter, which has no LUID.
    /// </summary>
    public IReadOnlyList<string> AdapterKeys => _adapters.Where(a => a.Luid is not null).Select(a => a.Key).ToList();
    public string Choice { get; set; } = "auto";

    public Telemetry(string knownGpu = "", string vendorOverride = "auto")
    {
        try
        {
            var found = Dxgi.List();
            var keys = GpuPicker.UniqueKeys(found.Select(f => f.Name));
            for (var i = 0; i < found.Count; i++)
                _adapters.Add(new Adapter { Key = keys[i], Name = found[i].Name, Luid = found[i].Luid, Vendor = found[i].VendorId, DedicatedGb = found[i].DedicatedGb });
        }
        catch { _adapters.Clear(); }

        // DXGI found nothing or threw, so one placeholder adapter is made from the NVML name or
        // `knownGpu`. Its vendor comes from the name, or is the NVIDIA id when NVML works at all,
        // otherwise 0.
        if (_adapters.Count == 0)
        {
            var name = string.IsNullOrWhiteSpace(_nvml.Name) ? knownGpu : _nvml.Name;
            var vid = HardwareNames.Vendor(name) switch { "nvidia" => 0x10DEu, "amd" => 0x1002u, "intel" => 0x8086u, _ => _nvml.Available ? 0x10DEu : 0u };
            _adapters.Add(new Adapter { Key = "", Name = name, Vendor = vid });
        }
        // A forced vendor is applied only to the adapter with the most dedicated memory.
        var ov = vendorOverride switch { "nvidia" => 0x10DEu, "amd" => 0x1002u, "intel" => 0x8086u, _ => (uint?)null };
        if (ov is uint o)
        {
            var big = _adapters.OrderByDescending(a => a.DedicatedGb).FirstOrDefault();
            if (big is not null) big.Vendor = o;
        }

        // NVIDIA adapters and NVML devices are both ranked by memory size and paired in that
        // order, so the largest adapter gets the largest device. Any extras on either side stay
        // unpaired.
        var nv = _adapters.Where(a => a.Vendor == 0x10DE).OrderByDescending(a => a.DedicatedGb).ToList();
        var devs = _nvml.Devices.OrderByDescending(d => d.VramTotal).ToList();
        for (var i = 0; i < nv.Count && i < devs.Count; i++) nv[i].NvDev = devs[i].Dev;
        // A lone placeholder adapter gets NVML's own best device, since there is no ranking to
        // pair by.
        if (_adapters.Count == 1 && _adapters[0].Luid is null) _adapters[0].NvDev = _nvml.Best;

        // Either a real AMD adapter or, when DXGI failed, the vendor is unknown and NVML is
        // absent, the placeholder. The AMD reader is only tried in that case.
        var amdMain = _adapters.Where(a => a.Vendor == 0x1002 || (a.Luid is null && a.Vendor == 0 && !_nvml.Available))
                               .OrderByDescending(a => a.DedicatedGb).FirstOrDefault();
        if (amdMain is not null)
        {
            _amd = new AmdReader();
            if (_amd.Available) { amdMain.Amd = true; if (string.IsNullOrEmpty(amdMain.Name)) amdMain.Name = _amd.Name; }
        }

        try
        {
            _cpuFreq = new PerformanceCounter("Processor Information", "Processor Frequency", "_Total");
            _cpuPerf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            // The first `NextValue` on a rate counter only primes it, so later reads have a
            // previous value to compare with.
            _cpuPerf.NextValue();
        }
        catch { _cpuFreq = _cpuPerf = null; }
        try
        {
            _cpu = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            _cpu.NextValue();
        }
        catch { _cpu = null; }
        try
        {
            var pc = new PerformanceCounterCategory("Energy Meter");
            var n = pc.GetInstanceNames();
            // Prefers an instance containing "PKG", then one containing "Package". With neither,
            // CPU power stays null.
            var pick = n.FirstOrDefault(x => x.Contains("PKG", StringComparison.OrdinalIgnoreCase))
                       ?? n.FirstOrDefault(x => x.Contains("Package", StringComparison.OrdinalIgnoreCase));
            if (pick is not null) { _cpuPower = new PerformanceCounter("Energy Meter", "Power", pick); _cpuPower.NextValue(); }
        }
        catch { _cpuPower = null; }
        try
        {
            foreach (var n in new PerformanceCounterCategory("Thermal Zone Information").GetInstanceNames())
                _zones.Add(new PerformanceCounter("Thermal Zone Information", "Temperature", n));
        }
        catch { _zones.Clear(); }

        Refresh();
    }

    private double? CpuPowerW()
    {
        try
        {
            if (_cpuPower is null) return null;
            var v = _cpuPower.NextValue() / 1000.0;
            // The raw value is divided by 1000, and readings outside 0 to 600 are treated as
            // missing.
            return v is > 0 and < 600 ? v : null;
        }
        catch { return null; }
    }

    private double? CpuTempC()
    {
        double? best = null;
        foreach (var z in _zones)
        {
            try
            {
                // Zone temperatures are converted from kelvin. The hottest zone between 15 and 115
                // °C wins, and if none qualifies the result is null.
                var c = z.NextValue() - 273.15;
                if (c > 15 && c < 115 && (best is null || c > best)) best = c;
            }
            catch { }
        }
        return best;
    }

    /// <summary>
    /// Rebuilds the GPU counters because engine instance names carry a process id, so new processes
    /// only appear after a rebuild.
    /// </summary>
    private void Refresh()
    {
        _lastRefresh = DateTime.Now;
        foreach (var e in _eng) e.C.Dispose();
        foreach (var m in _mem) m.C.Dispose();
        try
        {
            var c = new PerformanceCounterCategory("GPU Engine");
            _eng = c.GetInstanceNames().Where(n => n.EndsWith("engtype_3D"))
                .Select(n => new Engine(new PerformanceCounter("GPU Engine", "Utilization Percentage", n),
                                        GpuCounters.ParsePid(n), GpuCounters.ParseLuid(n))).ToList();
            foreach (var e in _eng) e.C.NextValue();
        }
        catch { _eng = new List<Engine>(); }
        try
        {
            var c = new PerformanceCounterCategory("GPU Adapter Memory");
            _mem = c.GetInstanceNames().Select(n => new Mem(new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", n),
                                                            GpuCounters.ParseLuid(n))).ToList();
        }
        catch { _mem = new List<Mem>(); }
    }

    /// <summary>
    /// An adapter with no LUID matches every counter, so the placeholder adapter aggregates all GPU
    /// counters.
    /// </summary>
    private static bool Same(string? luid, Adapter a) => a.Luid is null || string.Equals(luid, a.Luid, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A failed read counts as 0 instead of breaking the whole sample.
    /// </summary>
    private static float Safe(PerformanceCounter c) { try { return c.NextValue(); } catch { return 0; } }

    private GpuSample Build(Row r)
    {
        var a = r.A;
        (double? temp, double? clock, double? mclk, double? power, double? fan, double? vram, double? vramTotal) hw = default;
        // NVML is used when a device was paired, otherwise the AMD reader. The AMD reader gives no
        // VRAM, so the counter-based VRAM and the DXGI size fill in.
        if (a.NvDev != 0) hw = _nvml.Read(a.NvDev);
        else if (a.Amd && _amd is not null) { var s = _amd.Read(); hw = (s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, null, null); }
        return new GpuSample(a.Name, r.Load, hw.vram ?? r.Vram, hw.vramTotal ?? ((a.Luid is not null && a.DedicatedGb > 0) ? a.DedicatedGb : null),
                             hw.temp, hw.clock, hw.mclk, hw.power, hw.fan);
    }

    /// <summary>
    /// Returns GPU load, CPU load and GPU VRAM in GiB. The full set of readings goes to `Hw`.
    /// </summary>
    public (double? gpu, double? cpu, double? vram) Sample(int gamePid = 0)
    {
        // Counters older than ten seconds are rebuilt before reading.
        if ((DateTime.Now - _lastRefresh).TotalSeconds > 10) Refresh();

        double? cpu = null;
        try { if (_cpu is not null) cpu = Math.Min(100f, _cpu.NextValue()); } catch { }
        double? cpuClk = null;
        // Effective clock is base frequency times performance percent; for example 3000 MHz × 120
        // / 100 gives 3600 MHz.
        try { if (_cpuFreq is not null && _cpuPerf is not null) cpuClk = _cpuFreq.NextValue() * _cpuPerf.NextValue() / 100.0; } catch { }

        var eng = _eng.Select(e => (e, v: (double)Safe(e.C))).ToList();
        var mem = _mem.Select(m => (m, v: (double)Safe(m.C))).ToList();
        var rows = _adapters.Select(a =>
        {
            var e = eng.Where(x => Same(x.e.Luid, a)).ToList();
            var m = mem.Where(x => Same(x.m.Luid, a)).Select(x => x.v).ToList();
            // Engine loads are summed and capped at 100; for example, 60 and 55 give 100. `Game`
            // counts only the game process's engines, and VRAM is the largest dedicated usage in
            // GiB, so 4294967296 bytes becomes 4.0.
            return new Row(a, e.Count > 0 ? Math.Min(100, e.Sum(x => x.v)) : null,
                              gamePid > 0 ? e.Where(x => x.e.Pid == gamePid).Sum(x => x.v) : 0,
                              m.Count > 0 ? m.Max() / 1073741824.0 : null);
        }).ToList();

        var pick = GpuPicker.Pick(rows.Select(r => new GpuCandidate(r.A.Key, r.A.DedicatedGb, r.Game)).ToList(), Choice, _last);
        _last = pick;
        var main = rows.First(r => r.A.Key == pick);
        // The secondary GPU is the largest remaining adapter that has a LUID, so the placeholder
        // never appears as secondary.
        var other = rows.Where(r => r != main && r.A.Luid is not null).OrderByDescending(r => r.A.DedicatedGb).FirstOrDefault();

        var g = Build(main);
        GpuSample? g2 = other is null ? null : Build(other);
        PrimaryName = g.Name;
        var (ram, ramTotal) = SystemMemory.Read();
        var cpuPower = CpuPowerW();

        Hw = new HwSample(g.Load, cpu, g.VramGb, g.VramTotalGb, g.TempC, g.ClockMhz, g.MemClockMhz, g.PowerW, g.FanPct,
                          CpuTempC(), cpuClk is > 0 ? cpuClk : null, cpuPower, ram, ramTotal, g2, CoresEnabled ? ReadCores() : null);
        return (g.Load, cpu, g.VramGb);
    }

    private IReadOnlyList<CoreSample>? ReadCores()
    {
        if (_coreMasks.Count == 0) return null;
        // The per-core counters are opened once, for at most 64 processors, using instance names
        // in group 0.
        if (_threads is null)
        {
            _threads = new List<(PerformanceCounter, PerformanceCounter, PerformanceCounter)?>();
            var n = Math.Min(64, Environment.ProcessorCount);
            for (var i = 0; i < n; i++)
            {
                try
                {
                    var inst = "0," + i;
                    var u = new PerformanceCounter("Processor Information", "% Processor Utility", inst);
                    var f = new PerformanceCounter("Processor Information", "Processor Frequency", inst);
                    var p = new PerformanceCounter("Processor Information", "% Processor Performance", inst);
                    u.NextValue(); p.NextValue();
                    _threads.Add((u, f, p));
                }
                catch { _threads.Add(null); }
            }
        }
        var loads = new double?[_threads.Count];
        var clocks = new double?[_threads.Count];
        for (var i = 0; i < _threads.Count; i++)
        {
            // Skips processors whose counters failed to open, leaving their load and clock null.
            if (_threads[i] is not var (u, f, p)) continue;
            try
            {
                loads[i] = u.NextValue();
                var c = f.NextValue() * p.NextValue() / 100.0;
                clocks[i] = c > 0 ? c : null;
            }
            catch { }
        }
        // `Cores.Combine` receives per-logical-processor arrays together with the topology masks.
        return Cores.Combine(_coreMasks, loads, clocks);
    }

    public void Dispose()
    {
        if (_threads is not null)
            foreach (var t in _threads) { t?.util.Dispose(); t?.freq.Dispose(); t?.perf.Dispose(); }
        _cpu?.Dispose(); _cpuFreq?.Dispose(); _cpuPerf?.Dispose(); _cpuPower?.Dispose(); _nvml.Dispose(); _amd?.Dispose();
        foreach (var z in _zones) z.Dispose();
        foreach (var e in _eng) e.C.Dispose();
        foreach (var m in _mem) m.C.Dispose();
    }

    /// <summary>
    /// One 3D engine counter with the process and adapter parsed from its instance name.
    /// </summary>
    private sealed record Engine(PerformanceCounter C, int Pid, string? Luid);
    private sealed record Mem(PerformanceCounter C, string? Luid);
    /// <summary>
    /// `NvDev` is 0 when no NVML device was paired. `Amd` is set only when the AMD reader is
    /// available.
    /// </summary>
    private sealed class Adapter { public string Key = "", Name = ""; public string? Luid; public uint Vendor; public double DedicatedGb; public nint NvDev; public bool Amd; }
    /// <summary>
    /// One adapter's aggregated readings for a single `Sample`; `Game` feeds the picker.
    /// </summary>
    private sealed record Row(Adapter A, double? Load, double Game, double? Vram);
}
