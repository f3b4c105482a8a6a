/*
 * Builds WPF overlay cards from a kind string and refreshes them from OverlayValues snapshots.
 * Create picks one builder (simple, full, or a single CPU, GPU, RAM or frame-rate card). That
 * builder lays out the visual tree once and registers closures in a list. The closures hold the
 * built elements and are fused into one delegate that Update runs for every snapshot. Each update
 * works out the accent brush again, recolours the border, header and artwork, and rewrites the
 * readouts. The artwork helpers return a canvas with a paint callback and keep a little state, so
 * an animation restarts only when its reading changes enough.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>
/// A HUDMini-style overlay card: a dark rounded panel tinted with the user's colour or
/// the vendor's, with drawn GPU, CPU and RAM artwork beside the live readings.
/// </summary>
public sealed class OverlayCard : Border
{
    /// <summary>
    /// Shared frozen brushes built once per type. Every card reuses these same instances, so code
    /// can compare a returned brush to them by reference.
    /// </summary>
    private static readonly Brush White = Solid(0xFFFFFF);
    private static readonly Brush Dim = Solid(0xA8A3B5);
    private static readonly Brush Dark = Solid(0x0B0B12);
    private static readonly Brush Panel2 = Solid(0x1D1B29);
    private static readonly Brush Yellow = Solid(0xFFD60A);
    private static readonly Brush Red = Solid(0xFF4D6A);
    private static readonly FontFamily Face = new("Segoe UI");

    /// <summary>Physical cores, so the SMT siblings do not count twice; zero when unknown.</summary>
    private static readonly int PhysicalCores = CoreTopology.Masks().Count;

    /// <summary>
    /// When false, fans stand still, the pins don't pulse and the RAM fill jumps straight to its
    /// width. Every art paint callback reads this field.
    /// </summary>
    private readonly bool _animate;
    private readonly string _override; // a user-picked body colour; empty for vendor colours
    /// <summary>
    /// A no-op until Create replaces it with the fused list of per-card updaters. The constructor
    /// is private, so every card gets its updaters through Create.
    /// </summary>
    private Action<OverlayValues> _update = _ => { };

    /// <summary>
    /// Splits a 0xRRGGBB number by shifting, and the byte casts keep only the low 8 bits. For
    /// example, 0x123456 gives R 0x12, G 0x34 and B 0x56. Freezing makes the brush immutable, so it
    /// can be shared between cards and threads.
    /// </summary>
    private static Brush Solid(uint rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        return brush;
    }

    private OverlayCard(bool animate, string colorOverride)
    {
        _animate = animate;
        _override = colorOverride;
    }

    public static OverlayCard Create(string kind, double scale, double opacity, OverlayWidget? widget = null, bool animate = true)
    {
        // An absent widget gives an empty override, and that empty override makes Accent use the
        // vendor colours.
        var card = new OverlayCard(animate, widget?.Color ?? "")
        {
            Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), 16, 16, 24)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            LayoutTransform = new ScaleTransform(scale, scale),
        };
        var body = new StackPanel();
        card.Child = body;
        // Each builder appends its own closures here. The list is then wrapped into _update, so
        // one Update call refreshes every part in the order the builders added them.
        var updates = new List<Action<OverlayValues>>();
        switch (kind)
        {
            case "card_simple":
                card.Width = 232;
                card.Simple(body, updates);
                break;
            case "card_cpu":
                card.Width = 270;
                // The four single-part cards take a fixed height from OverlayKinds. The simple and
                // full cards leave Height unset and grow to fit their content.
                card.Height = OverlayKinds.CardHeight(kind);
                card.Cpu(body, updates);
                break;
            case "card_ram":
                card.Width = 270;
                card.Height = OverlayKinds.CardHeight(kind);
                card.Ram(body, updates);
                break;
            case "card_gpu":
                card.Width = 270;
                card.Height = OverlayKinds.CardHeight(kind);
                card.Gpu(body, updates);
                break;
            case "card_fps":
                card.Width = 270;
                card.Height = OverlayKinds.CardHeight(kind);
                card.Fps(body, updates);
                break;
            // Any kind not listed above, including an unknown string, builds the full card.
            default:
                card.Width = 256;
                card.Full(body, updates);
                break;
        }
        card._update = values => { foreach (var update in updates) { update(values); } };
        return card;
    }

    public void Update(OverlayValues v) => _update(v);

    /// <summary>The card's one colour: the user's pick when there is one, otherwise the vendor's.</summary>
    private Brush Accent(string name, bool cpu, string vendor = "")
    {
        // A user colour always wins. Otherwise an explicit vendor string is used before the vendor
        // worked out from the model name. One vendor key has separate CPU and GPU colours, chosen
        // by the cpu flag. Any unknown vendor falls to the last colour. A new frozen brush is made
        // on every call.
        return _override.Length > 0
            ? OverlayParts.Tint(_override)
            : (vendor.Length > 0 ? vendor : HardwareNames.Vendor(name)) switch
            {
                "nvidia" => Solid(0x76B900),
                "amd" => cpu ? Solid(0xFF7A1A) : Solid(0xED1C24),
                "intel" => Solid(0x2AA7FF),
                _ => Solid(0x8B3DFF),
            };
    }

    /// <summary>Dark ink on the bright vendor colours, white on the dark one.</summary>
    private static Brush OnAccent(Brush accent)
    {
        // Uses the luma weights 0.299, 0.587 and 0.114. Mid grey (128,128,128) scores 128, which
        // is above 110, so it gets dark ink. Any brush that isn't a SolidColorBrush gets white.
        if (accent is not SolidColorBrush { Color: var c } || 0.299 * c.R + 0.587 * c.G + 0.114 * c.B <= 110)
        {
            return White;
        }

        return Dark;
    }

    /// <summary>
    /// Below 65 °C the result is White, from 65 it is Yellow, and from 80 it is Red. A null reading
    /// compares false both times, so it also gives White. The results are the shared static
    /// brushes, which lets callers test them with ==.
    /// </summary>
    private static Brush Heat(double? c) => c >= 80 ? Red : c >= 65 ? Yellow : White;

    private static TextBlock Text(double size, Brush color, FontWeight? weight = null, TextAlignment align = TextAlignment.Left) => new()
    {
        FontFamily = Face,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Bold,
        Foreground = color,
        TextAlignment = align,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A null reading becomes a dash. Only present numbers go through Fmt.Int and get the unit
    /// added.
    /// </summary>
    private static string Num(double? v, string unit) => v is { } x ? Fmt.Int(x) + unit : "–";

    /// <summary>
    /// Null, zero or negative rates all show a dash. Math.Round uses banker's rounding, so 59.5
    /// shows 60 and 60.5 also shows 60.
    /// </summary>
    private static string Frames(double? fps) => fps is > 0 ? Math.Round(fps.Value).ToString() : "–";

    /// <summary>One aligned label/value line; the setter takes null to hide the row.</summary>
    private static Action<string?, Brush?> Row(Panel into, string label, Brush labelColor, double size = 12.5, double height = 19)
    {
        // Label and value share the one grid cell. The label sits left and the value is pushed
        // right, so a very long pair can overlap.
        var row = new Grid { Height = height };
        // The label is drawn 1.5 points smaller than the value.
        row.Children.Add(Text(size - 1.5, labelColor).With(t => t.Text = label));
        var value = Text(size, White, align: TextAlignment.Right).With(t => t.HorizontalAlignment = HorizontalAlignment.Right);
        row.Children.Add(value);
        into.Children.Add(row);
        return (text, color) =>
        {
            // Collapsed rather than hidden, so a missing reading frees its height and the rows
            // below move up. A null colour goes back to white.
            row.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
            value.Text = text ?? "";
            value.Foreground = color ?? White;
        };
    }

    /// <summary>
    /// The shared header strip: the model name on the left and the kind of silicon on
    /// the right, on a bar with rounded top corners.
    /// </summary>
    private (Border bar, TextBlock name, TextBlock kind) Header(Panel into)
    {
        var name = Text(19, Dark, FontWeights.Black);
        var kind = Text(19, Dark, FontWeights.Black, TextAlignment.Right);
        var grid = new Grid { Margin = new Thickness(10, 0, 10, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column gives the name whatever room the auto-width kind text leaves. Because
        // the Viewbox is DownOnly, a long name shrinks to fit but a short one is never enlarged.
        var nameBox = new Viewbox
        {
            Child = name,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(kind, 1);
        grid.Children.Add(nameBox);
        grid.Children.Add(kind);
        // Only the top corners are rounded, to follow the card's own rounded top edge. The callers
        // colour the bar with the accent on each update.
        var bar = new Border { Height = 32, Child = grid, CornerRadius = new CornerRadius(7, 7, 0, 0) };
        into.Children.Add(bar);
        return (bar, name, kind);
    }

    /// <summary>The logo and wordmark shown at the foot of the cards.</summary>
    private static Border Brand(double size = 10)
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // If the image can't be created, the catch drops only the logo and the text strip is still
        // returned.
        try
        {
            strip.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
                Width = size + 4,
                Height = size + 4,
                Margin = new Thickness(0, 0, 5, 0),
            });
        }
        catch
        {
            // The asset is optional; the wordmark stands on its own.
        }

        var first = Text(size, White, FontWeights.Black);
        first.Text = "ZALTARIO ";
        var second = Text(size, Solid(0xB48CFF), FontWeights.Black);
        second.Text = "BENCHMARK";
        strip.Children.Add(first);
        strip.Children.Add(second);
        return new Border
        {
            Padding = new Thickness(6, 3, 6, 4),
            Child = strip,
        };
    }

    /// <summary>
    /// The brand mark alone on the cards' dark backing, with hit testing turned off.
    /// </summary>
    public static Border Mark(double scale, double opacity)
    {
        // Uses the same clamped-alpha backing as Create. With hit testing off, the mark takes no
        // mouse input, and clicks fall to whatever lies beneath it.
        return new Border
        {
            Child = Brand(11),
            Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), 16, 16, 24)),
            CornerRadius = new CornerRadius(6),
            LayoutTransform = new ScaleTransform(scale, scale),
            IsHitTestVisible = false,
        };
    }

    // -- Artwork ----------------------------------------------------------------------

    /// <summary>Places one piece of artwork on a transparent canvas.</summary>
    private static T At<T>(Canvas c, T e, double x, double y) where T : UIElement
    {
        // Sets the attached Canvas position before adding the element, then returns it with its
        // own type so callers can keep a typed handle in one expression.
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        c.Children.Add(e);
        return e;
    }

    /// <summary>
    /// A fan's rotation, turning faster as the speed rises. Each fan has its own.
    /// </summary>
    private sealed class Spin
    {
        /// <summary>
        /// The rotor canvases use this transform. Its default centre is (0,0), which is the fan
        /// hub, because GpuArt places each rotor's origin there.
        /// </summary>
        private readonly RotateTransform _turn = new();
        /// <summary>
        /// Starting at −1 means the first Speed call never matches and always sets up the
        /// animation.
        /// </summary>
        private int _step = -1;

        public Transform Transform => _turn;

        /// <summary>
        /// Steps the spin: 0 when it stops, 1–20 across the speed range. Each step
        /// restarts the animation at 20 fps; a resting fan runs no animation.
        /// </summary>
        public void Speed(double percent, bool animate)
        {
            // Maps percent to a step. For example, 37 % gives round(7.4) = 7, 100 % and anything
            // above give 20, and 1 % gives round(0.2) = 0, which is raised to 1. Zero percent, a
            // negative value or disabled animation gives step 0.
            var step = animate && percent > 0 ? Math.Max(1, (int)Math.Round(Math.Min(100, percent) / 5)) : 0;
            // Each step change rebuilds the animation, so an unchanged step must return early.
            // Otherwise every refresh would restart the spin.
            if (step == _step)
            {
                return;
            }

            _step = step;
            // Reads the effective angle, which includes the running animation, before clearing it.
            // The new animation then continues from where the blades are now and does not snap
            // back to zero.
            var angle = _turn.Angle % 360;
            _turn.BeginAnimation(RotateTransform.AngleProperty, null);
            _turn.Angle = angle;
            if (step == 0)
            {
                return;
            }

            // One turn takes 1 / (1.3 × step / 20) seconds. Step 20 gives about 0.77 s, step 7
            // about 2.2 s and step 1 about 15.4 s.
            var spin = new DoubleAnimation(angle, angle + 360, TimeSpan.FromSeconds(1.0 / (1.3 * step / 20)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // Capping the frame rate at 20 limits how often WPF redraws the rotor.
            Timeline.SetDesiredFrameRate(spin, 20);
            _turn.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }

    private (Canvas canvas, Action<Brush, double> update) GpuArt()
    {
        // The GPU card: the I/O bracket on the left, the board with its two fans, and
        // the plug along the bottom edge.
        var c = new Canvas { Width = 104, Height = 96 };
        var rail = At(c, new Rectangle { Width = 5, Height = 78, RadiusX = 2, RadiusY = 2 }, 2, 10);
        var board = At(c, new Rectangle
        {
            Width = 92, Height = 54, RadiusX = 8, RadiusY = 8, StrokeThickness = 2.5, Fill = Panel2,
        }, 9, 20);
        var header = At(c, new Rectangle { Width = 44, Height = 6 }, 22, 76);

        var blades = new List<System.Windows.Shapes.Path>();
        var spins = new List<Spin>();
        // The two fan centres. Each dark disc is 42 wide at cx − 21 and starts at y 26, so its
        // centre is (cx, 47). That is exactly where the rotor canvas's origin is placed below.
        foreach (var cx in new[] { 32.0, 78d })
        {
            At(c, new Ellipse { Width = 42, Height = 42, Fill = Dark }, cx - 21, 26);
            var spin = new Spin();
            var rotor = new Canvas { RenderTransform = spin.Transform };
            for (var b = 0; b < 7; b++)
            {
                var blade = new System.Windows.Shapes.Path
                {
                    // A hooked blade leaning into its own turn.
                    Data = Geometry.Parse("M 3,-3 C 6,-14 14,-17 18,-9 C 13,-9 9,-5 5,1 Z"),
                    RenderTransform = new RotateTransform(b * 360.0 / 7),
                };
                blades.Add(blade);
                rotor.Children.Add(blade);
            }

            // The white hub is offset by half its size, so it is centred on the rotor origin.
            rotor.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = White }.With(e => Canvas.SetLeft(e, -5)).With(e => Canvas.SetTop(e, -5)));
            At(c, rotor, cx, 47);
            spins.Add(spin);
        }

        // Colours every accent part again on each call. Each fan's own Spin ignores a speed whose
        // step hasn't changed, so calling this on every refresh costs little.
        void paint(Brush accent, double speed)
        {
            rail.Fill = header.Fill = board.Stroke = accent;
            foreach (var blade in blades)
            {
                blade.Fill = accent;
            }

            foreach (var spin in spins)
            {
                spin.Speed(speed, _animate);
            }
        }

        return (c, paint);
    }

    private (Canvas canvas, Action<Brush, double?> update) CpuArt()
    {
        // The CPU card: square, with the socket's pins all the way round.
        var c = new Canvas { Width = 90, Height = 90 };
        var pins = new Canvas();
        var lines = new List<Rectangle>();
        for (var i = 0; i < 6; i++)
        {
            // Six pin rows per side, at offsets 22 up to 64 (22 + 5 × 8.4). They are placed along
            // the top and bottom at y 4 and 75, and along the left and right at x 4 and 75. This
            // keeps them outside the 60-wide body, which spans 15 to 75.
            var d = 22 + i * 8.4;
            lines.Add(At(pins, new Rectangle { Width = 4, Height = 11 }, d, 4));
            lines.Add(At(pins, new Rectangle { Width = 4, Height = 11 }, d, 75));
            lines.Add(At(pins, new Rectangle { Width = 11, Height = 4 }, 4, d));
            lines.Add(At(pins, new Rectangle { Width = 11, Height = 4 }, 75, d));
        }

        c.Children.Add(pins);
        var body = At(c, new Rectangle
        {
            Width = 60, Height = 60, RadiusX = 9, RadiusY = 9, StrokeThickness = 3, Fill = Panel2,
        }, 15, 15);
        var load = Text(19, White, FontWeights.Black, TextAlignment.Center).With(t => t.Width = 60);
        At(c, load, 15, 32);

        // Remembers the last pulse speed, so the opacity animation restarts only when the load
        // crosses into another band.
        var step = -1;
        void paint(Brush accent, double? value)
        {
            body.Stroke = accent;
            foreach (var line in lines)
            {
                line.Fill = accent;
            }

            load.Text = value is { } x ? $"{Math.Round(x)}%" : "–";
            // The pins pulse faster as the load rises; no pulse when animation is off.
            var n = !_animate ? 0 : 1 + (int)Math.Round(Math.Clamp(value ?? 0, 0, 100) / 25);
            if (n == step)
            {
                return;
            }

            step = n;
            // Clearing the animation puts the pins back to full opacity before any new pulse
            // starts.
            pins.BeginAnimation(OpacityProperty, null);
            if (n == 0)
            {
                return;
            }

            // Each fade lasts 1.5 / n seconds and AutoReverse doubles it. So at n = 3 the pins
            // fade to 0.35 in 0.5 s and come back in another 0.5 s.
            var blink = new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(1.5 / n))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Timeline.SetDesiredFrameRate(blink, 20);
            pins.BeginAnimation(OpacityProperty, blink);
        }

        return (c, paint);
    }

    private (Canvas canvas, Action<Brush, double?, double?> update) RamArt()
    {
        // One stick, the way HUDMini draws it, with the fill behind the words.
        var c = new Canvas { Width = 246, Height = 52 };
        var stick = At(c, new Rectangle
        {
            Width = 246, Height = 44, RadiusX = 4, RadiusY = 4, StrokeThickness = 2, Fill = Panel2,
        }, 0, 0);
        // The fill starts 6 in from the stick's edges. So the widest it can get is 246 − 12 = 234,
        // which is the factor used in paint.
        var fill = At(c, new Rectangle { Width = 0, Height = 32, RadiusX = 2, RadiusY = 2, Opacity = 0.85 }, 6, 6);
        // Forty-six gold contacts spaced 5.1 apart. Index 21 is skipped to leave a gap, and the
        // last one ends at 238.5, inside the 246 width.
        for (var i = 0; i < 46; i++)
        {
            if (i == 21)
            {
                continue; // the notch
            }

            At(c, new Rectangle { Width = 3, Height = 6, Fill = Solid(0xE3B341) }, 6 + i * 5.1, 45);
        }

        var text = Text(15, White, FontWeights.Black, TextAlignment.Center).With(t => t.Width = 246);
        text.Effect = new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 1, BlurRadius = 2, Color = Colors.Black };
        At(c, text, 0, 12);

        // Starting at −1 means the first paint, even at width 0, differs by a full pixel and
        // passes the check below.
        var last = -1.0;
        void paint(Brush accent, double? used, double? total)
        {
            stick.Stroke = fill.Fill = accent;
            // Shows "RAM" and the used amount, with the total only when known, both formatted by
            // Fmt.Gb. A missing used value shows a dash even when the total is known.
            text.Text = "RAM " + (used is { } u ? Fmt.Gb(u) + (total is { } t ? " / " + Fmt.Gb(t) : "") + " GB" : "–");
            // For example, 12 GB used of 32 gives 0.375 × 234 = 87.75. A missing value or a zero
            // or missing total gives 0, and over-full readings clamp to 234.
            var width = used is { } usedGb && total is > 0 ? Math.Clamp(usedGb / total.Value, 0, 1) * 234 : 0;
            // Changes under one pixel are ignored, so small swings in memory use don't restart the
            // animation every refresh.
            if (Math.Abs(width - last) < 1)
            {
                return;
            }

            last = width;
            if (_animate)
            {
                // A to-only animation starts from the fill's current animated width. So a change
                // during a slide carries on smoothly instead of jumping.
                fill.BeginAnimation(WidthProperty, new DoubleAnimation(width, TimeSpan.FromMilliseconds(600)));
            }
            else
            {
                fill.Width = width;
            }
        }

        return (c, paint);
    }

    /// <summary>
    /// The cooler's fan speed: the board's own reading, or — where the board publishes
    /// none — the load, with a floor of 15.
    /// </summary>
    private static double FanSpeed(OverlayValues v) => v.Hw?.GpuFanPct ?? Math.Max(15, v.Gpu ?? 0);

    /// <summary>The highest load among the cores, when cores are reported.</summary>
    private static double? Busiest(OverlayValues v) => v.Hw?.Cores?.Max(x => x.Load);

    // -- Cards ------------------------------------------------------------------------

    private void Cpu(StackPanel body, List<Action<OverlayValues>> updates)
    {
        var (bar, name, kind) = Header(body);
        var (canvas, art) = CpuArt();

        // The die's facts beside the silhouette: clock, heat, draw, busiest core, count.
        var facts = new StackPanel { Width = 146, VerticalAlignment = VerticalAlignment.Center };
        var artRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 0) };
        canvas.Margin = new Thickness(0, 0, 10, 0);
        artRow.Children.Add(canvas);
        artRow.Children.Add(facts);
        body.Children.Add(artRow);
        var clock = Row(facts, "ÓRAJEL", Dim);
        var temp = Row(facts, "HŐFOK", Dim);
        var power = Row(facts, "FOGYASZTÁS", Dim);
        var busiest = Row(facts, "TOP MAG", Dim);
        var count = Row(facts, "MAG / SZÁL", Dim);
        updates.Add(v =>
        {
            // The name alone decides the vendor here; no vendor string is passed for CPUs.
            var accent = Accent(v.CpuName, true);
            BorderBrush = bar.Background = accent;
            name.Foreground = kind.Foreground = OnAccent(accent);
            name.Text = HardwareNames.ShortCpu(v.CpuName);
            kind.Text = "CPU";
            art(accent, v.Cpu);
            // The clock row stays visible with a dash. The temperature, power and top-core rows
            // below collapse when their reading is missing.
            clock(Num(v.Hw?.CpuClockMhz, " MHz"), null);
            temp(v.Hw?.CpuTempC is { } t ? Num(t, " °C") : null, Heat(v.Hw?.CpuTempC));
            power(v.Hw?.CpuPowerW is { } w ? Num(w, " W") : null, null);
            busiest(Busiest(v) is { } best ? $"{Math.Round(best)}%" : null, null);

            // Physical cores over logical processors; the first is unknown without topology.
            count(PhysicalCores > 0 ? $"{PhysicalCores} / {Environment.ProcessorCount}" : $"– / {Environment.ProcessorCount}", null);
        });
    }

    private void Ram(StackPanel body, List<Action<OverlayValues>> updates)
    {
        var (canvas, art) = RamArt();
        canvas.Margin = new Thickness(10, 9, 10, 0);
        body.Children.Add(canvas);
        updates.Add(v =>
        {
            // The RAM card never uses vendor colours: it takes the user's tint or a fixed default.
            var accent = _override.Length > 0 ? OverlayParts.Tint(_override) : Solid(0x8B3DFF);
            BorderBrush = accent;
            art(accent, v.Hw?.RamUsedGb, v.Hw?.RamTotalGb);
        });
    }

    private void Gpu(StackPanel body, List<Action<OverlayValues>> updates)
    {
        var (bar, name, kind) = Header(body);
        var (card, art) = GpuArt();

        var facts = new StackPanel { Width = 142, VerticalAlignment = VerticalAlignment.Center };
        var artRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 8, 5, 0) };
        card.Margin = new Thickness(0, 0, 6, 0);
        artRow.Children.Add(card);
        artRow.Children.Add(facts);
        body.Children.Add(artRow);
        var core = Row(facts, "ÓRAJEL", Dim);
        var mem = Row(facts, "MEMÓRIA", Dim);
        var vram = Row(facts, "VRAM", Dim);
        var temp = Row(facts, "HŐFOK", Dim);
        var power = Row(facts, "FOGYASZTÁS", Dim);
        var fan = Row(facts, "VENTILÁTOR", Dim);
        updates.Add(v =>
        {
            var accent = Accent(v.GpuName, false, v.GpuVendor);
            BorderBrush = bar.Background = accent;
            name.Foreground = kind.Foreground = OnAccent(accent);
            name.Text = HardwareNames.ShortGpu(v.GpuName);
            // The right side of the header shows the rounded GPU load when there is one, and the
            // word GPU when not.
            kind.Text = v.Gpu is { } load ? $"{Math.Round(load)}%" : "GPU";
            // The artwork is driven by the fan reading, or by the load when there is none; see
            // FanSpeed.
            art(accent, FanSpeed(v));
            core(Num(v.Hw?.GpuClockMhz, " MHz"), null);
            mem(v.Hw?.GpuMemClockMhz is { } m ? Num(m, " MHz") : null, null);
            // VRAM stays visible with a dash, while the memory clock, power and fan rows collapse
            // when missing.
            vram(v.VramGb is { } g ? Fmt.Gb(g) + " GB" : "–", null);
            temp(Num(v.Hw?.GpuTempC, " °C"), Heat(v.Hw?.GpuTempC));
            power(v.Hw?.GpuPowerW is { } w ? Num(w, " W") : null, null);
            fan(v.Hw?.GpuFanPct is { } f ? Num(f, "%") : null, null);
        });
    }

    /// <summary>One KPI: a value with its unit, and the label under it.</summary>
    private static (TextBlock value, StackPanel cell) Big(Panel into, string label, double size)
    {
        // The fixed 86 width keeps the three cells even: 258 in total inside the 270-wide
        // frame-rate card.
        var cell = new StackPanel { Width = 86 };
        var value = Text(size, White, FontWeights.Black, TextAlignment.Center);
        var unit = Text(11, Dim, align: TextAlignment.Center).With(t => t.Text = label);
        cell.Children.Add(value);
        cell.Children.Add(unit);
        into.Children.Add(cell);
        return (value, cell);
    }

    /// <summary>The frame-time chart: a clipped band holding one line.</summary>
    private static Canvas Chart(Panel into, double width, double height, out Polyline line)
    {
        // ClipToBounds stops line points that fall outside the band from being drawn over the
        // neighbouring elements.
        var chart = new Canvas { Width = width, Height = height, ClipToBounds = true, Margin = new Thickness(0, 4, 0, 0) };
        line = new Polyline { StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round };
        chart.Children.Add(line);
        into.Children.Add(chart);
        return chart;
    }

    private void Fps(StackPanel body, List<Action<OverlayValues>> updates)
    {
        // Big frame rate in the vendor colour, then the recent average and 1% low over a
        // frame-time band.
        var head = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(head);
        // The label cells are discarded; only the value text blocks are refreshed.
        var (fps, _) = Big(head, "FPS", 34);
        var (avg, _) = Big(head, "ÁTLAG", 34);
        var (low, _) = Big(head, "1% LOW", 34);

        var chart = Chart(body, 246, 34, out var wave);
        var time = Text(11, Dim, align: TextAlignment.Center);
        body.Children.Add(time);
        body.Children.Add(Brand(10));

        updates.Add(v =>
        {
            var accent = Accent(v.GpuName, false, v.GpuVendor);
            BorderBrush = accent;
            fps.Foreground = wave.Stroke = accent;
            fps.Text = Frames(v.Fps);
            avg.Text = Frames(v.AvgFps);
            low.Text = Frames(v.RecentLow1);
            // The band's own size is passed in, so the points scale to the 246 × 34 area.
            wave.Points = OverlayParts.GraphPoints(v.Frames, chart.Width, chart.Height);
            time.Text = $"Képkockaidő {v.FrametimeMs:0.0} ms";
        });
    }

    private void Simple(StackPanel body, List<Action<OverlayValues>> updates)
    {
        var gpu = Text(32, Dark, FontWeights.Black, TextAlignment.Center);
        var top = new Border
        {
            Height = 50,
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Child = new Viewbox { Child = gpu, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(8, 2, 8, 2) },
        };
        body.Children.Add(top);
        var cpu = Text(23, White, FontWeights.Black, TextAlignment.Center);
        body.Children.Add(new Viewbox { Child = cpu, StretchDirection = StretchDirection.DownOnly, Height = 32, Margin = new Thickness(8, 6, 8, 0) });
        // The negative top and bottom margins pull the large digits closer to the text above and
        // the label below.
        var fps = Text(78, White, FontWeights.Black, TextAlignment.Center) ;
        fps.Margin = new Thickness(0, -6, 0, -12);
        body.Children.Add(fps);
        body.Children.Add(Text(24, White, FontWeights.Black, TextAlignment.Center).With(t => t.Text = "FPS"));
        var facts = Text(13, White, align: TextAlignment.Center).With(t => t.Margin = new Thickness(0, 10, 0, 8));
        body.Children.Add(facts);
        var setting = Text(18, Dark, FontWeights.Black, TextAlignment.Center);
        var bottom = new Border
        {
            Height = 38,
            Child = new Viewbox { Child = setting, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(8, 4, 8, 4) },
        };
        body.Children.Add(bottom);
        body.Children.Add(Brand(10));

        updates.Add(v =>
        {
            var accent = Accent(v.GpuName, false, v.GpuVendor);
            top.Background = bottom.Background = accent;
            BorderBrush = accent;
            gpu.Foreground = setting.Foreground = OnAccent(accent);
            fps.Foreground = accent;
            gpu.Text = HardwareNames.ShortGpu(v.GpuName);
            cpu.Text = HardwareNames.ShortCpu(v.CpuName);
            fps.Text = Frames(v.Fps);
            // Joins only the readings that exist. For example, only VRAM and power give "X GB  |
            // Y W". With no readings the line is empty but still takes up its margin.
            facts.Text = string.Join("  |  ", new[]
            {
                v.VramGb is { } g ? Fmt.Gb(g) + " GB" : null,
                v.Hw?.GpuTempC is { } t ? Num(t, " °C") : null,
                v.Hw?.GpuPowerW is { } p ? Num(p, " W") : null,
            }.Where(x => x is not null));
            // Preset and resolution name, each kept only when not empty. When neither is left, the
            // game name takes their place.
            var details = new[] { v.Preset, HardwareNames.ResolutionName(v.Resolution) }.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            setting.Text = details.Length > 0 ? string.Join("  |  ", details) : v.Game;
            // The bottom bar disappears when there is nothing to show.
            bottom.Visibility = setting.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    /// <summary>Each core's load and clock, one cell each (HUDMini's layout).</summary>
    private static Action<OverlayValues> CoreList(Panel into)
    {
        var grid = new UniformGrid { Margin = new Thickness(0, 4, 0, 0) };
        into.Children.Add(grid);
        // One entry for each displayed row. Its count is compared to the new core count to decide
        // whether the grid must be rebuilt.
        var cells = new List<(TextBlock load, TextBlock mhz)>();
        var blue = Solid(0x3DB8FF);
        var green = Solid(0x4CE04C);
        return v =>
        {
            var cores = v.Hw?.Cores;
            // With no Hw or no core list the count is 0. That clears the grid and keeps the fill
            // loop below from touching cores.
            var count = cores?.Count ?? 0;

            // The list is capped at the physical core count when it is known.
            if (PhysicalCores > 0)
            {
                // For example, 16 reported entries on an 8-core topology show only the first 8.
                count = Math.Min(count, PhysicalCores);
            }

            // Rows are rebuilt only when the count changes. On ordinary refreshes only the texts
            // are rewritten.
            if (count != cells.Count)
            {
                cells.Clear();
                grid.Children.Clear();
                // More than 8 cores switches to two columns with short labels and narrower fields.
                // For example, 16 cores give 8 rows of 2 cells.
                var compact = count > 8;
                grid.Columns = compact ? 2 : 1;
                for (var i = 0; i < count; i++)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 16, HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch };
                    var name = Text(11, blue).With(t => t.Width = compact ? 24 : 92);
                    name.Text = compact ? $"M{i + 1}" : $"{i + 1}. MAG";
                    var load = Text(11.5, green, align: TextAlignment.Right).With(t => t.Width = compact ? 34 : 60);
                    var mhz = Text(11.5, White, align: TextAlignment.Right).With(t => t.Width = compact ? 56 : 80);
                    row.Children.Add(name);
                    row.Children.Add(load);
                    row.Children.Add(mhz);
                    grid.Children.Add(row);
                    cells.Add((load, mhz));
                }
            }

            // cells.Count equals a count already clamped to cores.Count. So every index here
            // exists in cores, and when cores is null the loop doesn't run.
            for (var i = 0; i < cells.Count; i++)
            {
                cells[i].load.Text = cores![i].Load is { } l ? $"{Math.Round(l)}%" : "–";
                cells[i].mhz.Text = cores[i].ClockMhz is { } m ? $"{Math.Round(m)} MHz" : "–";
            }
        };
    }

    /// <summary>
    /// The full card: the frame rate, the GPU and CPU blocks with their readouts, the
    /// per-core list, the frame statistics and the frame-time chart.
    /// </summary>
    private void Full(StackPanel body, List<Action<OverlayValues>> updates)
    {
        // Everything inside sits inset from the body's edges.
        var inner = new StackPanel { Margin = new Thickness(12, 6, 12, 2) };
        body.Children.Add(inner);

        var big = Text(32, White, FontWeights.Black, TextAlignment.Center);
        inner.Children.Add(big);

        (TextBlock model, TextBlock name, TextBlock pct) HwBlock()
        {
            // The full model name is trimmed with an ellipsis. The short name below it shrinks in
            // its Viewbox, up to 160 wide, so it never pushes into the load percentage.
            var model = Text(11.5, Dim).With(t => { t.TextTrimming = TextTrimming.CharacterEllipsis; t.Margin = new Thickness(0, 8, 0, 0); });
            inner.Children.Add(model);
            var fill = new Grid();
            var value = Text(23, White, FontWeights.Black);
            var pct = Text(23, Yellow, FontWeights.Black, TextAlignment.Right);
            pct.HorizontalAlignment = HorizontalAlignment.Right;
            fill.Children.Add(new Viewbox { Child = value, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 160 });
            fill.Children.Add(pct);
            inner.Children.Add(fill);
            return (model, value, pct);
        }

        // The order of adding to inner sets the vertical order. It runs frame rate, GPU block and
        // its rows, CPU block and its rows, core list, API line, frame stats, then chart.
        var gpu = HwBlock();
        var gpuStats = new StackPanel();
        inner.Children.Add(gpuStats);
        var cpu = HwBlock();
        var cpuStats = new StackPanel();
        inner.Children.Add(cpuStats);

        var coreList = CoreList(inner);
        var api = Text(11, Dim).With(t => t.Margin = new Thickness(0, 8, 0, 0));
        inner.Children.Add(api);
        var stats = new StackPanel();
        inner.Children.Add(stats);

        var g = Solid(0x4CE04C); // green labels on the GPU side
        var b = Solid(0x3DB8FF); // blue on the CPU side
        // Rows go into panels already placed in inner, so the order of these calls sets the order
        // inside each block.
        var gTemp = Row(gpuStats, "HŐFOK", g, 13.5);
        var gPower = Row(gpuStats, "FOGYASZTÁS", g, 13.5);
        var gClock = Row(gpuStats, "ÓRAJEL", g, 13.5);
        var gMem = Row(gpuStats, "MEM. ÓRAJEL", g, 13.5);
        var gFan = Row(gpuStats, "VENTILÁTOR", g, 13.5);
        var vTotal = Row(gpuStats, "VRAM ÖSSZES", g, 13.5);
        var vUsed = Row(gpuStats, "VRAM HASZNÁLT", g, 13.5);
        var cTemp = Row(cpuStats, "HŐFOK", b, 13.5);
        var cPower = Row(cpuStats, "FOGYASZTÁS", b, 13.5);
        var cClock = Row(cpuStats, "ÓRAJEL", b, 13.5);
        var ram = Row(cpuStats, "RAM", b, 13.5);
        // The frame rows are larger, 15 point on 21-high lines, than the 13.5-point hardware rows.
        var fps = Row(stats, "FPS", g, 15, 21);
        var avg = Row(stats, "ÁTLAG", White, 15, 21);
        var low = Row(stats, "1% LOW", White, 15, 21);
        var time = Row(stats, "KÉPKOCKAIDŐ", b, 13, 19);

        var chart = Chart(inner, 228, 34, out var wave);
        // The brand is added to body, not inner, so it sits outside inner's margins at the card's
        // foot.
        body.Children.Add(Brand(10));

        updates.Add(v =>
        {
            var accent = Accent(v.GpuName, false, v.GpuVendor);
            // With a user colour both halves share it. Otherwise the CPU name gets its own vendor
            // colour, separate from the GPU accent.
            var cpuAccent = _override.Length > 0 ? accent : Accent(v.CpuName, true);
            BorderBrush = accent;
            wave.Stroke = accent;
            big.Text = "FPS " + Frames(v.Fps);

            gpu.model.Text = v.GpuName;
            // Appends the rounded VRAM total only when it is above zero, so a reading of 8 adds "
            // 8GB".
            gpu.name.Text = HardwareNames.ShortGpu(v.GpuName) + (v.Hw?.VramTotalGb is > 0 and var gt ? $"  {Math.Round(gt)}GB" : "");
            gpu.name.Foreground = accent;
            gpu.pct.Text = v.Gpu is { } gp ? $"{Math.Round(gp)} %" : "–";

            cpu.model.Text = v.CpuName;
            cpu.name.Text = HardwareNames.ShortCpu(v.CpuName);
            cpu.name.Foreground = cpuAccent;
            cpu.pct.Text = v.Cpu is { } cp ? $"{Math.Round(cp)} %" : "–";

            // Below 65 °C, Heat gives White, and White is replaced with Yellow to match the other
            // values. For example, 50 °C is yellow, 70 °C is yellow and 85 °C is red. A missing
            // reading shows a yellow dash.
            gTemp(Num(v.Hw?.GpuTempC, " °C"), Heat(v.Hw?.GpuTempC) == White ? Yellow : Heat(v.Hw?.GpuTempC));
            gPower(v.Hw?.GpuPowerW is { } gw ? Num(gw, " W") : null, Yellow);
            gClock(Num(v.Hw?.GpuClockMhz, " MHz"), Yellow);
            gMem(v.Hw?.GpuMemClockMhz is { } gm ? Num(gm, " MHz") : null, Yellow);
            gFan(v.Hw?.GpuFanPct is { } gf ? Num(gf, "%") : null, Yellow);
            // GB are turned into MB by × 1024, so 8 GB goes to Fmt.Int as 8192. A zero or missing
            // total hides the row, while a missing used amount below still shows a dash.
            vTotal(v.Hw?.VramTotalGb is > 0 and var vt ? Num(vt * 1024, " MB") : null, Yellow);
            vUsed(v.VramGb is { } vu ? Num(vu * 1024, " MB") : "–", Yellow);

            cTemp(v.Hw?.CpuTempC is { } ct ? Num(ct, " °C") : null, Heat(v.Hw?.CpuTempC));
            cPower(v.Hw?.CpuPowerW is { } cw ? Num(cw, " W") : null, Yellow);
            cClock(Num(v.Hw?.CpuClockMhz, " MHz"), Yellow);
            coreList(v);
            // Prefixes the memory kind when one is given, then the used amount in MB, or a dash.
            ram((v.RamKind.Length > 0 ? v.RamKind + "  " : "") + (v.Hw?.RamUsedGb is { } ru ? Num(ru * 1024, " MB") : "–"), Yellow);
            api.Text = v.Api;
            // The API line collapses when the string is empty, so it leaves no blank gap above the
            // frame stats.
            api.Visibility = v.Api.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            fps(Frames(v.Fps) + " FPS", null);
            avg(Frames(v.AvgFps) + " FPS", null);
            low(Frames(v.RecentLow1) + " FPS", null);
            time($"{v.FrametimeMs:0.0} ms", null);
            wave.Points = OverlayParts.GraphPoints(v.Frames, chart.Width, chart.Height);
        });
    }
}
