/*
 * Starts the program: one instance only. The first start owns a named wait handle and opens the
 * main window, which handles --background itself; a later start sets that handle, so the running
 * instance comes forward, and exits without a window. A plain start that may not open the handle
 * of a copy running as administrator exits the same way, without signalling it.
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
        EventWaitHandle? signal = null;
        bool created;
        try { signal = new EventWaitHandle(false, EventResetMode.AutoReset, "MelneNix.Megjelenites", out created); }
        catch (UnauthorizedAccessException) { created = false; }
        if (!created)
        {
            signal?.Set();
            Shutdown();
            return;
        }
        ShowSignal = signal;
        new MainWindow().Show();
    }
}
