/*
 * The frame pipeline as MainWindow joins it: PresentMonRunner started on the PresentMon stand-in
 * (stubs/presentmon), its frames fed to MeasurementSession.OnFrame, a recording started and
 * stopped; and the runner's errors.
 */
using MelneNix.Core;

namespace MelneNix.Tests;

public class PresentMonPipelineTests
{
    /// <summary>
    /// Walks up from the test output folder until it finds the folder holding MelneNix.sln, then
    /// points into its stubs/presentmon folder. The walk relies on the solution file lying
    /// somewhere above the output folder.
    /// </summary>
    static string StandIn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "MelneNix.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "presentmon", "PresentMon");
    }

    /// <summary>
    /// Polls every 50 ms, up to 200 times (about 10 s), then asserts. A condition that never comes
    /// true fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task Frames_from_the_stand_in_reach_a_measurement_result()
    {
        // The started process inherits these process-wide variables. They also stay set for the
        // other tests in the same run.
        Environment.SetEnvironmentVariable("PRESENTMON_APP", "Bench.exe");
        Environment.SetEnvironmentVariable("PRESENTMON_FPS", "200");
        Environment.SetEnvironmentVariable("PRESENTMON_FRAMES", "0");
        var session = new MeasurementSession();
        using var pm = new PresentMonRunner();
        pm.Frame += f => session.OnFrame(f, DateTime.Now);
        pm.Start(StandIn());
        Assert.True(pm.Running);

        // Waits until the session follows Bench.exe before calling Start, because Start returns
        // false while no app is followed.
        await Until(() => session.CurrentExe == "Bench.exe");
        Assert.True(session.Start(DateTime.Now));
        await Until(() => session.Recording.FrameCount >= 150);
        var r = session.Stop()!;
        pm.Stop();

        Assert.Equal("Bench.exe", r.Exe);
        Assert.True(r.Pid > 0);
        // 200 FPS was asked for. The 190–210 range leaves room for timing jitter on the running
        // process.
        Assert.InRange(r.AverageFps, 190, 210);
        Assert.InRange(r.Low1Fps, 150, r.AverageFps);
    }

    [Fact]
    public async Task The_runner_reports_a_missing_executable_and_the_process_ending()
    {
        var errors = new List<string>();
        using var pm = new PresentMonRunner();
        // The lock pairs with the one in the wait below. The runner can add its end-of-process
        // error while the test reads the list.
        pm.Error += e => { lock (errors) errors.Add(e); };
        pm.Start(Path.Combine(Path.GetTempPath(), "nincs-ilyen", "PresentMon.exe"));
        // Assert.Single right after Start shows that a missing file is reported once, before Start
        // returns.
        Assert.StartsWith("Nem található a PresentMon", Assert.Single(errors));
        Assert.False(pm.Running);

        // A file that is there but cannot be started leaves the runner stopped, ready to start again.
        var notRunnable = Path.GetTempFileName();
        pm.Start(notRunnable);
        Assert.False(pm.Running);
        File.Delete(notRunnable);

        // With three frames to send, the process ends on its own. The runner then reports that and
        // stops running.
        Environment.SetEnvironmentVariable("PRESENTMON_FRAMES", "3");
        pm.Start(StandIn());
        await Until(() => { lock (errors) return errors.Contains("A PresentMon leállt."); });
        Assert.False(pm.Running);
    }
}
