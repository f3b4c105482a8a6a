/*
 * Starts the program: one instance only. The first start owns a named wait handle and opens the
 * main window, which handles --background itself; a later start sets that handle, so the running
 * instance comes forward, and exits without a window.
 */
using System.Threading;
using System.Windows;

namespace MelneNix.App;

public partial class App : Application
{
    /// <summary>A második indítás ezt jelzi; a futó példány (MainWindow.SetupTray) erre előjön.</summary>
    public static EventWaitHandle? ShowSignal { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "MelneNix.Megjelenites", out var created);
        if (!created)
        {
            signal.Set();
            Shutdown();
            return;
        }
        ShowSignal = signal;
        new MainWindow().Show();
    }
}
