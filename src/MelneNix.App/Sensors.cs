/*
 * Finds a graphics card once, at construction, then returns its live readings as nullable values,
 * with null for any reading that failed. NvmlReader loads nvml.dll, lists each device with its
 * video memory and picks the largest. AmdReader loads ADL and scores every AMD adapter by how much
 * data two query paths return. Its Read tries the PMLog record first and fills gaps with older
 * Overdrive calls. SystemMemory gives used and total physical memory in GiB. Native failures are
 * swallowed, so Available tells callers whether Read can return anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace MelneNix.App;

/// <summary>
/// NVIDIA-lekérdezés az nvml.dll-en át (NVIDIA-illesztőprogram): hőmérséklet, órajel,
/// teljesítmény, ventilátor, VRAM.
/// </summary>
public sealed class NvmlReader : IDisposable
{
    IntPtr _lib;
    IntPtr _dev;
    TempFn? _temp;
    ClockFn? _clock;
    UIntFn? _power;
    UIntFn? _fan;
    MemFn? _mem;
    ShutdownFn? _shutdown;

    /// <summary>
    /// True only once a device was chosen; the constructor's catch resets it, so a throw partway
    /// through leaves no device.
    /// </summary>
    public bool Available => _dev != IntPtr.Zero;
    public IntPtr Best => _dev;
    public string Name { get; private set; } = "";
    /// <summary>
    /// Lists every device whose handle and memory info could be read, with total VRAM in GiB. A
    /// device whose name query fails stays in the list with an empty name.
    /// </summary>
    public List<(IntPtr Dev, string Name, double VramTotal)> Devices { get; } = new();

    public NvmlReader()
    {
        try
        {
            // The bare name goes through the normal DLL search first; the NVSMI folder under
            // Program Files is tried only if that fails.
            var candidates = new[]
            {
                "nvml.dll",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvml.dll"),
            };
            foreach (var c in candidates)
                if (NativeLibrary.TryLoad(c, out _lib)) break;
            if (_lib == IntPtr.Zero) return;

            var init = Export<InitFn>("nvmlInit_v2");
            // A nonzero status means no NVML session, so nothing more is resolved and Available
            // stays false.
            if (init() != 0) return;
            _shutdown = Export<ShutdownFn>("nvmlShutdown");
            var count = Export<CountFn>("nvmlDeviceGetCount_v2");
            var getByIndex = Export<HandleFn>("nvmlDeviceGetHandleByIndex_v2");
            _temp = Export<TempFn>("nvmlDeviceGetTemperature");
            _clock = Export<ClockFn>("nvmlDeviceGetClockInfo");
            _power = Export<UIntFn>("nvmlDeviceGetPowerUsage");
            _fan = Export<UIntFn>("nvmlDeviceGetFanSpeed");
            _mem = Export<MemFn>("nvmlDeviceGetMemoryInfo");
            var getName = Export<NameFn>("nvmlDeviceGetName");

            // Minden kártya külön mérhető; a legtöbb VRAM-mal rendelkező lesz az alapértelmezett.
            if (count(out var n) != 0) return;
            var best = 0ul;
            for (uint i = 0; i < n; i++)
            {
                if (getByIndex(i, out var dev) != 0) continue;
                if (_mem(dev, out var m) != 0) continue;
                var name = "";
                var nbuf = new byte[96];
                if (getName(dev, nbuf, (uint)nbuf.Length) == 0)
                    name = Encoding.ASCII.GetString(nbuf).TrimEnd('\0');
                // Example: 8589934592 bytes total, divided by 2^30, becomes 8.0 GiB.
                Devices.Add((dev, name, m.Total / 1073741824.0));
                // The first readable device is always taken, then replaced only by a strictly
                // larger total, so of two 8 GiB cards the lower index wins.
                if (_dev == IntPtr.Zero || m.Total > best)
                {
                    _dev = dev;
                    best = m.Total;
                    Name = name;
                }
            }
        }
        catch
        {
            _dev = IntPtr.Zero;
            Devices.Clear();
        }
    }

    // Egyetlen meghiúsuló csatorna ne húzza be a többit.
    double? ReadScaled(UIntFn? f, IntPtr dev, double div = 1.0)
    {
        // Returns null if the function is unresolved, the handle is zero, the call returns a
        // nonzero status or it throws. Otherwise it returns the raw value over div, e.g. power
        // 215000 with div 1000 gives 215.
        try { return f is not null && dev != IntPtr.Zero && f(dev, out var v) == 0 ? v / div : null; }
        catch { return null; }
    }

    /// <summary>temp°C, clock Gfx MHz, mem MHz, power W, fan %, vramUsed GB, vramTotal GB.</summary>
    public (double?, double?, double?, double?, double?, double?, double?) Read() => Read(_dev);

    /// <summary>
    /// Accepts any handle, such as entries from Devices, not only Best. Each reading has its own
    /// try, so a failing or unresolved call nulls just its slot; a zero handle returns all nulls.
    /// </summary>
    public (double?, double?, double?, double?, double?, double?, double?) Read(IntPtr dev)
    {
        if (dev == IntPtr.Zero) return default;
        double? temp = null, clkG = null, clkM = null, vUsed = null, vTotal = null;
        try { if (_temp!(dev, 0, out var t) == 0) temp = t; } catch { }
        try { if (_clock!(dev, 0, out var c) == 0) clkG = c; } catch { }
        try { if (_clock!(dev, 2, out var c) == 0) clkM = c; } catch { }
        try { if (_mem!(dev, out var m) == 0) { vUsed = m.Used / 1073741824.0; vTotal = m.Total / 1073741824.0; } } catch { }
        return (temp, clkG, clkM, ReadScaled(_power, dev, 1000.0), ReadScaled(_fan, dev), vUsed, vTotal);
    }

    public void Dispose()
    {
        try { _shutdown?.Invoke(); } catch { }
    }

    /// <summary>
    /// GetExport throws on a missing name, which sends the constructor to its catch and leaves the
    /// reader unavailable.
    /// </summary>
    T Export<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));

    delegate int InitFn();
    delegate int CountFn(out uint count);
    delegate int HandleFn(uint index, out IntPtr dev);
    delegate int TempFn(IntPtr dev, int sensor, out uint value);
    delegate int ClockFn(IntPtr dev, int type, out uint value);
    delegate int UIntFn(IntPtr dev, out uint value);
    delegate int NameFn(IntPtr dev, byte[] name, uint len);
    delegate int MemFn(IntPtr dev, out Memory mem);
    delegate int ShutdownFn();
    [StructLayout(LayoutKind.Sequential)]
    struct Memory { public ulong Total, Free, Used; }
}

/// <summary>AMD ADL (atiadlxx/atiadlxy.dll): hőmérséklet, órajelek, PowerTune, ventilátor.</summary>
public sealed class AmdReader : IDisposable
{
    /// <summary>
    /// Records are read by hand. An adapter entry is 1572 bytes. The PMLog record is a 4-byte size
    /// field plus 256 slots of 8 bytes, 4 + 256 × 8 = 2052, held in a 4104-byte buffer.
    /// </summary>
    const int AdapterInfoSize = 1572;    // ADLAdapterInfo mérete
    const int LogSensors = 256;          // ADLSingleSensorData [256]
    const int LogSize = 2052;
    const int LogBuffer = 4104;
    const int ClockGfx = 1, ClockMem = 2;
    const int TempEdge = 8, TempGfx = 28;
    const int FanPercent = 15;
    const int AsicPower = 23, BoardPower = 73;

    IntPtr _lib, _ctx, _log;
    bool _usesLog, _usesOld;          // melyik olvasási út működik a kártyán
    LogFn? _query;
    TempFn? _temp; PerfFn? _perf; FanFn? _fan; PowerFn? _power;
    DestroyFn? _destroy;
    public bool Available => _adapter >= 0;
    int _adapter = -1;
    public string Name { get; private set; } = "";

    delegate IntPtr MallocCb(int size);
    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelneNix");
    static readonly string Marker = Path.Combine(Folder, "amd-init2.marker");
    /// <summary>
    /// The callback is kept in a static field so the delegate handed to ADL is never
    /// garbage-collected while native code may call it.
    /// </summary>
    static readonly MallocCb Alloc = size => Marshal.AllocCoTaskMem(size);

    public AmdReader()
    {
        var diag = new StringBuilder();
        try
        {
            // Előző futáson meghalt: az ADL kódját betöltve nem biztonságos újból megpróbálni.
            if (File.Exists(Marker)) return;
            if (!NativeLibrary.TryLoad("atiadlxx.dll", out _lib) &&
                !NativeLibrary.TryLoad("atiadlxy.dll", out _lib)) return;

            Directory.CreateDirectory(Folder);
            // The marker is written before any ADL call. The finally deletes it only when
            // diagnostics exist, and every path from here writes some, so it survives only if the
            // process dies inside ADL; later runs then skip AMD entirely.
            File.WriteAllText(Marker, DateTime.Now.ToString("O"));

            var create = Export<CreateFn>("ADL2_Main_Control_Create");
            if (create(Alloc, 1, out _ctx) != 0 || _ctx == IntPtr.Zero)
            {
                diag.AppendLine("ADL2_Main_Control_Create: sikertelen");
                return;
            }
            _destroy = Export<DestroyFn>("ADL2_Main_Control_Destroy");
            var numberOfAdapters = Export<CountFn>("ADL2_Adapter_NumberOfAdapters_Get");
            var infoGet = Export<InfoFn>("ADL2_Adapter_AdapterInfo_Get");
            // These query exports are optional: a missing one disables only its path, while the
            // create, count and info exports above must exist.
            _query = OptionalExport<LogFn>("ADL2_New_QueryPMLogData_Get");
            _temp = OptionalExport<TempFn>("ADL2_OverdriveN_Temperature_Get");
            _perf = OptionalExport<PerfFn>("ADL2_OverdriveN_PerformanceStatus_Get");
            _fan = OptionalExport<FanFn>("ADL2_Overdrive6_FanSpeed_Get");
            _power = OptionalExport<PowerFn>("ADL2_Overdrive6_CurrentPower_Get");
            _log = Marshal.AllocCoTaskMem(LogBuffer);

            // A count outside 1 to 64 is rejected before the info buffer is sized at 1572 × n
            // bytes, e.g. 4 entries take 6288 bytes.
            if (numberOfAdapters(_ctx, out var n) != 0 || n <= 0 || n > 64)
            {
                diag.AppendLine("nincs olvasható kártya");
                return;
            }
            var buffer = Marshal.AllocCoTaskMem(AdapterInfoSize * n);
            try
            {
                // AllocCoTaskMem does not zero memory, so the buffer is cleared so entries the
                // driver leaves unfilled read as zeros and empty strings.
                for (int i = 0; i < AdapterInfoSize * n; i++) Marshal.WriteByte(buffer, i, 0);
                int rc = infoGet(_ctx, buffer, AdapterInfoSize * n);
                diag.AppendLine($"kártyabejegyzés: {n}, AdapterInfo: {rc}, méret: {Marshal.ReadInt32(buffer)}");
                if (rc != 0) return;
                int best = 0;
                for (int i = 0; i < n; i++)
                {
                    // Each entry is read at fixed byte offsets: index at 4, a string at 8, vendor
                    // number at 276 and name at 280. Strings are cut at the first NUL.
                    var p = buffer + i * AdapterInfoSize;
                    int index = Marshal.ReadInt32(p, 4);
                    if (index is < 0 or > 1024) continue;
                    var uuid = Marshal.PtrToStringAnsi(p + 8, LogSensors)?.Split('\0')[0] ?? "";
                    int vendor = Marshal.ReadInt32(p, 276);
                    bool amd = vendor == 0x1002 || vendor == 1002 || uuid.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase);
                    if (!amd) continue;
                    var name = Marshal.PtrToStringAnsi(p + 280, LogSensors)?.Split('\0')[0].Trim() ?? "";

                    // Két olvasási út: a PMLog-rekord és a régi egyedi Overdrive-hívások;
                    // az a kártya nyer, amelyiken több adat olvasható.
                    var pmLog = Query(index);
                    bool old = _temp is not null && _temp(_ctx, index, 1, out var tc) == 0 && tc > 0;
                    // The score is the PMLog sensor count plus one for a working old temperature
                    // call, e.g. 12 sensors plus a reading give 13. Because best starts at 0, an
                    // adapter scoring 0 is never chosen, and on a tie the earlier entry stays.
                    int score = (pmLog is null ? 0 : pmLog.Count) + (old ? 1 : 0);
                    diag.AppendLine($"#{index} {name} gyártó={vendor} régi={old} PMLog={(pmLog is null ? "nincs" : string.Join(' ', pmLog.Select(x => $"{x.Key}={x.Value}")))}");
                    if (score > best)
                    {
                        best = score;
                        _adapter = index;
                        Name = name;
                        _usesLog = pmLog is { Count: > 0 };
                        _usesOld = old;
                    }
                }
                diag.AppendLine($"választott: {_adapter}");
            }
            finally { Marshal.FreeCoTaskMem(buffer); }
        }
        catch (Exception ex) { _adapter = -1; diag.AppendLine("hiba: " + ex.Message); }
        finally
        {
            if (diag.Length > 0)
            {
                try { File.WriteAllText(Path.Combine(Folder, "amd.log"), diag.ToString()); } catch { }
                try { File.Delete(Marker); } catch { }
            }
        }
    }

    /// <summary>Egy adapter összes támogatott mérőpontja; null, ha nincs ilyen.</summary>
    Dictionary<int, int>? Query(int adapter)
    {
        if (_query is null || _log == IntPtr.Zero) return null;
        // Reuses the shared _log buffer: it is cleared, then its first int is set to the record
        // size. Because of this, Query and Read must not overlap.
        for (int i = 0; i < LogBuffer; i += 4) Marshal.WriteInt32(_log, i, 0);
        Marshal.WriteInt32(_log, 0, LogSize);
        if (_query(_ctx, adapter, _log) != 0) return null;
        var found = new Dictionary<int, int>();
        // Slot i sits at 4 + i × 8: a nonzero first int marks the sensor supported and the next
        // int is its value, so slot 255 ends exactly at byte 2052.
        for (int i = 0; i < LogSensors; i++)
        {
            if (Marshal.ReadInt32(_log, 4 + i * 8) == 0) continue;
            found[i] = Marshal.ReadInt32(_log, 8 + i * 8);
        }
        // Returns null rather than an empty map, which scoring and Read both treat as no PMLog
        // data.
        return found.Count > 0 ? found : null;
    }

    /// <summary>
    /// Keeps v only in (min, max]. With min 0 a zero reading is dropped, so the PMLog fan range
    /// uses -1 to let 0 % through.
    /// </summary>
    static double? Ok(double v, double min, double max) => v > min && v <= max ? v : null;

    /// <summary>temp°C, Gfx MHz, mem MHz, power W, fan %.</summary>
    public (double?, double?, double?, double?, double?) Read()
    {
        if (_adapter < 0) return default;
        double? temp = null, clkG = null, clkM = null, pwr = null, fan = null;

        // PMLog-rekord: elsőként ebből olvasunk.
        try
        {
            if (_usesLog && Query(_adapter) is { } v)
            {
                static double? At(Dictionary<int, int> d, int sensor, double min, double max)
                    => d.TryGetValue(sensor, out var r) ? Ok(r, min, max) : null;
                // All readings start null, so these ??= simply assign. Edge temperature wins over
                // graphics temperature, and board power over ASIC power.
                temp ??= At(v, TempEdge, 0, 150) ?? At(v, TempGfx, 0, 150);
                clkG ??= At(v, ClockGfx, 0, 6000);
                clkM ??= At(v, ClockMem, 0, 15000);
                pwr ??= At(v, BoardPower, 0, 1000) ?? At(v, AsicPower, 0, 1000);
                fan ??= At(v, FanPercent, -1, 100);            // 0% = álló ventilátor, nem hiba
            }
        }
        catch { }

        // Régi, egyedi hívások: csak a PMLog-ból hiányzó értékeket pótolják.
        if (_usesOld)
        {
            // The value comes in thousandths of a degree, e.g. 65000 gives 65 °C.
            try { if (temp is null && _temp is not null && _temp(_ctx, _adapter, 1, out int mc) == 0) temp = Ok(mc / 1000.0, 0, 150); } catch { }
            try
            {
                if (clkG is null || clkM is null)
                {
                    var p = new Perf();
                    if (_perf is not null && _perf(_ctx, _adapter, ref p) == 0)
                    {
                        // One call fills whichever clock is still missing, divided by 100, e.g.
                        // 250000 gives 2500 MHz.
                        clkG ??= Ok(p.CoreClock / 100.0, 0, 6000);
                        clkM ??= Ok(p.MemoryClock / 100.0, 0, 15000);
                    }
                }
            }
            catch { }
            try
            {
                if (fan is null && _fan is not null)
                {
                    var f = new Fan { SpeedType = 1 };
                    // Unlike the PMLog path, a 0 % reading is dropped here and stays null.
                    if (_fan(_ctx, _adapter, ref f) == 0) fan = Ok(f.Percent, 0, 100);
                }
            }
            catch { }
            // The raw value is scaled by 1/256, e.g. 38400 gives 150 W.
            try { if (pwr is null && _power is not null && _power(_ctx, _adapter, 0, out int w) == 0) pwr = Ok(w / 256.0, 0, 1000); } catch { }
        }

        return (temp, clkG, clkM, pwr, fan);
    }

    public void Dispose()
    {
        // Destroys the context only if one was made and frees the PMLog buffer. Resetting _adapter
        // makes Available false and makes Read return all nulls.
        try { if (_ctx != IntPtr.Zero) _destroy?.Invoke(_ctx); } catch { }
        if (_log != IntPtr.Zero) { Marshal.FreeCoTaskMem(_log); _log = IntPtr.Zero; }
        _ctx = IntPtr.Zero;
        _adapter = -1;
    }

    T Export<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));
    T? OptionalExport<T>(string name) where T : Delegate
        => NativeLibrary.TryGetExport(_lib, name, out var p) ? Marshal.GetDelegateForFunctionPointer<T>(p) : null;

    delegate int CreateFn(MallocCb cb, int enumConnected, out IntPtr ctx);
    delegate int DestroyFn(IntPtr ctx);
    delegate int InfoFn(IntPtr ctx, IntPtr buf, int size);
    delegate int CountFn(IntPtr ctx, out int n);
    delegate int LogFn(IntPtr ctx, int adapter, IntPtr output);
    delegate int TempFn(IntPtr ctx, int adapter, int type, out int milliC);
    delegate int PerfFn(IntPtr ctx, int adapter, ref Perf p);
    delegate int FanFn(IntPtr ctx, int adapter, ref Fan f);
    delegate int PowerFn(IntPtr ctx, int adapter, int type, out int value);

    [StructLayout(LayoutKind.Sequential)]
    struct Fan { public int SpeedType, Percent, Rpm; }

    [StructLayout(LayoutKind.Sequential)]
    struct Perf
    {
        public int CoreClock, MemoryClock, DceClock, GfxClock, UvdClock, VceClock;
        public int GpuActivity, CoreLevel, MemLevel, DceLevel, GfxLevel, UvdLevel, VceLevel;
        public int BusSpeed, BusLanes, MaxBusLanes, Vddc, Vddci;
    }
}

public static class SystemMemory
{
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemStatus s);

    [StructLayout(LayoutKind.Sequential)]
    struct MemStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    public static (double? used, double? total) Read()
    {
        try
        {
            // GlobalMemoryStatusEx needs Length set to the struct size before the call.
            var s = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
            if (!GlobalMemoryStatusEx(ref s)) return (null, null);
            // Used is total minus available physical memory, e.g. 16 GiB total and 6 GiB free give
            // (10, 16).
            return ((s.TotalPhys - s.AvailPhys) / 1073741824.0, s.TotalPhys / 1073741824.0);
        }
        catch { return (null, null); }
    }
}
