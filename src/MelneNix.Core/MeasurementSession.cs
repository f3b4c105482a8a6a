/*
 * Routes each presented frame through one lock into the live rolling readings, a recent window, a
 * history, and, during a run, the recording and its telemetry samples. A run starts with Start,
 * takes frames from OnFrame and load samples from OnTelemetry, and ends with Stop, which returns a
 * MeasurementResult. SavedMeasurement wraps that result with details about the game and the
 * upload. MeasurementStore keeps these records in one JSON file, reading the whole list and
 * rewriting it through a temporary file on every change.
 */
namespace MelneNix.Core;

/// <summary>
/// A host has one measurable at a time. Live readings and the recording follow a single
/// app: frames from any other app are not counted.
/// </summary>
public sealed class MeasurementSession
{
    /// <summary>
    /// Every method that reads or changes the session state takes this lock, so Stop cannot read
    /// the recording or the samples halfway through an add.
    /// </summary>
    private readonly object _lock = new();

    public GameTracker Tracker { get; } = new();

    /// <summary>Live readings of the app currently targeted.</summary>
    public RollingFps Live { get; } = new(1000);
    public FrameHistory History { get; } = new(240);

    /// <summary>The app the Recent readings are taken over, and that same app only - a second
    /// running does not pull in its frames.</summary>
    private string? _recentExe;
    private readonly RecentStats _recent = new(60_000);

    public FrameStats Recording { get; } = new();
    public bool IsRecording { get; private set; }
    public string? RecordingExe { get; private set; }
    public DateTime? RecordingStarted { get; private set; }
    public string? CurrentExe { get; private set; }

    /// <summary>The recording's reading while one is running, else the recent one - nothing
    /// until enough frames have arrived.</summary>
    public (double? Fps, double? Low1) Summary()
    {
        lock (_lock)
        {
            // The recording wins while a run is active. Both checks need more than 100 frames, so
            // at exactly 100 the recording is skipped and the recent reading is used.
            if (IsRecording && Recording.FrameCount > 100)
                return (Recording.AverageFps, Recording.Low1Fps);
            return _recent.Count > 100
                ? (_recent.AverageFps, _recent.LowFps(0.01)) : (null, null);
        }
    }

    /// <summary>While recording, the session belongs to the exe that opened it: another
    /// window taking the screen mid-run must not splice its frames into this one's
    /// percentiles.</summary>
    public void OnFrame(PresentFrame f, DateTime now)
    {
        lock (_lock)
        {
            Tracker.Observe(f.Application, now);
            // The tracker still observes every frame during a run, so CurrentTarget keeps
            // following the screen once the run ends.
            var target = IsRecording ? RecordingExe : Tracker.CurrentTarget(now);
            CurrentExe = target;   // the screen must not have to poll to see a switch
            // Frames from other apps still update the tracker and CurrentExe but add to no
            // statistics. App names are compared ignoring case.
            if (target == null || !string.Equals(f.Application, target, StringComparison.OrdinalIgnoreCase))
                return;

            Live.Add(f.FrametimeMs);
            // A change of target clears the recent window and the history but not Live.
            if (!string.Equals(_recentExe, target, StringComparison.OrdinalIgnoreCase))
            {
                // The window that decides an honest 1 % low cannot mix two apps' frames:
                // 60 s of both would not be either one.
                _recentExe = target;
                _recent.Clear();
                History.Clear();
            }
            _recent.Add(f.FrametimeMs);
            History.Add(f.FrametimeMs);
            // A process id of zero or less leaves the previously seen id in place.
            if (f.ProcessId > 0) LivePid = f.ProcessId;
            if (IsRecording)
            {
                Recording.Add(f.FrametimeMs);
                if (f.ProcessId > 0) _pid = f.ProcessId;
            }
        }
    }

    public int LivePid { get; private set; }

    private int _pid;
    private readonly List<double> _gpuSamples = new(), _cpuSamples = new(), _vramSamples = new();

    /// <summary>GPU and CPU load and VRAM use, sampled alongside the run's frames.</summary>
    public void OnTelemetry(double? gpuPct, double? cpuPct, double? vramGb)
    {
        lock (_lock)
        {
            // Samples outside a run are dropped. Null readings are skipped, so the averages in
            // Stop cover real readings only.
            if (!IsRecording) return;
            if (gpuPct is { } g) _gpuSamples.Add(g);
            if (cpuPct is { } c) _cpuSamples.Add(c);
            if (vramGb is { } v) _vramSamples.Add(v);
        }
    }

    public bool Start(DateTime now)
    {
        lock (_lock)
        {
            var target = Tracker.CurrentTarget(now);
            // Start fails only when the tracker has no target. Calling it during a run restarts
            // that run and discards the frames and samples gathered so far.
            if (target == null) return false;
            _pid = 0;
            Recording.Clear();
            _gpuSamples.Clear(); _cpuSamples.Clear(); _vramSamples.Clear();
            RecordingExe = target;
            RecordingStarted = now;
            IsRecording = true;
            return true;
        }
    }

