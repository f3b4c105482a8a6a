/*
 * The overlay layout that the editor and the overlay window work on: presets, loading, the plan
 * limit, group moves and sizes, core rows, grid snapping and the live parts.
 */
using MelneNix.Core;

namespace MelneNix.Tests;

public class OverlayTests
{
    /// <summary>
    /// Returns the kinds of the visible widgets in the layout's own widget order. The assertions
    /// that compare whole arrays therefore also check that order.
    /// </summary>
    static string[] Visible(OverlayLayout l) => l.Widgets.Where(w => w.Visible).Select(w => w.Kind).ToArray();

    [Fact]
    public void Presets_are_recognised_and_the_table_locks_every_group()
    {
        // Profile gives back the preset's name for the FPS-only preset and for each card preset.
        // For the basic preset it gives null.
        Assert.Equal(OverlayLayout.PresetFpsOnly, OverlayLayout.Preset(OverlayLayout.PresetFpsOnly).Profile());
        foreach (var name in new[] { OverlayLayout.CardsSimple, OverlayLayout.CardsMedium, OverlayLayout.CardsFull })
            Assert.Equal(name, OverlayLayout.CardPreset(name, 1920, 1080).Profile());
        Assert.Null(OverlayLayout.Preset(OverlayLayout.PresetBasic).Profile());

        // At 1920x1080, the table locks every group in the order OverlayKinds.Groups lists them,
        // with one widget per kind. Positions are fractions of the screen: the fps widget sits 10
        // pixels in, so its X is 10 / 1920 ≈ 0.0052.
        var table = OverlayLayout.Table(1920, 1080);
        Assert.Equal(OverlayKinds.Groups.Select(g => g.Group), table.Locked);
        Assert.Equal(OverlayKinds.All.Length, table.Widgets.Count);
        Assert.Contains("gpu_name", Visible(table));
        Assert.DoesNotContain("card_full", Visible(table));
        Assert.Equal(10 / 1920.0, table.Get("fps")!.X, 9);
    }

    [Fact]
    public void FromJson_normalizes_what_it_loads_and_falls_back_to_default()
    {
        // Both a broken JSON text and null load as a full layout with one widget per kind.
        Assert.Equal(OverlayKinds.All.Length, OverlayLayout.FromJson("{ sérült").Widgets.Count);
        Assert.Equal(OverlayKinds.All.Length, OverlayLayout.FromJson(null).Widgets.Count);

        // The test expects each out-of-range value to be brought back. X 5 becomes 1, Y -1 becomes
        // 0 and Size 9 becomes 2.5. The unknown colour becomes "", Opacity 0 becomes 0.2 and
        // GridStep 33 becomes 20. The first gpu entry wins, since X ends at 1 and not 0.5. The
        // duplicate and unknown Locked names are dropped, and a null Framed reads as empty.
        var l = OverlayLayout.FromJson("""
            {"Widgets":[{"Kind":"gpu","X":5,"Y":-1,"Size":9,"Color":"rozsaszin"},{"Kind":"gpu","X":0.5},{"Kind":"ismeretlen"},null],
             "Opacity":0,"GridStep":33,"Locked":["gpu","nincs","gpu"],"Framed":null}
            """);
        var gpu = l.Get("gpu")!;
        Assert.Equal((1.0, 0.0, 2.5, ""), (gpu.X, gpu.Y, gpu.Size, gpu.Color));
        // Widgets come back in OverlayKinds.All order, whatever order the JSON gave. The unknown
        // kind and the null entry are left out.
        Assert.Equal(OverlayKinds.All, l.Widgets.Select(w => w.Kind));
        Assert.Equal((0.2, 20), (l.Opacity, l.GridStep));
        Assert.Equal(["gpu"], l.Locked);
        Assert.Empty(l.Framed);
    }

    [Fact]
    public void ForPlan_hides_paid_widgets_for_free_users_only()
    {
        var table = OverlayLayout.Table(1920, 1080);
        // ForPlan returns a separate layout. Positions carry over unchanged, and the source layout
        // keeps its paid widgets visible.
        var free = table.ForPlan(false);
        Assert.All(Visible(free), k => Assert.True(OverlayKinds.IsFree(k)));
        Assert.Equal(table.Get("gpu_name")!.X, free.Get("gpu_name")!.X);
        Assert.True(table.Get("gpu_name")!.Visible);   // the caller's layout is untouched
        Assert.Equal(Visible(table), Visible(table.ForPlan(true)));

        // Nothing free left but the REC mark: the simple card stands in.
        var full = OverlayLayout.CardPreset(OverlayLayout.CardsFull, 1920, 1080).ForPlan(false);
        Assert.Equal(["rec", "card_simple"], Visible(full));
    }

