/*
 * Turns PresentMon's CSV stdout into typed frame records as they stream in. PresentMonRunner
 * starts the tool as a child process with redirected output and feeds each stdout line to one
 * shared PresentMonCsv. It raises Frame for every parsed row, and Error for stderr lines, a
 * missing executable or the process exiting. The parser must see a header line before any data
 * row, because the header sets the column indexes that later rows are read by.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelneNix.Core;

/// <summary>Egy frame a játékból: a Microsoft PresentMon-ja figyelte ki ETW-n (admin, valós időben).</summary>
public readonly record struct PresentFrame(
    string Application,
    int ProcessId,
    double FrametimeMs,
    double? GpuBusyMs,
    string PresentMode);

/// <summary>
/// A <c>PresentMon --output_stdout --session_name … --no_console_stats --no_track_input</c> CSV-je.
/// Az oszlopfejlécből derül ki a felépítése (a v1.x óta sokat bővült a PresentMon).
/// </summary>
public sealed class PresentMonCsv
{
    public bool HasHeader { get; private set; }

    /// <summary>
    /// Column indexes from the latest header; -1 means the column is absent, and only a missing
    /// frame-time column stops rows from parsing.
    /// </summary>
    int _app = -1, _pid = -1, _ft = -1, _gpuBusy = -1, _mode = -1;

    public PresentFrame? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var cols = Split(line);

        // A header may arrive again mid-stream; each one replaces every index, so a changed column
        // layout is followed from then on.
        if (cols[0] == "Application" || cols[0] == "ProcessName") { ReadHeader(cols); return null; }
        if (!HasHeader) return null;
        // Rows too short to hold the frame-time column, or whose value is not a number, are
        // dropped; the other columns fall back to "", 0 or null instead.
        if (_ft < 0 || cols.Count <= _ft) return null;
        if (!double.TryParse(cols[_ft], NumberStyles.Float, CultureInfo.InvariantCulture, out var ft)) return null;

        string app = _app >= 0 && _app < cols.Count ? cols[_app] : "";
        int pid = _pid >= 0 && _pid < cols.Count && int.TryParse(cols[_pid], out var p) ? p : 0;
        // Stays null when the column is missing or not numeric, so callers can tell "not reported"
        // apart from a real zero.
        double? busy = _gpuBusy >= 0 && _gpuBusy < cols.Count
                       && double.TryParse(cols[_gpuBusy], NumberStyles.Float, CultureInfo.InvariantCulture, out var gb)
            ? gb : null;
        string mode = _mode >= 0 && _mode < cols.Count ? cols[_mode] : "";

        return new PresentFrame(app, pid, ft, busy, mode);
    }

    void ReadHeader(List<string> cols)
    {
        // Tries the aliases in order and returns the first hit, so earlier names win when a header
        // carries several.
        int Find(string[] names)
        {
            foreach (var n in names)
            {
                int i = cols.IndexOf(n);
                if (i >= 0) return i;
            }
            return -1;
        }
        _app = Find(new[] { "Application", "ProcessName" });
        _pid = Find(new[] { "ProcessID", "ProcessId" });
        _ft = Find(new[] { "MsBetweenPresents", "FrameTime", "msBetweenPresents" });
        _gpuBusy = Find(new[] { "MsGPUBusy", "GPUBusy", "MsGPUActive", "msGPUActive" });
        _mode = Find(new[] { "PresentMode" });
        // Example: header "Application,ProcessID,MsBetweenPresents" gives _app 0, _pid 1, _ft 2,
        // the rest -1, and HasHeader true.
        HasHeader = _ft >= 0;
    }

    /// <summary>
    /// Quotes toggle a flag under which commas stay part of the field, and the quote characters
    /// themselves are dropped; each field is trimmed, e.g. a,"b,c", d gives [a] [b,c] [d].
    /// </summary>
    static List<string> Split(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (var c in line)
        {
            if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { result.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is added after the loop, so every line yields at least one item and
        // cols[0] in Parse is always valid.
        result.Add(current.ToString().Trim());
        return result;
    }
}

/// <summary>
/// Valós idejű frame-figyelés a PresentMon-nal. A PresentMon-nak admin jog kell az ETW-hez;
/// külön processzként indul.
/// </summary>
public sealed class PresentMonRunner : IDisposable
{
    readonly PresentMonCsv _csv = new();
    Process? _proc;

    public event Action<PresentFrame>? Frame;
    public event Action<string>? Error;

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");

    public void Start(string? exePath = null)
    {
        // Calling Start while the process is still alive does nothing.
        if (Running) return;
        string path = exePath ?? DefaultPath;
        if (!File.Exists(path)) { Error?.Invoke("Nem található a PresentMon: " + path); return; }

        var si = new ProcessStartInfo(path)
        {
            // --stop_existing_session: ha korábbról maradt élő session, ne csak sóhajtson, hanem álljon le
            Arguments = "--output_stdout --session_name MelneNix --stop_existing_session " +
                        "--no_console_stats --no_track_input",
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true
        };
        // A process that ended on its own is released before the next one takes its place.
        _proc?.Dispose();
        _proc = new Process { StartInfo = si, EnableRaisingEvents = true };
        // These callbacks run on a thread-pool thread, so Frame handlers are not called on the
        // thread that called Start.
        _proc.OutputDataReceived += (_, e) => { if (e.Data is not null && _csv.Parse(e.Data) is { } f) Frame?.Invoke(f); };
        _proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Error?.Invoke(e.Data!); };
        // Exited is raised only because EnableRaisingEvents is set above.
        _proc.Exited += (_, _) => Error?.Invoke("A PresentMon leállt.");
        // A process that cannot be started is not kept, so Running reads false and Start can
        // be called again.
        try { _proc.Start(); }
        catch (System.ComponentModel.Win32Exception) { _proc.Dispose(); _proc = null; return; }
        // Asynchronous reads may only begin after Start; each callback carries one line, which is
        // the unit Parse expects.
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    public void Stop()
    {
        // Any exception from Kill is swallowed so Stop always reaches the dispose and reset, which
        // also makes repeated Stop calls harmless.
        try { if (Running) _proc!.Kill(entireProcessTree: true); } catch { }
        _proc?.Dispose();
        _proc = null;
    }

    public bool Running => _proc is { HasExited: false };
    public void Dispose() => Stop();
}