    public MeasurementResult? Stop()
    {
        lock (_lock)
        {
            if (!IsRecording) return null;
            // Stop returns null when no run is active. The recorded frames stay in Recording until
            // the next Start.
            IsRecording = false;
            var exe = RecordingExe!;
            // GPU and CPU load are averaged and VRAM is taken at its peak, each null when no
            // sample arrived. Known is true when the tracker's Lookup finds the exe.
            return new MeasurementResult(
                exe, Tracker.DisplayName(exe), Tracker.Lookup(exe) != null,
                Recording.AverageFps, Recording.Low1Fps, Recording.Low01Fps,
                Recording.DurationSeconds, Recording.FrameCount,
                _gpuSamples.Count > 0 ? _gpuSamples.Average() : null,
                _cpuSamples.Count > 0 ? _cpuSamples.Average() : null,
                _vramSamples.Count > 0 ? _vramSamples.Max() : null,
                Recording.FpsHistogram(32, 480), _pid, RecordingStarted);
        }
    }
}

/// <summary>One finished recording: the frame-rate figures, the average loads and the peak
/// VRAM use sampled during it.</summary>
public sealed record MeasurementResult(
    string Exe, string Game, bool Known,
    double AverageFps, double Low1Fps, double Low01Fps,
    double DurationSeconds, int Frames,
    double? GpuLoad, double? CpuLoad, double? VramGb,
    int[] Histogram, int Pid = 0, DateTime? Started = null)
{
    /// <summary>The upload floor. Below it the percentiles ride on too few frames.</summary>
    public const double MinSeconds = 20;

    /// <summary>Whether the run is long enough to publish as it stands.</summary>
    public bool LongEnough => DurationSeconds >= MinSeconds;

    /// <summary>
    /// A null load is never GPU bound.
    /// </summary>
    public bool GpuBound => GpuLoad is >= 95;
}

/// <summary>A finished measurement, readable back from disk.</summary>
public sealed class SavedMeasurement
{
    /// <summary>
    /// Thirty-two hex digits without hyphens. A record read from the file keeps its stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set in local time when the object is created.
    /// </summary>
    public DateTime SavedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Read drops records whose Result is null, so loaded records always have one.
    /// </summary>
    public MeasurementResult Result { get; set; } = null!;
    public DetectedSettings? Settings { get; set; }

    /// <summary>The game window's resolution.</summary>
    public string? WindowResolution { get; set; }

    public string[] Modules { get; set; } = Array.Empty<string>();

    public string GpuName { get; set; } = "";

    public string? GameVersion { get; set; }

    /// <summary>When this record was uploaded - null while it is still only on disk here.</summary>
    public DateTime? UploadedAt { get; set; }

    /// <summary>Beküldve-e: az UploadedAt-ből, külön nem tároljuk.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Uploaded => UploadedAt != null;
}

/// <summary>
/// This machine's own record of its measurements.
///
/// A single JSON file, read in full and rewritten in full on every change: the number of
/// measurements one machine ever keeps is small enough that a database would only add a
/// dependency.
/// </summary>
public sealed class MeasurementStore
{
    /// <summary>Far more than a busy day's archive; old ones roll off the end, uploaded ones
    /// first, so the file cannot grow without bound.</summary>
    public const int MaxKept = 300;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public MeasurementStore(string path) => _path = path;

    /// <summary>Newest first - the only order anything here reads them in.</summary>
    public List<SavedMeasurement> Load()
    {
        List<SavedMeasurement> list;
        // A file that can be neither read nor set aside shows as empty; only changes fail on it.
        try { list = Read(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        { list = new List<SavedMeasurement>(); }
        // Add appends, so the file holds records oldest first. Reversing the list gives newest
        // first.
        list.Reverse();
        return list;
    }

    public void Add(SavedMeasurement m)
    {
        var list = Read();
        list.Add(m);
        // With 301 records and none uploaded, the oldest at index 0 is removed. With one uploaded,
        // that one goes instead, wherever it sits.
        while (list.Count > MaxKept)
        {
            var i = list.FindIndex(x => x.UploadedAt != null);
            list.RemoveAt(i >= 0 ? i : 0);
        }
        Write(list);
    }

    /// <summary>Records that this exact result was submitted and accepted, and when.</summary>
    public bool MarkUploaded(string id, DateTime when)
    {
        // An unknown id returns false and leaves the file unwritten.
        var list = Read();
        var x = list.FirstOrDefault(x => x.Id == id);
        if (x == null) return false;
        x.UploadedAt = when;
        Write(list);
        return true;
    }

    public bool Remove(string id)
    {
        var list = Read();
        // Every record with the id is removed, and false means none matched.
        if (list.RemoveAll(x => x.Id == id) == 0) return false;
        Write(list);
        return true;
    }

    private List<SavedMeasurement> Read()
    {
        // A missing file reads as empty and is not renamed.
        if (!File.Exists(_path)) return new List<SavedMeasurement>();
        try
        {
            // Materialised immediately, so callers get a list they can change freely.
            return (System.Text.Json.JsonSerializer
                .Deserialize<List<SavedMeasurement>>(File.ReadAllText(_path)) ?? new List<SavedMeasurement>())
                .Where(x => x?.Result != null && !string.IsNullOrEmpty(x.Id))
                .ToList();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read back must not take the one copy with it: set it aside.
            try { File.Move(_path, _path + ".bad", overwrite: true); } catch { }
            // After a failed read the next Write starts a new file, and a later failure replaces
            // the earlier .bad copy. If the rename failed too, the file may be intact, so the
            // error goes to the caller and no Write replaces it.
            if (File.Exists(_path)) throw;
            return new List<SavedMeasurement>();
        }
    }

    private void Write(List<SavedMeasurement> list)
    {
        // GetFullPath gives a relative path a directory, so GetDirectoryName has something to
        // return.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        // Serialising to the temporary file first means a failure here leaves the existing file
        // unchanged until the move replaces it.
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(list, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
