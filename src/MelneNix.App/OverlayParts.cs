/*
 * Builds and refreshes the boxes of a performance overlay from one snapshot of readings at a time.
 * Create wraps each widget kind in a Border whose child is a card, a text block, a graph canvas or
 * a three-cell core row. It stores the kind in Tag and the widget in DataContext, and Apply later
 * reads both back and branches on the child's type. Apply also collapses boxes with nothing to
 * show unless editor is set. Position, Area, Surround and PlaceBrand work from canvas Left/Top and
 * DesiredSize, so boxes must be measured and placed before a frame or the brand is laid around
 * them.
 */
using MelneNix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelneNix.App;

public static class OverlayParts
{
    /// <summary>
    /// Freezing makes each brush immutable, so one static instance can be shared by every box and
    /// every pass of Apply.
    /// </summary>
    static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
    static readonly Brush Ink = Freeze(new(Color.FromRgb(0xE6, 0xE1, 0xF0)));
    static readonly Brush White = Freeze(new(Colors.White));
    static readonly Brush Yellow = Freeze(new(Color.FromRgb(0xFB, 0xBF, 0x24)));
    static readonly Brush Red = Freeze(new(Color.FromRgb(0xFF, 0x4D, 0x6A)));
    static readonly Brush Green = Freeze(new(Color.FromRgb(0x4C, 0xE0, 0x4C)));

    // One brush per point of the palette, built once.
    static readonly Dictionary<string, Brush> Tints =
        OverlayColors.All.ToDictionary(c => c.Key, c => Freeze(new SolidColorBrush(
            Color.FromRgb((byte)(c.Argb>>16), (byte)(c.Argb>>8), (byte)c.Argb))));
    static readonly Brush Dim = Freeze(new(Color.FromRgb(0xA8, 0xA3, 0xB5)));

    /// <summary>
    /// Sizes are in points before sizeScale. Create floors the scaled size at 5, so a name line at
    /// scale 0.4 gets 5 rather than 4.4.
    /// </summary>
    static double BaseFont(string kind) => kind switch
    {
        "fps" => 30,
        "game" or "gpu_name" or "cpu_name" or "gpu2_name" => 11,
        _ => 13,
    };

    /// <summary>
    /// Apply depends on Tag holding the kind and DataContext holding the widget, so every branch
    /// here sets both.
    /// </summary>
    public static Border Create(string kind, double sizeScale, double opacity,
                                OverlayWidget? widget = null, bool animate = true)
    {
        // Card kinds render themselves. The wrapper stays transparent but keeps the same 2 px
        // border thickness as the other boxes, so recolouring BorderBrush never changes a box's
        // size.
        if (OverlayKinds.IsCard(kind))
            return new Border
            {
                Child = OverlayCard.Create(kind, sizeScale, opacity, widget, animate),
                Tag = kind,
                DataContext = widget,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10),
            };

