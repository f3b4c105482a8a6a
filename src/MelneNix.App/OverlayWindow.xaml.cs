/*
 * Draws the metric panels on a window that covers the primary screen, lets clicks through and
 * never takes focus. ApplyLayout rebuilds the Canvas from scratch and then calls Refresh. Frames
 * go in first, then visible widgets, then the brand mark. Refresh pushes the current values into
 * each panel and positions it. Update only swaps the values. A display change resizes the window
 * and replays the last layout, so panel sizes follow the new Factor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelneNix.Core;
using Microsoft.Win32;

namespace MelneNix.App;

public partial class OverlayWindow : Window
{
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x8000000;

    // A pt-méretek képernyőtényezővel szorzódnak (magasság/1080, legalább 0,3).
    private double Factor => Math.Max(0.3, Height / OverlayLayout.RefHeight);

    /// <summary>
    /// Refresh finds panels through this map, so a hidden widget, which never gets an entry, is
    /// skipped.
    /// </summary>
    private readonly Dictionary<string, Border> _boxes = new();
    private readonly Dictionary<string, Border> _frames = new();
    private OverlayLayout _layout = OverlayLayout.Default();
    private Border? _brand;

    public OverlayWindow()
    {
        InitializeComponent();
        FitScreen();
        // Rendszerszintű felbontás-változás eseményre állunk.
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        // SystemEvents is static, so the handler must be removed on close. Otherwise the static
        // event would keep this window alive and keep calling it after it closes.
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
    }

    void FitScreen()
    {
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    void OnDisplayChanged(object? sender, EventArgs e)
    {
        // The refit runs on the window's dispatcher. After a 700 ms pause it rereads the screen
        // size and rebuilds the layout, because Factor is applied to panel sizes only inside
        // ApplyLayout.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            await Task.Delay(700);
            FitScreen();
            ApplyLayout(_layout);
        }));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle exists only from here on, so the extended styles are ORed onto the current
        // ones here. Transparent plus layered lets mouse input pass through, toolwindow keeps the
        // window out of Alt+Tab, and noactivate stops it from taking focus.
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    public void ApplyLayout(OverlayLayout layout)
    {
        _layout = layout.Clone().Normalize();
        Surface.Children.Clear();
        _boxes.Clear();
        _frames.Clear();

        // Frames are added before any panel so they draw underneath, since later Canvas children
        // draw on top.
        foreach (var group in _layout.Framed)
        {
            var frame = OverlayParts.GroupFrame(_layout.Opacity);
            _frames[group] = frame;
            Surface.Children.Add(frame);
        }

        // Kézi sorrend: az első a háttérben.
        foreach (var widget in _layout.Widgets)
        {
            if (!widget.Visible) continue;
            // Example: a Size of 12 on a screen 720 pixels high becomes 12 × 0.667 = 8.
            var box = OverlayParts.Create(widget.Kind, widget.Size * Factor, _layout.Opacity, widget, _layout.Animate);
            // Keretezésnél a keret adja a hátteret — a panelé átlátszó.
            if (_layout.Framed.Contains(OverlayKinds.GroupOf(widget.Kind)))
            {
                box.Background = System.Windows.Media.Brushes.Transparent;
            }
            _boxes[widget.Kind] = box;
            Surface.Children.Add(box);
        }
        _brand = OverlayCard.Mark(Factor, _layout.Opacity);
        Surface.Children.Add(_brand);
        Refresh();
    }

    public void Update(OverlayValues values)
    {
        _values = values;
        Refresh();
    }

    /// <summary>
    /// This placeholder is what a Refresh shows if it runs before the first Update.
    /// </summary>
    OverlayValues _values = new OverlayValues(0, 0, null, null, null, null, "", false, null, "", "", null, null, null, "", "", "", "", 0, "");

    void Refresh()
    {
        foreach (var widget in _layout.Widgets)
        {
            if (!_boxes.TryGetValue(widget.Kind, out var box)) continue; // kikapcsolt modul nincs a fában
            OverlayParts.Apply(box, _values, false);
            // Positions are recomputed from the window's current Width and Height on every
            // Refresh.
            var pos = OverlayParts.Position(box, widget, Width, Height);
            Canvas.SetLeft(box, pos.X);
            Canvas.SetTop(box, pos.Y);
        }
        foreach (var (group, frame) in _frames)
        {
            // Each frame is fitted around only those boxes of its group that are currently
            // Visible.
            OverlayParts.Surround(frame,
                _boxes.Where(b => OverlayKinds.GroupOf(b.Key) == group && b.Value.Visibility == Visibility.Visible).Select(b => b.Value),
                4);
        }
        if (_brand is not null) OverlayParts.PlaceBrand(_brand, _boxes.Values, Width, Height, _layout.BrandHidden);
    }
}