    [Fact]
    public void A_locked_group_moves_and_resizes_as_one()
    {
        var l = OverlayLayout.Table(1920, 1080);
        var (cpuX, nameX) = (l.Get("cpu")!.X, l.Get("cpu_name")!.X);
        l.Move("cpu", 0.1, 0);
        Assert.Equal(cpuX + 0.1, l.Get("cpu")!.X, 9);
        Assert.Equal(nameX + 0.1, l.Get("cpu_name")!.X, 9);
        l.Move("cpu", 5, 0);   // clamped at the right edge by the rightmost visible member
        // cpu_power is the member that stops the move, so it ends exactly on the right edge at X =
        // 1.
        Assert.Equal(1, l.Get("cpu_power")!.X, 9);

        l.Resize("cpu", 2.5, 1080);   // cpu_name is already 1.2, so the group grows by 2.5/1.2 at most
        Assert.Equal(2.5, l.Get("cpu_name")!.Size, 9);
        // The same factor is applied to each member. cpu, at size 1 before, ends at 2.5 / 1.2 ≈
        // 2.083.
        Assert.Equal(2.5 / 1.2, l.Get("cpu")!.Size, 9);

        // With no groups locked, Move shifts cpu alone and leaves cpu_name where it was.
        l.Locked.Clear();
        var before = l.Get("cpu_name")!.X;
        l.Move("cpu", -0.05, 0);
        Assert.Equal(before, l.Get("cpu_name")!.X);
    }

    [Fact]
    public void ShowCores_lists_rows_under_the_cpu_widgets_and_pushes_the_rest_down()
    {
        var l = OverlayLayout.Preset(OverlayLayout.PresetDetailed);
        // Rows are 24 pixels at a height of 1080. Four cores put core1 one row (≈ 0.0222) under
        // the lowest visible cpu widget and push ram down 4 × 24 / 1080 ≈ 0.0889. ShowCores(0)
        // brings ram back.
        var ramY = l.Get("ram")!.Y;
        var lowest = l.Widgets.Where(w => w.Visible && OverlayKinds.GroupOf(w.Kind) == "cpu").Max(w => w.Y);
        l.ShowCores(4, 1080);
        Assert.Equal(4, l.Widgets.Count(w => w.Visible && OverlayKinds.CoreNumber(w.Kind) > 0));
        Assert.Equal(lowest + 24 / 1080.0, l.Get("core1")!.Y, 9);
        Assert.Equal(ramY + 4 * 24 / 1080.0, l.Get("ram")!.Y, 9);
        l.ShowCores(0, 1080);
        Assert.Equal(ramY, l.Get("ram")!.Y, 9);
    }

    [Fact]
    public void Snap_prefers_a_guide_then_the_grid_inside_the_area()
    {
        // The expected values fit 50 as the size and 960 as the area. A position of 75 puts the
        // midpoint, 75 + 25, on the guide at 100. With the guide at 300 out of reach, 73 goes to
        // the nearest grid step of 20, which is 80. Then 955 is held at 960 − 50 = 910, and -30 is
        // held at 0.
        Assert.Equal((75.0, (double?)100), OverlayGrid.Snap(73, 50, 960, 20, [100], 4));
        Assert.Equal((80.0, (double?)null), OverlayGrid.Snap(73, 50, 960, 20, [300], 4));
        Assert.Equal((910.0, (double?)null), OverlayGrid.Snap(955, 50, 960, 20, [], 4));
        Assert.Equal((0.0, (double?)null), OverlayGrid.Snap(-30, 50, 960, 20, [], 4));
    }

    [Fact]
    public void LiveParts_names_what_the_visible_widgets_draw_in_fixed_order()
    {
        // The medium card's live parts come in this fixed list order, not in the order the widgets
        // are stored.
        Assert.Equal(["fps", "rec", "graf", "ft", "low1", "gpu", "cpu", "vram", "gpu_temp", "gpu_clock", "gpu_power",
                      "cpu_temp", "cpu_clock", "cpu_power"],
            OverlayLayout.CardPreset(OverlayLayout.CardsMedium, 1920, 1080).LiveParts());
        Assert.Equal(["fps"], OverlayLayout.Preset(OverlayLayout.PresetFpsOnly).LiveParts());
    }
}
