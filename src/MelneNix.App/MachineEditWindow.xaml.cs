/*
 * Lets the user override detected hardware names. Fields start from the stored names, hints show
 * the detected values, and Save stores only entries that differ from detection, with an empty
 * string meaning the detected name is used.
 */
using System.Windows;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>
/// A felismert (gyári) hardvernevek átírása — a gyári név gyakran nagyon hosszú és hibás.
/// </summary>
public partial class MachineEditWindow : Window
{
    private readonly MachineInfo _detected;

    /// <summary>
    /// Starts as the names passed in, so a cancelled dialog leaves it unchanged; only Save replaces
    /// it.
    /// </summary>
    public MachineNames Result { get; private set; }

    public MachineEditWindow(MachineInfo detected, MachineNames current, bool firstRun)
    {
        InitializeComponent();
        _detected = detected;
        Result = current;

        Intro.Text = firstRun
            ? "Ezt találtuk a gépedben. Ha valami nem pontos (például a gyári név hosszú vagy hibás), most átírhatod; később a főablakban bármikor megteheted."
            : "A felismert nevek átírhatók. Az üresen hagyott mező a felismert nevet használja.";
        NevBox.Text = current.Nev;
        CpuBox.Text = current.Cpu;
        GpuBox.Text = current.Gpu;
        RamBox.Text = current.Ram;
        BoardBox.Text = current.Alaplap;

        CpuHint.Text = "Felismert: " + Or(detected.Cpu);
        GpuHint.Text = "Felismert: " + Or(detected.Gpu);
        RamHint.Text = "Felismert: " + Or(detected.Ram);
        BoardHint.Text = "Felismert: " + Or(detected.Alaplap);

        if (firstRun) LaterButton.Content = "Jó így";
    }

    private static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "(nem sikerült felismerni)" : s;

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // With every box cleared, Save stores empty strings and the detected names apply; nothing
        // changes until Save.
        NevBox.Text = CpuBox.Text = GpuBox.Text = RamBox.Text = BoardBox.Text = "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = new MachineNames
        {
            Nev = NevBox.Text.Trim() == _detected.Nev ? "" : NevBox.Text.Trim(),
            Cpu = Norm(CpuBox.Text, _detected.Cpu),
            Gpu = Norm(GpuBox.Text, _detected.Gpu),
            Ram = Norm(RamBox.Text, _detected.Ram),
            Alaplap = Norm(BoardBox.Text, _detected.Alaplap),
        };
        DialogResult = true;
    }

    /// <summary>
    /// Trims the text and returns an empty string when it equals the detected name exactly,
    /// comparing case-sensitively. For example, " ABC " with detected "ABC" gives "", while "abc"
    /// is kept.
    /// </summary>
    internal static string Norm(string text, string detected)
    {
        string t = text.Trim();
        return t == detected ? "" : t; // a felismerttel megegyezőt nem tároljuk
    }
}
