/*
 * The measurement session as MainWindow joins it: PresentMon frames through OnFrame, telemetry
 * through OnTelemetry, Start and Stop; the live readings; and the frame statistics they rest on.
 */
using MelneNix.Core;

namespace MelneNix.Tests;

public class SessionTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    /// <summary>Feeds frames of one app on a running clock, and returns the clock.</summary>
    static DateTime Feed(MeasurementSession s, DateTime t, string app, int count, double ms, int pid = 42)
    {
        for (var i = 0; i < count; i++)
        {
            t = t.AddMilliseconds(ms);
            s.OnFrame(new PresentFrame(app, pid, ms, null, ""), t);
        }
        return t;
    }

    [Fact]
    public void Recording_gives_the_followed_games_figures_and_ignores_other_apps()
    {
        var s = new MeasurementSession();
        s.Tracker.SetCatalog([new GameInfo("Teszt Játék", ["Game.exe"])]);
        Assert.False(s.Start(T0));   // nothing followed yet

        var t = Feed(s, T0, "Game.exe", 300, 10);
        t = Feed(s, t, "Other.exe", 50, 5);
        Assert.True(s.Start(t));
        s.OnTelemetry(97, 40, 6.5);
        t = Feed(s, t, "Game.exe", 2475, 10);
        t = Feed(s, t, "Other.exe", 500, 2);
        Feed(s, t, "Game.exe", 25, 40);
        s.OnTelemetry(99, 60, 7.25);
        s.OnTelemetry(null, null, null);

        var r = s.Stop()!;
        Assert.Equal(("Game.exe", "Teszt Játék", true), (r.Exe, r.Game, r.Known));
        Assert.Equal(2500, r.Frames);
        Assert.Equal(25.75, r.DurationSeconds, 6);
        Assert.Equal(2500 * 1000.0 / 25750, r.AverageFps, 6);
        Assert.Equal(25, r.Low1Fps, 6);
        Assert.Equal(25, r.Low01Fps, 6);
        Assert.Equal((98.0, 50.0, 7.25), (r.GpuLoad!.Value, r.CpuLoad!.Value, r.VramGb!.Value));
        Assert.True(r.GpuBound);
        Assert.True(r.LongEnough);
        Assert.Equal(42, r.Pid);
        Assert.Equal(32, r.Histogram.Length);
        Assert.Equal(2475, r.Histogram[6]);   // 100 FPS in the 90–105 bucket
        Assert.Equal(25, r.Histogram[1]);     // 25 FPS in the 15–30 bucket
        Assert.Null(s.Stop());
    }

    [Fact]
    public void Live_readings_follow_the_game_and_restart_on_a_switch()
    {
        var s = new MeasurementSession();
        var t = Feed(s, T0, "A.exe", 100, 10);
        Assert.Equal("A.exe", s.CurrentExe);
        Assert.Equal(100, s.Live.Fps, 6);
        Assert.Equal(10, s.Live.AvgFrametimeMs, 6);
        Assert.Equal((null, null), s.Summary());   // 100 frames are not enough
        t = Feed(s, t, "A.exe", 1, 10);
        Assert.Equal(100, s.Summary().Fps!.Value, 6);

        // A stops; four seconds later only B is active, and the recent window starts over.
        t = Feed(s, t.AddSeconds(4), "B.exe", 50, 20);
        Assert.Equal("B.exe", s.CurrentExe);
        Assert.Equal(50, s.History.Snapshot().Length);
        Assert.Equal((null, null), s.Summary());
        Assert.Equal(50, s.Live.Fps, 6);   // the 1 s window now holds B's frames only
    }

    [Fact]
    public void FrameStats_rejects_bad_frame_times_and_buckets_fast_frames_last()
    {
        var f = new FrameStats();
        foreach (var ms in new[] { double.NaN, 0, -5, 0.05, 2500 }) f.Add(ms);
        Assert.Equal(0, f.FrameCount);
        Assert.Equal(0, f.AverageFps);
        Assert.Equal(0, f.Low1Fps);

        f.Add(1);      // 1000 FPS, over the 480 top
        f.Add(2000);   // 0.5 FPS
        var h = f.FpsHistogram(32, 480);
        Assert.Equal(1, h[31]);
        Assert.Equal(1, h[0]);
        Assert.Equal(0.5, f.Low1Fps, 6);   // at least one frame: the slowest
        Assert.Equal(2.001, f.DurationSeconds, 6);

        f.Clear();
        Assert.Equal(0, f.FrameCount);
        Assert.Equal(0, f.DurationSeconds);
    }
}
