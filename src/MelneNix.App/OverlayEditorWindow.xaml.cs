/*
 * Lets the user edit an overlay layout and returns the edited layout through Result when the
 * dialog closes. Widget positions are stored as fractions of the screen, and sizes are in units of
 * a 1080-high screen. The preview canvas is 960 pixels wide and as tall as the primary screen's
 * aspect ratio allows, and _scale converts layout units to preview pixels. Every edit writes into
 * _layout and then calls Rebuild, which clears the canvas and redraws the boxes, group frames,
 * brand mark and snap guides from the layout. The _ready flag is cleared while code sets controls,
 * so their change handlers neither write back nor rebuild partway through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelneNix.Core;

namespace MelneNix.App;

public partial class OverlayEditorWindow : Window
{
    private const double PreviewWidth = 960;
    /// <summary>
    /// Preview height in pixels, derived from the primary screen's aspect ratio in the constructor;
    /// a 1920x1080 screen gives 540.
    /// </summary>
    private readonly double PreviewHeight;
    /// <summary>
    /// Width of a 1080-high screen with the preview's aspect ratio, which card and table presets
    /// are built against; with PreviewHeight 540 this is 960*1080/540 = 1920.
    /// </summary>
    private double RefWidth => PreviewWidth * OverlayLayout.RefHeight / PreviewHeight;
    private readonly OverlayLayout _layout;
    /// <summary>
    /// Layout-to-preview factor PreviewHeight/1080, so a widget of size 1 and a grid step are both
    /// multiplied by it before drawing; PreviewHeight 540 gives 0.5.
    /// </summary>
    private readonly double _scale;
    /// <summary>
    /// Visibility checkboxes by widget kind, so SyncChecks can push layout changes back into the
    /// sidebar.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _checks = new();
    private string _selected = "fps";
    /// <summary>
    /// False while the window is being built and while code sets controls; handlers that edit the
    /// layout return early while it is false.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The box under mouse capture during a drag; it is reassigned after Select, because Rebuild
    /// replaces every box.
    /// </summary>
    private Border? _drag;
    /// <summary>
    /// Pointer position relative to the dragged box's top-left corner at mouse-down, so the box
    /// does not jump to the cursor.
    /// </summary>
    private Point _offset;
    /// <summary>
    /// Orange snap guides that are re-added after every Rebuild and shown only while a drag snaps
    /// to an edge.
    /// </summary>
    private readonly Line _guideX = Guide(), _guideY = Guide();
    private bool _advanced;
    private TextBlock? _coreLabel;
    /// <summary>
    /// Number of per-core rows offered; AddCores replaces the default with the detected count.
    /// </summary>
    private int _coreCount = 8;
    private readonly bool _subscriber;
    private readonly string _planUrl;
    /// <summary>
    /// Each group checkbox with a getter for its list; the getter re-reads _layout.Locked or
    /// _layout.Framed on every call, because Load replaces those lists.
    /// </summary>
    private readonly List<(CheckBox Option, string Group, Func<List<string>> List)> _groupOptions = new();
    /// <summary>
    /// Group frames currently on the canvas, kept so DrawFrames can remove them during a drag
    /// without a full Rebuild.
    /// </summary>
    private readonly List<Rectangle> _outlines = new();
    private Border? _brand;

    public OverlayLayout Result => _layout;

    public OverlayEditorWindow(OverlayLayout current, bool subscriber, string serverUrl)
    {
        // Named controls exist only after InitializeComponent, so every access to them has to come
        // after this call.
        InitializeComponent();
        _subscriber = subscriber;
        _planUrl = serverUrl.TrimEnd('/') + "/elofizetes";
        PlanNotice.Visibility = subscriber ? Visibility.Collapsed : Visibility.Visible;
        ShowAdvanced();
        if (!subscriber)
        {
            MediumButton.Content = "🔒 Közepes";
            FullButton.Content = "🔒 Nagyon részletes";
            DetailedButton.Content = "🔒 Minden adat";
            TableButton.Content = "🔒 Táblázat";
        }
        // The editor works on the value returned by Clone().Normalize(), and Result exposes that
        // same object.
        _layout = current.Clone().Normalize();
        // Both screen dimensions are floored at 1 to rule out division by zero; a 1280x1024 screen
        // gives round(960*1024/1280) = 768.
        PreviewHeight = Math.Round(PreviewWidth * Math.Max(1, SystemParameters.PrimaryScreenHeight)
                            / Math.Max(1, SystemParameters.PrimaryScreenWidth));
        _scale = PreviewHeight / OverlayLayout.RefHeight;
        Preview.Height = PreviewHeight;
        BuildColors();
        BuildGridChoice();
        foreach (var (group, title, members) in OverlayKinds.Groups)
        {
            Parts.Children.Add(new TextBlock
            {
                Text = title, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 2), Foreground = (Brush)FindResource("Purple"),
            });
            var modes = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            modes.Children.Add(GroupOption("Együtt mozog", group, () => _layout.Locked));
            if (group != "kartya")
                modes.Children.Add(GroupOption("Keret a játékban", group, () => _layout.Framed));
            Parts.Children.Add(modes);
            // Per-core kinds (CoreNumber non-zero) are left out here; AddCores lists them
            // separately inside an expander.
            foreach (string kind in members.Where(k => OverlayKinds.CoreNumber(k) == 0))
                AddCheck(Parts, kind);
            if (group == "cpu") AddCores();
        }
        // These are set while _ready is still false, so their handlers skip the layout write and
        // the Rebuild on a half-built window.
        OpacitySlider.Value = _layout.Opacity;
        AnimateBox.IsChecked = _layout.Animate;
        DrawGrid();
        _ready = true;
        Select("fps");
        // Scroller has no size until it has been laid out, so fitting the zoom waits for Loaded.
        Loaded += (_, _) => Fit();
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        _advanced = !_advanced;
        ShowAdvanced();
        Rebuild();
        // Forces layout after the sidebar collapses or expands, so Fit reads the Scroller's new
        // size.
        UpdateLayout();
        Fit();
    }

    private void ShowAdvanced()
    {
        Advanced.Visibility = _advanced ? Visibility.Visible : Visibility.Collapsed;
        AdvancedButton.Content = _advanced ? "Haladó szerkesztő bezárása" : "Haladó szerkesztő…";
    }

    /// <summary>Melyik előre rakott beállítás áll épp fent.</summary>
    private void MarkProfile()
    {
        // The preset whose name matches _layout.Profile() gets the "LilaGomb" style and the others
        // get "Gomb"; a null profile shows the custom-layout notice instead.
        string? profile = _layout.Profile();
        foreach (var (button, name) in new (Button Button, string Name)[]
        {
            (FpsOnlyButton, OverlayLayout.PresetFpsOnly), (SimpleButton, OverlayLayout.CardsSimple),
            (MediumButton, OverlayLayout.CardsMedium), (FullButton, OverlayLayout.CardsFull),
        })
            button.Style = (Style)FindResource(name == profile ? "LilaGomb" : "Gomb");
        CustomNotice.Visibility = profile is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddCheck(Panel into, string kind)
    {
        // A kind with no widget in the layout gets no checkbox, so _checks holds only kinds that
        // exist.
        var widget = _layout.Get(kind);
        if (widget is null) return;
        var check = new CheckBox
        {
            Content = (_subscriber || OverlayKinds.IsFree(kind) ? "" : "🔒 ") + OverlayKinds.Label(kind),
            Tag = kind, IsChecked = widget.Visible,
            Margin = new Thickness(0, 2, 10, 2), Cursor = Cursors.Hand,
        };
        check.Checked += Visible_Changed;
        check.Unchecked += Visible_Changed;
        _checks[kind] = check;
        into.Children.Add(check);
    }

    private void AddCores()
    {
        // Falls back to 8 when no cores are detected and caps the result at 24; for example, 32
        // detected gives 24.
        int detected = CoreTopology.Masks().Count;
        _coreCount = Math.Clamp(detected > 0 ? detected : 8, 1, OverlayKinds.MaxCores);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4) };
        row.Children.Add(new TextBlock
        {
            Text = "Magok az overlayen:", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        var minus = new Button { Content = "−", Width = 28, Cursor = Cursors.Hand };
        var plus = new Button { Content = "+", Width = 28, Cursor = Cursors.Hand };
        _coreLabel = new TextBlock
        {
            Width = 44, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Both buttons step from the number of core widgets currently visible, not from a stored
        // value.
        minus.Click += (_, _) => SetCores(ShownCores() - 1);
        plus.Click += (_, _) => SetCores(ShownCores() + 1);
        row.Children.Add(minus); row.Children.Add(_coreLabel); row.Children.Add(plus);
        Parts.Children.Add(row);
        var wrap = new WrapPanel();
        for (int i = 1; i <= _coreCount; i++)
            AddCheck(wrap, OverlayKinds.Core(i));
        Parts.Children.Add(new Expander { Header = "Magok egyenként", Content = wrap });
        UpdateCoreLabel();
    }

    private int ShownCores() =>
        Enumerable.Range(1, _coreCount).Count(n => _layout.Get(OverlayKinds.Core(n))?.Visible == true);

    private void UpdateCoreLabel()
    {
        if (_coreLabel is not null) _coreLabel.Text = $"{ShownCores()}/{_coreCount}";
    }

    private void SetCores(int count)
    {
        // The count is clamped, so pressing minus at 0 stays at 0 and plus at the maximum stays at
        // _coreCount.
        _layout.ShowCores(Math.Clamp(count, 0, _coreCount), OverlayLayout.RefHeight, 24);
        SyncChecks();
        Rebuild();
    }

    private void SyncChecks()
    {
        // Restores the previous value rather than setting true, so a caller that already cleared
        // _ready, such as Load, keeps it cleared.
        bool ready = _ready;
        _ready = false;
        foreach (var widget in _layout.Widgets)
            if (_checks.TryGetValue(widget.Kind, out var check)) check.IsChecked = widget.Visible;
        _ready = ready;
        UpdateCoreLabel();
    }

    private CheckBox GroupOption(string text, string group, Func<List<string>> list)
    {
        var option = new CheckBox
        {
            Content = text, IsChecked = list().Contains(group),
            Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand, FontSize = 12,
        };
        RoutedEventHandler changed = (_, _) =>
        {
            // Removing before adding keeps the group in the list at most once, whatever state the
            // checkbox was in before.
            if (!_ready) return;
            list().Remove(group);
            if (option.IsChecked == true) list().Add(group);
            Rebuild();
        };
        option.Checked += changed;
        option.Unchecked += changed;
        _groupOptions.Add((option, group, list));
        return option;
    }

    /// <summary>
    /// Puts the graph directly under the FPS box, using the FPS box's current preview position, so
    /// it must run before the next Rebuild replaces that box.
    /// </summary>
    private void PlaceGraph()
    {
        var graph = _layout.Get("graph");
        var fps = _layout.Get("fps");
        if (graph is null || fps is null || !fps.Visible) return;
        var fpsBox = Preview.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "fps");
        if (fpsBox is null) return;
        // Takes the FPS box's bottom edge plus a 4-unit gap, as a fraction of PreviewHeight; with
        // PreviewHeight 540, scale 0.5 and a box at top 20 and 40 high, top = 62/540 ≈ 0.115.
        double top = (Canvas.GetTop(fpsBox) + fpsBox.DesiredSize.Height) / PreviewHeight + 4 * _scale / PreviewHeight;
        // Fraction of height the graph takes up; at size 1 and scale 0.5 this is 28/540 ≈ 0.052.
        double height = 56 * graph.Size * _scale / PreviewHeight;
        // Candidates are visible widgets that start at or below the graph's top (with a 0.002
        // tolerance) and lie within 0.4 of the FPS box horizontally.
        var below = _layout.Widgets
            .Where(w => w.Visible && !ReferenceEquals(w, graph) && !ReferenceEquals(w, fps)
                        && w.Y >= top - 0.002 && Math.Abs(w.X - fps.X) < 0.4)
            .ToList();
        // Widgets are pushed down by the graph's height only when the highest candidate would
        // overlap the graph, and each Y is capped at 1.
        if (below.Count > 0 && below.Min(w => w.Y) < top + height)
            foreach (var widget in below)
                widget.Y = Math.Min(1, widget.Y + height);
        graph.X = fps.X;
        graph.Y = Math.Min(1, top);
    }

    private void Zoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent, before the Zoom and ZoomText fields
        // are assigned.
        if (Zoom is null) return;
        Zoom.ScaleX = Zoom.ScaleY = e.NewValue;
        if (ZoomText is not null) ZoomText.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    private void ZoomFit_Click(object sender, RoutedEventArgs e) => Fit();

    private void Fit()
    {
        if (Scroller.ActualWidth <= 0 || Scroller.ActualHeight <= 0) return;
        // Chooses the largest zoom at which the whole canvas fits both ways, kept inside the
        // slider's range.
        ZoomSlider.Value = Math.Clamp(Math.Min(Scroller.ActualWidth / PreviewWidth, Scroller.ActualHeight / PreviewHeight),
            ZoomSlider.Minimum, ZoomSlider.Maximum);
        ZoomText.Text = $"{Math.Round(ZoomSlider.Value * 100)}%";
    }

    private void Scroller_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel falls through to normal scrolling.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        Point onCanvas = e.GetPosition(Preview);
        Point onView = e.GetPosition(Scroller);
        ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * (e.Delta > 0 ? 1.15 : 1 / 1.15),
            ZoomSlider.Minimum, ZoomSlider.Maximum);
        // The scroll extent changes only after layout, so offsets set before this would be clamped
        // to the old size.
        Scroller.UpdateLayout();
        // Scrolls so that the canvas point under the cursor stays under the cursor: its zoomed
        // position minus its distance from the viewport edge.
        Scroller.ScrollToHorizontalOffset(onCanvas.X * ZoomSlider.Value - onView.X);
        Scroller.ScrollToVerticalOffset(onCanvas.Y * ZoomSlider.Value - onView.Y);
        e.Handled = true;
    }

    private void Rebuild()
    {
        Preview.Children.Clear();
        // Dashed-free centre cross lines, the first children, so every box is drawn over them.
        Preview.Children.Add(Line(PreviewWidth / 2, 0, PreviewWidth / 2, PreviewHeight, Center));
        Preview.Children.Add(Line(0, PreviewHeight / 2, PreviewWidth, PreviewHeight / 2, Center));
        foreach (var widget in _layout.Widgets)
        {
            if (!widget.Visible) continue;
            var box = OverlayParts.Create(widget.Kind, widget.Size * _scale, _layout.Opacity, widget, _layout.Animate);
            // Outside the advanced editor, the sample values are shown with Recording turned off.
            OverlayParts.Apply(box, _advanced ? OverlayValues.Sample : OverlayValues.Sample with { Recording = false },
                _advanced);
            box.Cursor = Cursors.SizeAll;
            box.BorderBrush = widget.Kind == _selected ? (Brush)FindResource("Purple") : Frame;
            box.BorderThickness = new Thickness(widget.Kind == _selected ? 2 : 1);
            box.CornerRadius = new CornerRadius(0);
            // Every box is new after a Rebuild, so its drag handlers are attached again here.
            box.MouseLeftButtonDown += Box_Down;
            box.MouseMove += Box_Move;
            box.MouseLeftButtonUp += Box_Up;
            Point at = OverlayParts.Position(box, widget, PreviewWidth, PreviewHeight);
            Canvas.SetLeft(box, at.X);
            Canvas.SetTop(box, at.Y);
            Preview.Children.Add(box);
        }
        DrawFrames();
        _guideX.Visibility = _guideY.Visibility = Visibility.Collapsed;
        // The guides go in last, so they are drawn above the boxes.
        Preview.Children.Add(_guideX);
        Preview.Children.Add(_guideY);
        MarkProfile();
    }

    private void DrawFrames()
    {
        // Only the frames and brand mark are swapped, so a drag can redraw them without rebuilding
        // the boxes.
        foreach (var stale in _outlines)
            Preview.Children.Remove(stale);
        _outlines.Clear();
        if (_brand is not null) Preview.Children.Remove(_brand);
        _brand = OverlayCard.Mark(_scale, _layout.Opacity);
        Preview.Children.Add(_brand);
        OverlayParts.PlaceBrand(_brand, Boxes(), PreviewWidth, PreviewHeight, _layout.BrandHidden);
        foreach (var (key, _, _) in OverlayKinds.Groups)
        {
            bool framed = _layout.Framed.Contains(key);
            // A framed group gets a solid 2-pixel outline; a group that is only locked gets a
            // dashed 1-pixel outline, and only in the advanced editor.
            if (!framed && !(_advanced && _layout.Locked.Contains(key))) continue;
            var boxes = Boxes().Where(b => OverlayKinds.GroupOf((string)b.Tag) == key).ToList();
            if (boxes.Count == 0) continue;
            var frame = new Rectangle
            {
                Stroke = (Brush)FindResource("Purple"), StrokeThickness = framed ? 2 : 1,
                RadiusX = 4, RadiusY = 4, IsHitTestVisible = false,
            };
            if (!framed) frame.StrokeDashArray = new DoubleCollection { 4, 3 };
            // The outline surrounds all of the group's visible boxes with a 3-pixel margin and
            // ignores hits, so clicks reach the boxes underneath.
            OverlayParts.Surround(frame, boxes, 3);
            _outlines.Add(frame);
            Preview.Children.Add(frame);
        }
    }

    /// <summary>A látható mezők a vázon — csak ezekre áll rá a mágnes.</summary>
    private IEnumerable<Border> Boxes() =>
        Preview.Children.OfType<Border>().Where(b => b.Tag is string && b.Visibility == Visibility.Visible);

    private void Select(string kind)
    {
        _selected = kind;
        var widget = _layout.Get(kind);
        // The sliders are set with _ready cleared, so Size_Changed does not resize the newly
        // selected widget to the previous one's size.
        _ready = false;
        SizeSlider.Value = widget?.Size ?? 1;
        ValueOnlyBox.IsChecked = widget?.ValueOnly ?? false;
        _ready = true;
        // Rebuild redraws the purple border on the new selection.
        Rebuild();
    }

    private void Box_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border box || box.Tag is not string kind) return;
        Point at = e.GetPosition(Preview);
        _offset = new Point(at.X - Canvas.GetLeft(box), at.Y - Canvas.GetTop(box));
        // Focus moves to the canvas so the arrow keys reach Preview_KeyDown.
        Preview.Focus();
        Select(kind);
        // Select has rebuilt the canvas, so the clicked sender is no longer on it; the new box
        // with the same kind is looked up and captured.
        _drag = Preview.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == kind);
        _drag?.CaptureMouse();
        e.Handled = true;
    }

    private void Box_Move(object sender, MouseEventArgs e)
    {
        if (_drag is null || e.LeftButton != MouseButtonState.Pressed || _drag.Tag is not string kind) return;
        Point at = e.GetPosition(Preview);
        string group = OverlayKinds.GroupOf(kind);
        // In a locked group, all of the group's visible boxes move as one block, and snapping
        // works on their combined area.
        var moving = _layout.Locked.Contains(group)
            ? Boxes().Where(b => OverlayKinds.GroupOf((string)b.Tag) == group).ToList()
            : new List<Border> { _drag };
        Rect area = OverlayParts.Area(moving);
        // Moves the block by the same distance the dragged box's corner would move.
        double x = area.X + (at.X - _offset.X - Canvas.GetLeft(_drag));
        double y = area.Y + (at.Y - _offset.Y - Canvas.GetTop(_drag));
        var others = Boxes().Where(b => !moving.Contains(b))
            .Select(b => new Rect(new Point(Canvas.GetLeft(b), Canvas.GetTop(b)), b.DesiredSize))
            .ToList();
        double step = _layout.GridStep * _scale;
        // Snaps the block's edges to the grid, to other boxes' edges or to the centre line within
        // 4 pixels, and also returns the line to show as a guide.
        var (snappedX, lineX) = OverlayGrid.Snap(x, area.Width, PreviewWidth, step,
            others.SelectMany(r => new[] { r.Left, r.Right }).Append(PreviewWidth / 2), 4);
        var (snappedY, lineY) = OverlayGrid.Snap(y, area.Height, PreviewHeight, step,
            others.SelectMany(r => new[] { r.Top, r.Bottom }).Append(PreviewHeight / 2), 4);
        double dx = snappedX - area.X;
        double dy = snappedY - area.Y;
        _guideX.Visibility = _guideY.Visibility = Visibility.Collapsed;
        if (lineX is double gx) Show(_guideX, gx, 0, gx, PreviewHeight);
        if (lineY is double gy) Show(_guideY, 0, gy, PreviewWidth, gy);
        // When snapping leaves the block in place, nothing is moved and frames are not redrawn.
        if (dx == 0 && dy == 0) return;
        // Moves are made in screen fractions; a 10-pixel move on a 960-wide preview is 10/960.
        _layout.Move(kind, dx / PreviewWidth, dy / PreviewHeight);
        // Boxes are placed from the layout's coordinates after Move, so the canvas shows what the
        // layout now holds.
        foreach (var box in moving)
        {
            var widget = _layout.Get((string)box.Tag);
            if (widget is null) continue;
            Canvas.SetLeft(box, widget.X * PreviewWidth);
            Canvas.SetTop(box, widget.Y * PreviewHeight);
        }
        DrawFrames();
        // DrawFrames added frames after the guides, so a raised ZIndex keeps the guides on top.
        Panel.SetZIndex(_guideX, 10);
        Panel.SetZIndex(_guideY, 10);
    }

    private void Box_Up(object sender, MouseButtonEventArgs e)
    {
        _drag?.ReleaseMouseCapture();
        _drag = null;
        _guideX.Visibility = _guideY.Visibility = Visibility.Collapsed;
    }

    private void Visible_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready || sender is not CheckBox check || check.Tag is not string kind) return;
        var widget = _layout.Get(kind);
        if (widget is null) return;
        widget.Visible = check.IsChecked == true;
        // A widget that has just been shown becomes the selection, so the size and colour controls
        // act on it.
        if (widget.Visible) Select(kind);
        if (widget.Visible && kind == "graph") PlaceGraph();
        Rebuild();
        UpdateCoreLabel();
    }

    private void Size_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        var widget = _layout.Get(_selected);
        if (widget is null) return;
        _layout.Resize(_selected, e.NewValue, OverlayLayout.RefHeight);
        // When the layout's Resize produces a different size than requested, the slider is moved
        // back to the stored size without triggering this handler again.
        if (Math.Abs(widget.Size - e.NewValue) > 0.001)
        {
            _ready = false;
            SizeSlider.Value = widget.Size;
            _ready = true;
        }
        Rebuild();
    }

    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        _layout.Opacity = e.NewValue;
        Rebuild();
    }

    /// <summary>
    /// Hit testing is off for these lines, so they never take mouse input away from the boxes.
    /// </summary>
    private static Line Line(double x1, double y1, double x2, double y2, Brush stroke) =>
        new Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = stroke, StrokeThickness = 1, IsHitTestVisible = false,
        };

    private static Line Guide() => Line(0, 0, 0, 0, Brushes.Orange);

    private static void Show(Line line, double x1, double y1, double x2, double y2)
    {
        line.X1 = x1;
        line.Y1 = y1;
        line.X2 = x2;
        line.Y2 = y2;
        line.Visibility = Visibility.Visible;
    }

    private void DrawGrid()
    {
        var fill = new SolidColorBrush(Color.FromRgb(20, 18, 28));
        double step = _layout.GridStep * _scale;
        var tile = new DrawingGroup();
        // Each tile fills one grid cell and draws only its top and left edges, so the tiled brush
        // shows one line per step in both directions.
        tile.Children.Add(new GeometryDrawing(fill, null, new RectangleGeometry(new Rect(0, 0, step, step))));
        tile.Children.Add(new GeometryDrawing(null,
            new Pen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 0.5),
            Geometry.Parse(FormattableString.Invariant($"M0,0 L{step},0 M0,0 L0,{step}"))));
        Preview.Background = new DrawingBrush(tile)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, step, step),
            ViewportUnits = BrushMappingMode.Absolute,
        };
    }

    private void BuildGridChoice()
    {
        foreach (int step in OverlayGrid.Steps)
        {
            var choice = new RadioButton
            {
                Content = step == 10 ? "Sűrű" : step == 20 ? "Közepes" : "Ritka",
                GroupName = "racs", IsChecked = step == _layout.GridStep,
                Margin = new Thickness(0, 0, 10, 4), Cursor = Cursors.Hand,
            };
            choice.Checked += (_, _) =>
            {
                _layout.GridStep = step;
                DrawGrid();
            };
            GridChoice.Children.Add(choice);
        }
    }

    private void BuildColors()
    {
        foreach (var (key, name, _) in OverlayColors.All)
        {
            var swatch = new Button
            {
                Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 6),
                Background = OverlayParts.Tint(key), Cursor = Cursors.Hand,
                ToolTip = name, Content = key.Length == 0 ? "A" : "",
            };
            // Gives the swatch a spoken name for screen readers, since it shows no text.
            AutomationProperties.SetName(swatch, name);
            swatch.Click += (_, _) =>
            {
                var widget = _layout.Get(_selected);
                if (widget is null) return;
                // Colour is applied only to the selected widget.
                widget.Color = key;
                Rebuild();
            };
            Colors.Children.Add(swatch);
        }
    }

    private void ValueOnly_Changed(object sender, RoutedEventArgs e)
    {
        // While _ready is false the widget stays null, so checking the box from code does not
        // change the layout.
        var widget = _ready ? _layout.Get(_selected) : null;
        if (widget is null) return;
        widget.ValueOnly = ValueOnlyBox.IsChecked == true;
        Rebuild();
    }

    private void Preview_KeyDown(object sender, KeyEventArgs e)
    {
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-1, 0),
            Key.Right => (1, 0),
            Key.Up => (0, -1),
            Key.Down => (0, 1),
            _ => (0, 0),
        };
        if (dx == 0 && dy == 0) return;
        var widget = _layout.Get(_selected);
        if (widget is null || !widget.Visible) return;
        // Shift nudges by 1 layout unit, otherwise by one grid step; either is scaled to preview
        // pixels and then to a screen fraction.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : _layout.GridStep;
        // With GridStep 20, scale 0.5 and PreviewWidth 960, one Right press moves X by 10/960 ≈ 0.0104.
        _layout.Move(_selected, dx * step * _scale / PreviewWidth, dy * step * _scale / PreviewHeight);
        Rebuild();
        e.Handled = true;
    }

    private void CardsSimple_Click(object sender, RoutedEventArgs e) => LoadCards(OverlayLayout.CardsSimple, "card_simple");

    private void CardsMedium_Click(object sender, RoutedEventArgs e) => LoadCards(OverlayLayout.CardsMedium, "card_cpu");

    private void CardsFull_Click(object sender, RoutedEventArgs e) => LoadCards(OverlayLayout.CardsFull, "card_full");

    private void LoadCards(string name, string select)
    {
        // Card presets are built for RefWidth by 1080, so they match the preview's aspect ratio,
        // and they keep the current opacity.
        Load(OverlayLayout.CardPreset(name, RefWidth, OverlayLayout.RefHeight, _layout.Opacity));
        Select(select);
    }

    private void Plan_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(_planUrl) { UseShellExecute = true });

    private void Animate_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _layout.Animate = AnimateBox.IsChecked == true;
        Rebuild();
    }

    private void PresetTable_Click(object sender, RoutedEventArgs e) =>
        Load(OverlayLayout.Table(RefWidth, OverlayLayout.RefHeight, _layout.Opacity));

    private void PresetBasic_Click(object sender, RoutedEventArgs e) => ApplyPreset(OverlayLayout.PresetBasic);

    private void PresetFpsOnly_Click(object sender, RoutedEventArgs e) => ApplyPreset(OverlayLayout.PresetFpsOnly);

    private void PresetDetailed_Click(object sender, RoutedEventArgs e) => ApplyPreset(OverlayLayout.PresetDetailed);

    private void ApplyPreset(string name) => Load(OverlayLayout.Preset(name, _layout.Opacity));

    private void Load(OverlayLayout preset)
    {
        // Only widgets, the brand flag and the group lists are taken from the preset; opacity,
        // animation and grid step stay as they are.
        _layout.Widgets = preset.Widgets;
        _layout.NoBrand = preset.NoBrand;
        // Copies are stored, so ticking group options here changes only this layout's lists.
        _layout.Locked = preset.Locked.ToList();
        _layout.Framed = preset.Framed.ToList();
        _ready = false;
        // The group checkboxes are synced with _ready cleared, so each one does not trigger a
        // Rebuild.
        foreach (var (option, group, list) in _groupOptions)
            option.IsChecked = list().Contains(group);
        _ready = true;
        SyncChecks();
        // Select("fps") does the single Rebuild after everything is synced.
        Select("fps");
    }

    /// <summary>
    /// Setting DialogResult closes a modally shown window and tells the caller whether to read
    /// Result.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static readonly Brush Frame = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255));
    private static readonly Brush Center = new SolidColorBrush(Color.FromArgb(144, 61, 224, 192));
}
