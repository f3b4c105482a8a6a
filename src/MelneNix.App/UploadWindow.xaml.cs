/*
 * Fills a WPF dialog from one measurement result and the detected game info, lets the user correct
 * those values, and turns the edited fields into a MeasurementUpload. The constructor prefills the
 * fields and writes a notes block saying where each value came from. Ok_Click validates the input,
 * normalises the fields into Result, and closes the dialog. The stored DetectedInfo is shared
 * between the constructor and Ok_Click, so the upload can record whether the final resolution and
 * preset still match the settings file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelneNix.Core;

namespace MelneNix.App;

public partial class UploadWindow : Window
{
    /// <summary>
    /// Only Ok_Click fills this, so callers should read it only after the dialog returns true.
    /// </summary>
    public MeasurementUpload Result { get; } = new();
    private readonly DetectedInfo _info;

    /// <summary>
    /// When schedule is true, the publish panel is shown and the date is preset to tomorrow. The
    /// panel stays disabled until Public is ticked.
    /// </summary>
    public UploadWindow(MeasurementResult r, DetectedInfo info, bool schedule = false)
    {
        _info = info;
        InitializeComponent();
        if (schedule)
        {
            PubPanel.Visibility = Visibility.Visible;
            // Setting the date raises PubDate_Changed, so the "later" option starts out selected.
            PubDate.SelectedDate = DateTime.Today.AddDays(1);
        }

        // The start time goes on a new line and the game version is appended only when each is
        // present.
        Head.Text = $"{r.Game} · {Math.Round(r.AverageFps)} FPS átlag ({r.DurationSeconds:0} mp)"
            + (r.Started is { } st ? $"\nMérés ideje: {st:yyyy. MM. dd. HH:mm}" : "")
            + (info.GameVersion != null ? " · játék verziója: " + info.GameVersion : "");
        GameName.Text = r.Game;
        GameName.IsReadOnly = r.Known;

        var s = info.Settings;
        // Takes the first value available: the settings file, then the game window size, then the
        // primary screen size cut to whole units.
        Resolution.Text = s?.Resolution
            ?? info.WindowResolution
            ?? $"{(int)SystemParameters.PrimaryScreenWidth}x{(int)SystemParameters.PrimaryScreenHeight}";
        Select(Preset, s?.Preset);
        Select(Upscaler, s?.Upscaler);
        Select(FrameGen, s?.FrameGen);

        var notes = new List<string>();
        if (s != null)
        {
            // Null parts are dropped before joining, so only detected values appear. The upscaler
            // and the note are added without a label.
            notes.Add($"Beállításfájlból ({s.Source}, megbízhatóság: {s.Reliability}): " + string.Join(" · ", new[]
            {
                s.Resolution is null ? null : "felbontás " + s.Resolution,
                s.Preset is null ? null : "beállítás " + s.Preset,
                s.Upscaler,
                s.FrameGen is null ? null : "frame gen " + s.FrameGen,
                s.RayTracing is null ? null : "ray tracing be",
                s.Note,
            }.Where(x => x != null)));
        }
        else if (info.WindowResolution is string res)
        {
            // Az ablak mérete nem mindig a játék belső felbontása (keret, képernyőméret), ezért
            // csak felajánljuk, ha máshonnan nem volt felismerés; nem úgy kezeljük, mintha biztos lenne.
            notes.Add("Nem találtam beállításfájlt ehhez a játékhoz. A játékablak mérete: " + res + " (ez nem mindig a játék belső felbontása).");
        }
        else notes.Add("Nem találtam beállításfájlt ehhez a játékhoz, add meg kézzel.");
        if (info.Modules.Length > 0)
            notes.Add("Betöltött modulok: " + string.Join(", ", info.Modules) + " (ez még nem jelenti, hogy be is van kapcsolva).");
        notes.Add("Kérlek, ellenőrizd az értékeket.");
        Detected.Text = string.Join("\n", notes);
    }

    /// <summary>
    /// Matches item text case-insensitively and selects the first hit. With a null or unmatched
    /// value, the box keeps its XAML default.
    /// </summary>
    private static void Select(ComboBox box, string? value)
    {
        if (value == null) return;
        foreach (var it in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(it.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            { box.SelectedItem = it; return; }
        }
    }

    /// <summary>
    /// Prefers the selected item's text and falls back to whatever was typed into an editable box.
    /// </summary>
    private static string Val(ComboBox c)
        => (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? c.Text ?? "";

    private void Public_Click(object sender, RoutedEventArgs e)
        => PubPanel.IsEnabled = Public.IsChecked == true;

    private void PubDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (PubDate.SelectedDate != null) PubLater.IsChecked = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A time is parsed only for a visible, ticked, "later" publish. A parse error shows its
        // message and keeps the dialog open.
        if (PubPanel.Visibility == Visibility.Visible && Public.IsChecked == true)
        {
            if (PubLater.IsChecked == true)
            {
                var (time, err) = PublishTime.Parse(PubDate.SelectedDate, PubTime.Text, DateTime.Now);
                if (err != null) { MessageBox.Show(err, "ZaltaRio Bench"); return; }
                Result.Publikalas = time!;
            }
        }
        if (string.IsNullOrWhiteSpace(GameName.Text))
        {
            MessageBox.Show("Add meg a játék nevét.");
            return;
        }
        Result.Jatek = GameName.Text.Trim();
        // For example, "2560 × 1440" becomes "2560x1440", so that it can be compared with the
        // detected resolution.
        Result.Felbontas = (Resolution.Text ?? "").Replace(" ", "").Replace("×", "x");
        Result.Beallitas = Val(Preset);
        var up = Val(Upscaler);
        // Any value starting with the default item's text is stored as empty, but FrameGen and
        // RayTracing must match it exactly.
        Result.Felskalazas = up.StartsWith("nincs") ? "" : up;
        var fg = Val(FrameGen);
        Result.FrameGen = fg == "nincs" ? "" : fg;
        var rt = Val(RayTracing);
        Result.RayTracing = rt == "ki" ? "" : rt;
        // Line breaks become spaces, so "a\r\nb" is stored as "a  b".
        Result.Megjegyzes = Note.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        Result.Benchmark = Benchmark.IsChecked == true;
        Result.Nyilvanos = Public.IsChecked == true;
        var s = _info.Settings;
        // Marked "fajl" only when a file resolution exists, matches the entry, and the preset
        // matches in any letter case, as Select matched it, or none was detected. Upscaler and
        // frame gen edits do not affect this.
        Result.BeallitasForras = (s?.Resolution != null && Result.Felbontas == s.Resolution
            && (s.Preset == null || string.Equals(Result.Beallitas, s.Preset, StringComparison.OrdinalIgnoreCase)))
            ? "fajl" : "kezi";
        Result.Modulok = _info.Modules;
        DialogResult = true;
    }
}