        var text = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = Math.Max(5, BaseFont(kind) * sizeScale),
            FontWeight = kind == "fps" ? FontWeights.Black : FontWeights.SemiBold,
            Foreground = Ink,
        };
        // Opacity is clamped to 0..1 and scaled to an alpha byte. For example, 0.75 gives 191.25,
        // which rounds to 191, and 1.4 gives 255.
        var pill = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), 0x10, 0x10, 0x18));
        // The child's type is what Apply later branches on: Canvas means graph, StackPanel means
        // core row, TextBlock means everything else.
        UIElement body = text;
        if (kind == "graph") body = GraphBody(sizeScale);
        else if (OverlayKinds.CoreNumber(kind) > 0) body = CoreRow(sizeScale);

        return new Border
        {
            Child = body,
            Tag = kind,
            DataContext = widget,
            Background = pill,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8 * Math.Max(0.3, sizeScale)),
            Padding = new Thickness(8 * sizeScale, 3 * sizeScale, 8 * sizeScale, 3 * sizeScale),
        };
    }

    public static void Apply(Border box, OverlayValues v, bool editor = false)
    {
        // Boxes without a string Tag are left untouched.
        if (box.Tag is not string kind) return;
        // Cards manage their own visibility, so the box's Visibility is not touched on this path.
        if (box.Child is OverlayCard card) { card.Update(v); return; }
        if (box.Child is Canvas graph)
        {
            DrawGraph(graph, v, box.DataContext as OverlayWidget);
            return;
        }
        if (box.Child is StackPanel row)
        {
            // FillCore returns whether the row should show, and the box collapses otherwise.
            box.Visibility = FillCore(row, OverlayKinds.CoreNumber(kind), v,
                box.DataContext as OverlayWidget, editor)
                ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        if (box.Child is not TextBlock t) return;
        bool visible = true;
        var widget = box.DataContext as OverlayWidget;

        // The label with a trailing space — or nothing when the widget shows its value alone.
        string Label(string label) => !(widget?.ValueOnly ?? false) ? label + " " : "";

        // Without this reset, a tint removed from the widget or last pass's fps colour would
        // linger on kinds that never set Foreground.
        t.Foreground = Ink;                // defaults each pass; the cores set their own
        switch (kind)
        {
            case "fps":
                // Zero or less shows a dash. Otherwise 45.6 shows "46 FPS" in yellow: 60 and over
                // is white, 30 to under 60 is yellow, and anything lower is red.
                t.Text = (v.Fps > 0 ? Math.Round(v.Fps).ToString() : "–") + " FPS";
                t.Foreground = v.Fps >= 60 ? White : v.Fps >= 30 ? Yellow : Red;
                break;
            case "frametime": t.Text = $"{v.FrametimeMs:0.0} ms"; break;
            // Only a positive 1% low is shown, so both null and 0 produce a dash.
            case "low1":      t.Text = Label("1% low") + (v.Low1 is > 0 and var x ? Math.Round(x).ToString() : "–"); break;
            case "gpu":       t.Text = Label("GPU") + (v.Gpu is { } g ? $"{Math.Round(g)}%" : "–"); break;
            case "cpu":       t.Text = Label("CPU") + (v.Cpu is { } c ? $"{Math.Round(c)}%" : "–"); break;
            // The total is appended only when it is known and positive, giving used / total GB.
            // Otherwise only the used amount is shown.
            case "vram":      t.Text = Label("VRAM") + (v.VramGb is { } vr ? $"{Fmt.Gb(vr)}{(v.Hw?.VramTotalGb is > 0 and var vt ? $" / {Fmt.Gb(vt)}" : "")} GB" : "–"); break;
            // Name lines stay visible in the editor even when empty, so they can still be placed.
            case "gpu_name":  t.Text = v.GpuName; t.Foreground = Dim; visible = editor || !string.IsNullOrEmpty(v.GpuName); break;
            case "cpu_name":  t.Text = v.CpuName; t.Foreground = Dim; visible = editor || !string.IsNullOrEmpty(v.CpuName); break;
            case "gpu_temp":  t.Text = Label("GPU") + Val(v.Hw?.GpuTempC, " °C"); break;
            case "gpu_clock": t.Text = Label("GPU órajel") + Val(v.Hw?.GpuClockMhz, " MHz"); break;
            case "gpu_mem_clock": t.Text = Label("Mem. órajel") + Val(v.Hw?.GpuMemClockMhz, " MHz"); break;
            case "gpu_power": t.Text = Label("GPU") + Val(v.Hw?.GpuPowerW, " W"); break;
            case "gpu_fan":   t.Text = Label("Ventilátor") + Val(v.Hw?.GpuFanPct, "%"); break;
            case "cpu_temp":  t.Text = Label("CPU") + Val(v.Hw?.CpuTempC, " °C"); break;
            case "cpu_clock": t.Text = Label("CPU órajel") + Val(v.Hw?.CpuClockMhz, " MHz"); break;
            case "cpu_power": t.Text = Label("CPU") + Val(v.Hw?.CpuPowerW, " W"); break;
            // The total uses v.Hw without a null check, because ru having a value already proves
            // Hw is non-null.
            case "ram":       t.Text = Label("RAM") + (v.Hw?.RamUsedGb is { } ru ? $"{Fmt.Gb(ru)}{(v.Hw.RamTotalGb is { } rt ? $" / {Fmt.Gb(rt)}" : "")} GB" : "–"); break;
            // All second-GPU lines hide outside the editor when Hw.Gpu2 is absent, and the name
            // falls back to a fixed placeholder.
            case "gpu2_name": t.Text = v.Hw?.Gpu2?.Name ?? "2. videókártya"; t.Foreground = Dim;
                              visible = editor || v.Hw?.Gpu2 != null; break;
            case "gpu2_load":  t.Text = "GPU 2 " + (v.Hw?.Gpu2?.Load is { } l2 ? $"{Math.Round(l2)}%" : "–"); visible = editor || v.Hw?.Gpu2 != null; break;
            case "gpu2_temp":  t.Text = "GPU 2 " + Val(v.Hw?.Gpu2?.TempC, " °C"); visible = editor || v.Hw?.Gpu2 != null; break;
            case "gpu2_clock": t.Text = "GPU 2 órajel " + Val(v.Hw?.Gpu2?.ClockMhz, " MHz"); visible = editor || v.Hw?.Gpu2 != null; break;
            case "gpu2_power": t.Text = "GPU 2 " + Val(v.Hw?.Gpu2?.PowerW, " W"); visible = editor || v.Hw?.Gpu2 != null; break;
            case "gpu2_vram":  t.Text = "VRAM 2 " + (v.Hw?.Gpu2?.VramGb is { } r2 ? $"{Fmt.Gb(r2)}{(v.Hw.Gpu2.VramTotalGb is > 0 and var rt2 ? $" / {Fmt.Gb(rt2)}" : "")} GB" : "–"); visible = editor || v.Hw?.Gpu2 != null; break;
            case "game":      t.Text = v.Game; t.Foreground = Dim; visible = editor || !string.IsNullOrEmpty(v.Game); break;
            case "rec":
                // The recording time is floored at 0. Under 20 s the small run shows the target,
                // so 12.7 s reads "0:12 / min. 0:20" in Dim, while 75 s reads "1:15 ✓" in green.
                double rec = Math.Max(0, v.RecSeconds);
                bool legal = rec >= MeasurementResult.MinSeconds;
                // The runs are rebuilt from scratch each pass; without the Clear they would pile
                // up.
                t.Inlines.Clear();
                t.Inlines.Add(new Run("● REC"));
                t.Inlines.Add(new Run("  " + Clock(rec) + (legal ? " ✓" : " / min. " + Clock(MeasurementResult.MinSeconds)))
                {
                    // The time run is 65% of the block's size, still floored at 5, and carries its
                    // own colour, so the red below applies only to "● REC".
                    FontSize = Math.Max(5, t.FontSize * 0.65),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = legal ? Green : Dim,
                });
                t.Foreground = Red;
                visible = editor || v.Recording;
                break;
        }

        // A per-widget tint overrides the default — the "rec" one keeps its red.
        if (widget != null
            && !string.IsNullOrEmpty(widget.Color) && kind != "rec")
            t.Foreground = Tint(widget.Color);

        // Every text kind ends here, so visible defaults to true unless its case cleared it.
        box.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unknown keys fall back to Ink. The palette's third field is a packed 0xRRGGBB value that the
    /// Tints builder splits by shifts and byte casts.
    /// </summary>
    public static Brush Tint(string key) => Tints.TryGetValue(key, out var b) ? b : Ink;

    // The frame-time curve: a canvas with a polyline, drawn from a ring of recent frames.
    static Canvas GraphBody(double s)
    {
        // ClipToBounds keeps the rounded stroke from spilling past the fixed 240×48 (scaled) area.
        var c = new Canvas { Width = 240 * s, Height = 48 * s, ClipToBounds = true };
        c.Children.Add(new Polyline
        {
            StrokeThickness = Math.Max(1, 1.3 * s),
            StrokeLineJoin = PenLineJoin.Round,
        });
        return c;
    }

    static void DrawGraph(Canvas c, OverlayValues v, OverlayWidget? widget)
    {
        // This relies on GraphBody having added the Polyline as the first child.
        if (c.Children[0] is not Polyline line) return;
        // With no widget colour, the stroke uses the "turkiz" palette key.
        line.Stroke = Tint(widget?.Color is { Length: > 0 } col ? col : "turkiz");
        line.Points = GraphPoints(v.Frames, c.Width, c.Height);
    }

    /// <summary>One x per width over, a Y scaled to the slowest frame — at least 30 fps tall.</summary>
    public static PointCollection GraphPoints(double[] frames, double width, double height)
    {
        // Null counts as empty. Fewer than two frames give no points, because x spacing divides by
        // Length − 1.
        frames ??= [];
        var pts = new PointCollection(frames.Length);
        if (frames.Length > 1)
        {
            // Never shorter than 30 fps — a smooth run doesn't fill the whole height.
            double span = Math.Max(33.3, frames.Max());
            // Example: width 240, height 48, five frames, slowest 20 ms, so span is 33.3. The
            // third frame at 16.65 ms lands at x = 2·240/4 = 120 and y = 48 − 0.5·46 − 1 = 24. The
            // span maps to y = 1 and zero to y = 47, leaving a 1 px margin.
            for (int i = 0; i < frames.Length; i++)
                pts.Add(new Point(i * width / (frames.Length - 1),
                    height - frames[i] / span * (height - 2) - 1));
        }
        return pts;
    }

    /// <summary>Where the brand sits against what people read: tucked under the boxes'
    /// left end, clear of the recording box, and kept within the area.</summary>
    public static void PlaceBrand(FrameworkElement mark, IEnumerable<Border> boxes,
                                  double width, double height, bool hidden = false)
    {
        // The recording box sits off in its own corner; read against, it would drag
        // the footer across to its side. Place against the others, and only fall back
        // when that is all there is.
        var shown = boxes.Where(b => b.Visibility == Visibility.Visible).ToList();
        // The brand is collapsed when asked, when nothing is visible, or when any visible kind
        // carries its own brand per HasBrand.
        if (hidden || shown.Count == 0
            || shown.Any(b => b.Tag is string t && OverlayKinds.HasBrand(t)))
        { mark.Visibility = Visibility.Collapsed; return; }
        var against = shown.Where(b => b.Tag as string != "rec").ToList();

        var area = Area(against.Count > 0 ? against : shown);
        mark.Visibility = Visibility.Visible;
        // It is measured at infinite size so DesiredSize holds its natural size before clamping.
        mark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // For example, with area.Left 500, canvas width 520 and a mark 80 wide, left becomes
        // min(500, 440) = 440. The Max(0) pins an oversized mark to the left edge.
        Canvas.SetLeft(mark, Math.Max(0, Math.Min(area.Left, width - mark.DesiredSize.Width)));
        // Just below the boxes, pulled back up if it would run off the bottom.
        Canvas.SetTop(mark, Math.Max(0, Math.Min(area.Bottom + 3,
            height - mark.DesiredSize.Height)));
    }

    // x | y | z in FCAT colours, sized to its neighbours.
    static StackPanel CoreRow(double s)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        // The cells are 62, 50 and 78 wide before scaling. Alignment is chosen by comparing w to
        // 62, so changing the first width also changes which cell is left-aligned.
        foreach (var w in new double[] { 62, 50, 78 })
            p.Children.Add(new TextBlock
            {
                Width = w * s,
                FontFamily = new FontFamily("Segoe UI"), FontSize = Math.Max(5, 13 * s),
                FontWeight = FontWeights.Bold,
                TextAlignment = w == 62 ? TextAlignment.Left : TextAlignment.Right,
            });
        return p;
    }

    /// <summary>
    /// n is one-based. An out-of-range or missing core gives a null sample and dashes. The row
    /// shows in the editor, when the core list is unknown, or when n is within the count, so "core
    /// 12" hides on an 8-core reading.
    /// </summary>
    static bool FillCore(StackPanel row, int n, OverlayValues v, OverlayWidget? widget, bool editor)
    {
        var cores = v.Hw?.Cores;
        var sample = cores is { } && n >= 1 && n <= cores.Count ? cores[n - 1] : null;
        // This indexes three cells, matching the row CoreRow builds.
        var cells = row.Children.OfType<TextBlock>().ToArray();

        cells[0].Text = $"Mag {n}";
        cells[0].Foreground = Tint(widget?.Color is { Length: > 0 } col ? col : "kek");
        cells[1].Text = sample?.Load is { } l ? $"{Math.Round(l)}%" : "–";
        cells[1].Foreground = Tint("zold");
        cells[2].Text = Val(sample?.ClockMhz, " MHz");
        cells[2].Foreground = White;
        return editor || cores == null || n <= cores.Count;
    }

    static string Clock(double seconds)
    {
        // Seconds are truncated, not rounded: 75.9 becomes 75, which reads "1:15".
        int s = (int)seconds;
        return $"{s / 60}:{s % 60:00}";
    }

    /// <summary>
    /// Null shows a dash. Otherwise Fmt.Int formats the number and the unit follows directly.
    /// </summary>
    static string Val(double? v, string unit) => v is { } x ? Fmt.Int(x) + unit : "–";

    /// <summary>The group's outline: a violet frame behind its cards.</summary>
    public static Border GroupFrame(double opacity)
    {
        // The background alpha is computed as in Create. IsHitTestVisible is false, so clicks
        // reach the boxes beneath.
        byte a = (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(a, 0x10, 0x10, 0x18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xC0, 0x8B, 0x3D, 0xFF)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
        };
    }

    /// <summary>Lays a frame around the boxes it spans.</summary>
    public static void Surround(FrameworkElement frame, IEnumerable<Border> boxes, double margin)
    {
        var list = boxes.ToList();
        // With no boxes the frame collapses, because the union would otherwise stay Rect.Empty.
        if (list.Count == 0) { frame.Visibility = Visibility.Collapsed; return; }
        var area = Area(list);
        frame.Visibility = Visibility.Visible;
        // Example: an area at (100, 50), 200×80, with margin 6 gives left 94, top 44 and size
        // 212×92.
        Canvas.SetLeft(frame, area.X - margin);
        Canvas.SetTop(frame, area.Y - margin);
        frame.Width = area.Width + 2 * margin;
        frame.Height = area.Height + 2 * margin;
    }

    public static Rect Area(IEnumerable<Border> boxes)
    {
        // Each box contributes its canvas Left/Top and DesiredSize, so boxes must already be
        // positioned and measured. An empty input returns Rect.Empty.
        var r = Rect.Empty;
        foreach (var b in boxes)
            r.Union(new Rect(new Point(Canvas.GetLeft(b), Canvas.GetTop(b)), b.DesiredSize));
        return r;
    }

    public static Point Position(Border box, OverlayWidget w, double width, double height)
    {
        // The box is measured first so DesiredSize is current. w.X and w.Y are fractions of the
        // area, clamped so the box stays inside: X 0.95 on width 1000 with a 120-wide box gives
        // min(950, 880) = 880, and an oversized box is pinned at 0.
        box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var s = box.DesiredSize;
        return new Point(Math.Max(0, Math.Min(w.X * width, width - s.Width)),
                         Math.Max(0, Math.Min(w.Y * height, height - s.Height)));
    }
}
