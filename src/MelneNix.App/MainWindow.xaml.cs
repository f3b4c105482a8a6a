/*
 * Runs the main window of the benchmark app and ties its parts together. Field initializers create
 * the local result store, settings, PresentMon runner, measurement session and overlay. On load
 * the window sets up the tray icon, detects hardware on a pool thread, fetches the game catalog
 * and account state, and then starts PresentMon and a 250 ms UI timer. Each timer tick reads the
 * session and the telemetry and feeds the dashboard, the overlay and the throttled live push.
 * Login state gates recording, overlay and live sending. A stopped recording is probed for game
 * settings, saved locally when long enough and offered for upload, while a separate timer checks
 * for size- and hash-verified updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MelneNix.Core;
using WinForms = System.Windows.Forms;

namespace MelneNix.App;

/// <summary>Az app főablaka.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Saved measurements live in a JSON file under the roaming application data folder. Field
    /// initializers run before the constructor body, so LoadSaved can read this store there.
    /// </summary>
    private readonly MeasurementStore _store =
        new(System.IO.Path.Combine(AppSettings.Dir, "meresek.json"));
    /// <summary>
    /// Repeats the update check every three hours; the first check runs directly from StartAsync,
    /// so this timer only covers long sessions.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _updateTimer = new()
    { Interval = TimeSpan.FromHours(3) };
    /// <summary>
    /// Loaded once when the window is created. Handlers save it when they change it, and the real
    /// close path saves it last.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Assigned in the constructor rather than here because it needs the server address from the
    /// settings and the stored token.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Receives PresentMon frames and telemetry samples and is read by the UI timer for live
    /// values, history and recordings.
    /// </summary>
    private readonly MeasurementSession _session = new();
    /// <summary>
    /// Started in StartAsync, stopped on real close and before the installer launches, and
    /// restarted if an update fails.
    /// </summary>
    private readonly PresentMonRunner _pm = new();
    /// <summary>
    /// Created once and only shown or hidden afterwards; it is closed only on the real exit path.
    /// </summary>
    private readonly OverlayWindow _overlay = new();
    /// <summary>
    /// At 250 ms, four ticks make roughly one second, which UpdateUi uses for its slower work.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _uiTimer = new()
    { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Stays null until background hardware detection finishes, so every use checks for null.
    /// </summary>
    private Telemetry? _telemetry;

    /// <summary>
    /// Raw detected hardware; the names shown and uploaded come from applying the user's renames to
    /// it.
    /// </summary>
    private MachineInfo _machine = new();
    /// <summary>
    /// Renamed GPU name, refreshed by ShowMachine.
    /// </summary>
    private string _gpuName = "";
    /// <summary>
    /// Renamed CPU name, refreshed by ShowMachine and passed to the overlay.
    /// </summary>
    private string _cpuName = "";
    /// <summary>
    /// Set from the account response in RefreshAccountAsync.
    /// </summary>
    private bool _isAdmin;

    /// <summary>
    /// The measurement shown on the result card; null hides the card.
    /// </summary>
    private MeasurementResult? _last;
    /// <summary>
    /// The telemetry's primary adapter name, captured just before a recording stops. Upload uses it
    /// to replace the machine's GPU when the two differ.
    /// </summary>
    private string _lastGpuName = "";
    /// <summary>
    /// Settings, window size, modules and version detected for _last. It starts empty so uploads
    /// and saves never see null.
    /// </summary>
    private DetectedInfo _info = new(null, null, Array.Empty<string>(), null);
    /// <summary>
    /// Store id of _last when it was saved locally. It is null for short runs, for failed saves and
    /// after deletion, so marking a run as uploaded needs it.
    /// </summary>
    private string? _lastId;
    /// <summary>
    /// True once the current result has been uploaded; disables the upload button.
    /// </summary>
    private bool _lastSent;
    /// <summary>
    /// Set when the process is started with the --background switch. It starts minimized and hidden
    /// and skips first-run dialogs.
    /// </summary>
    private readonly bool _background =
        Environment.GetCommandLineArgs().Contains("--background");
    /// <summary>
    /// Lets a new pairing attempt cancel a pairing loop that is still polling.
    /// </summary>
    private CancellationTokenSource? _pairCts;
    /// <summary>
    /// UTC time of the last live send. MinValue lets the first sample go out at once.
    /// </summary>
    private DateTime _liveLast = DateTime.MinValue;
    /// <summary>
    /// Every minute TrimMemory tries to return memory while no game is running.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _memTimer = new()
    { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Newest release found by the update check. After a failed install it becomes a copy without
    /// an installer, so the next click opens the download page.
    /// </summary>
    private ReleaseInfo? _release;
    /// <summary>
    /// Blocks a timed check or a second click while an install is in progress.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Null if tray icon creation failed; all uses are null-conditional.
    /// </summary>
    private WinForms.NotifyIcon? _tray;
    /// <summary>
    /// Set by the tray Exit item and by the installer path so that Closing really exits instead of
    /// hiding.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// True when the server accepted the token, or when the server was unreachable but a token
    /// exists.
    /// </summary>
    private bool _loggedIn;
    /// <summary>
    /// True while a live send is in flight; new samples are skipped until it finishes.
    /// </summary>
    private bool _liveBusy;
    /// <summary>
    /// True from the first live sample until StopLive. It tells callers that the server must be
    /// told the stream ended.
    /// </summary>
    private bool _liveActive;
    /// <summary>
    /// Whole-session figures, refreshed about once a second and shown on the overlay only while a
    /// game runs.
    /// </summary>
    private (double? fps, double? low1) _summary;
    /// <summary>
    /// Last telemetry sample (GPU and CPU load as percentages, VRAM in GB). Every tick reuses it
    /// until the next per-second sample.
    /// </summary>
    private (double? gpu, double? cpu, double? vram) _tele;

    /// <summary>
    /// Tick counter used to run the slower work on every fourth tick.
    /// </summary>
    private int _tick;

    /// <summary>
    /// Installer downloads for the installed copy go here, and SetupUpdates deletes the folder at
    /// every start.
    /// </summary>
    private static string UpdateDir =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "frissites");
    /// <summary>
    /// An uninstaller next to the executable marks an installed copy. It changes where updates are
    /// downloaded and which arguments the installer gets.
    /// </summary>
    private static bool Installed =>
        File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Eltavolitas.exe"));

    public MainWindow()
    {
        InitializeComponent();
        // A null stored token means the app is not paired with an account.
        _api = new ApiClient(_settings.ServerUrl) { Token = AppSettings.LoadToken() };
        // Runs before the window is shown, so a previously saved result can already appear on the
        // card.
        LoadSaved();
        Version.Text = $"FPS-mérő és benchmark · v{typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}";

        // Startup waits for Loaded so the tray icon and dialogs have a window to belong to;
        // hotkeys are registered earlier, in OnSourceInitialized.
        Loaded += async (_, _) =>
        {
            SetupTray();
            await StartAsync();
            // Hiding happens only after StartAsync completes, so the account, the catalog and
            // PresentMon are already set up while the window stays in the tray.
            if (_background)
                Hide();          // csak az indításkor: a tálcán marad
            else Activate();
        };
        // Minimized with no taskbar button before the first show, so a background start does not
        // flash a window.
        if (_background)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }
        // With autostart on, closing only hides the window and keeps measuring. The rest of this
        // handler is the real shutdown.
        Closing += (s, e) =>
        {
            // Alapból a bezárás a tálcára küldi (mint egy igazi háttérszolgáltatás).
            if (!_reallyExit && _settings.StartWithWindows)
            {
                // Cancelling the close keeps the process, the timers and PresentMon running.
                e.Cancel = true;
                Hide();
                _tray?.ShowBalloonTip(2500, "ZaltaRio Bench",
                    "Az app a háttérben fut. A tálca-ikonon újra megnyithatod, vagy ott kiléphetsz.",
                    WinForms.ToolTipIcon.Info);
                return;
            }
            // The tray icon is disposed first so no icon is left behind. The live stream gets at
            // most 1.5 s to report its end before the process exits, and any error is ignored.
            _tray?.Dispose();
            if (_liveActive)
                try { _api.StopLiveAsync().Wait(1500); } catch { }
            _pm.Stop();
            _telemetry?.Dispose();
            _overlay.Close();
            // Saved last so it also stores the overlay visibility, which ToggleOverlay changes
            // only in memory.
            _settings.Save();
        };
    }

    private async Task StartAsync()
    {
        // A gép adatai hardveres hívásokból jönnek (WMI/NVML): a háttérszálon kérjük le.
        _ = Task.Run(() =>
        {
            // Hardware queries run on a pool thread; the Telemetry object is built there as well,
            // using the stored vendor setting.
            var machine = HardwareInfo.Detect();
            var telemetry = new Telemetry(machine.Gpu, _settings.GpuVendor);
            // Invoke marshals to the UI thread because fields and combo boxes are touched there.
            Dispatcher.Invoke(() =>
            {
                _machine = machine;
                _telemetry = telemetry;
                // The saved adapter choice is applied before SetupGpuChoice builds the combo box
                // from the same telemetry.
                telemetry.Choice = _settings.GpuChoice;
                SetupGpuChoice();
                SetupVendorBox();
                ShowMachine();
                // Első indításkor bekérjük a nevet és megmutatjuk a leírást
                // (háttérindításkor nem jön elő semmi).
                if (!_background)
                    Dispatcher.BeginInvoke(() =>
                    {
                        // On first run the machine dialog opens first, and the tutorial follows
                        // only if it was never seen.
                        var first = !_settings.MachineConfirmed;
                        if (first) EditMachine(firstRun: true);
                        if (first && !_settings.TutorialSeen) ShowHelp(tutorial: true);
                        else if (!_settings.TutorialSeen)
                        {
                            _settings.TutorialSeen = true;   // a régi felhasználónak ne jöjjön elő
                            _settings.Save();
                        }
                    });
            });
        });

        // Figyelt játékok + katalógus (nem bontja meg az appot, ha a szerver nem jött le).
        try
        {
            // Without a catalog the tracker still follows games, but only the catch message tells
            // the user the server was unreachable.
            _session.Tracker.SetCatalog(await _api.GamesAsync());
        }
        catch
        {
            StatusText.Text = "A szerver most nem érhető el – a mérés működik, a beküldés később.";
        }
        // Awaited before PresentMon starts, so the login state is known before the first UI tick
        // gates recording and the overlay.
        await RefreshAccountAsync();
        // Frissítés a szerver statikus verziófájljából.
        _ = CheckUpdateAsync();

        // Each frame is stamped with local time as it arrives, which is the clock the session
        // measures against.
        _pm.Frame += f => _session.OnFrame(f, DateTime.Now);
        // BeginInvoke puts the text change on the UI thread whichever thread raises the error.
        _pm.Error += msg => Dispatcher.BeginInvoke(() => StatusText.Text = msg);
        _pm.Start();
        // Running still false after Start means the process did not launch, so live values stay
        // empty.
        if (!_pm.Running)
            StatusText.Text = "A PresentMon nem indult el. Futtasd rendszergazdaként, és "
                              + "ellenőrizd, hogy a PresentMon.exe az app mellett van.";

        LiveSendBox.IsChecked = _settings.LiveSend;
        ScheduleBox.IsChecked = _settings.SchedulePublish;
        // The checkbox shows the real autostart state from Autostart.IsEnabled, not the saved
        // setting.
        AutostartBox.IsChecked = Autostart.IsEnabled();
        // Bekapcsolt automatikus indításnál a bejegyzést minden indításkor újra beállítjuk.
        if (_settings.StartWithWindows)
            _ = Task.Run(() => Autostart.Set(true));

        // The UI timer starts last, so its first tick finds the PresentMon handlers and the update
        // timer already in place.
        _memTimer.Tick += (_, _) => TrimMemory();
        _memTimer.Start();
        _uiTimer.Tick += (_, _) => UpdateUi();
        SetupUpdates();
        _uiTimer.Start();
    }

    private void UpdateUi()
    {
        // Minden 4. ütemben (kb. másodpercenként) jön a telemetria és az összesítés.
        if (++_tick % 4 == 0 && _telemetry != null)
        {
            // Magonkénti adatok csak akkor, ha az overlay látszik, és van rajta magonkénti mező.
            _telemetry.CoresEnabled = _overlay.IsVisible && _settings.Layout.Widgets.Any(w =>
                w.Visible && (OverlayKinds.CoreNumber(w.Kind) > 0
                              || w.Kind is "card_cpu" or "card_full"));
            _summary = _session.Summary();     // a teljes mérésből (ritkán hívjuk)
            // ProbeGame is async void: it returns right away, keeps its own guards and updates
            // _probed later.
            ProbeGame();
            // Samples the process PresentMon currently follows, so loads can be tied to the game.
            _tele = _telemetry.Sample(_session.LivePid);
            _session.OnTelemetry(_tele.gpu, _tele.cpu, _tele.vram);
        }

        // A null exe means no tracked game; the values below then show as blank or zero.
        var exe = _session.CurrentExe;
        var gameName = exe == null ? "" : _session.Tracker.DisplayName(exe);
        var fps = exe == null ? 0d : _session.Live.Fps;
        GameText.Text = exe == null ? "Indíts el egy játékot…" : gameName;
        LiveFps.Text = fps > 0 ? Math.Round(fps).ToString() : "–";
        var rec = _session.IsRecording;
        // The 1% low appears only while recording and after more than 100 frames. At exactly 100
        // frames it is still null.
        double? low1 = rec && _session.Recording.FrameCount > 100 ? _session.Recording.Low1Fps : null;
        LiveDetail.Text = rec
            ? $"● Mérés fut: {_session.Recording.DurationSeconds:0} mp · {_session.Recording.FrameCount} képkocka"
            : "";

        // Dashboard: sebességmérő ív, képkockaidő/GPU/CPU/VRAM, sávok, görbe.
        ShowDashboard(exe, fps);

        // Preset, resolution and API are passed only when the last probe was for this same exe. A
        // game switch therefore shows blanks instead of the previous game's settings.
        if (_overlay.IsVisible)
        {
            _overlay.Update(new OverlayValues(
                fps, _session.Live.AvgFrametimeMs, low1,
                _tele.gpu, _tele.cpu, _tele.vram,
                gameName, rec, _telemetry?.Hw,
                GpuLabel(), _cpuName, exe == null ? null : _session.History.Snapshot(),
                exe != null ? _summary.fps : null, exe != null ? _summary.low1 : null,
                HardwareNames.RamKind(_settings.Names.Apply(_machine).Ram),
                exe == _probed.exe ? _probed.preset : "",
                exe == _probed.exe ? _probed.resolution : "",
                exe == _probed.exe ? _probed.api : "",
                rec ? _session.Recording.DurationSeconds : 0,
                _settings.GpuVendor == "auto" ? "" : _settings.GpuVendor));
        }
        // Called on every tick; PushLive throttles itself to one send a second.
        PushLive(exe, gameName, fps, low1, rec);
    }

    // -------------------------------------------------- tálca és háttérindítás

    private void SetupTray()
    {
        // Any failure leaves _tray null; the app then runs without a tray icon.
        try
        {
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Megnyitás", null, (_, _) => ShowMain());
            menu.Items.Add("Overlay be/ki", null,
                (_, _) => Dispatcher.Invoke(ToggleOverlay));
            // Sets _reallyExit before Close so the Closing handler exits instead of hiding.
            menu.Items.Add("Kilépés", null, (_, _) => Dispatcher.Invoke(() =>
            {
                _reallyExit = true;
                Close();
            }));
            _tray = new WinForms.NotifyIcon
            {
                Text = "ZaltaRio Bench",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.DoubleClick += (_, _) => ShowMain();
        }
        catch { }

        // Egy másik példány jelzi, hogy kattintottak az ikonra: ilyenkor a futó
        // példány hozza előre magát (különben a második példány rögtön kilépne).
        var sig = App.ShowSignal;
        // RegisterWaitForSingleObject with timeout -1 and executeOnlyOnce false fires on every
        // signal, on a pool thread, hence the BeginInvoke.
        if (sig != null)
            ThreadPool.RegisterWaitForSingleObject(sig, (_, _) => Dispatcher.BeginInvoke(ShowMain),
                null, -1, false);
    }

    /// <summary>
    /// Reverses a background start: restores the taskbar button, shows and un-minimizes the window,
    /// and brings it to the front.
    /// </summary>
    private void ShowMain()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // The first-run machine dialog skipped during a background start opens the first time the
        // window is shown.
        if (!_settings.MachineConfirmed) EditMachine(firstRun: true);
    }

    private async void Autostart_Click(object sender, RoutedEventArgs e)
    {
        var want = AutostartBox.IsChecked == true;
        // Disabled while the autostart entry is written on a pool thread, so a second click cannot
        // overlap.
        AutostartBox.IsEnabled = false;
        var error = await Task.Run(() => Autostart.Set(want));  // nem az UI szálon
        AutostartBox.IsEnabled = true;
        // A non-null result is the error text. The checkbox is reverted and the setting stays
        // unchanged.
        if (error != null)
        {
            AutostartBox.IsChecked = !want;
            StatusText.Text = "Az automatikus indítás beállítása nem sikerült: " + error;
            return;
        }
        // Saved only after the entry was written. This setting also decides whether closing hides
        // or exits.
        _settings.StartWithWindows = want;
        _settings.Save();
        StatusText.Text = want
            ? "Bekapcsolva: a Windows indulásakor az app a háttérben elindul. "
              + "Az ablak bezárása ilyenkor a tálcára teszi (a tálca-ikonnál léphetsz ki)."
            : "Kikapcsolva: az app csak kézzel indul, és az ablak bezárása kilép.";
    }

    // -------------------------------------------------- memória a háttérben

    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr process);

    /// <summary>Ha nem fut játék és mérés sincs, a fölösleges foglalásokat visszaadjuk
    /// a Windowsnak, így a háttérben futó app kevesebb memóriát tart.</summary>
    private void TrimMemory()
    {
        // Skipped while a game runs or a recording is active, so the forced collection and the
        // page-out never happen in the middle of a game.
        if (_session.CurrentExe != null || _session.IsRecording) return;
        try
        {
            // A blocking, compacting full collection, followed by finalizers, frees as much
            // managed memory as possible before the working set is trimmed.
            GC.Collect(2, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            // EmptyWorkingSet pages out this process's working set.
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
        catch { }
    }

    // -------------------------------------------------- játék felismerése (háttérben)

    private (string? exe, string preset, string resolution, string api) _probed = (null, "", "", "");
    /// <summary>
    /// True while a probe runs, so ticks arriving meanwhile do not start another.
    /// </summary>
    private bool _probing;
    /// <summary>
    /// Time the last probe ended, successful or not; it drives the 30-second throttle.
    /// </summary>
    private DateTime _probeAt;

    /// <summary>
    /// Comparison ignores surrounding spaces and case, so " Card X " and "card x" count as the same
    /// adapter.
    /// </summary>
    private static bool SameGpu(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A játék grafikai beállításait, ablakméretét és grafikus API-ját keresi ki
    /// (fájlolvasás és a folyamat vizsgálata: nem a főszálon), legfeljebb 30 mp-enként.</summary>
    private async void ProbeGame()
    {
        // Exe and pid are read together before the pool thread starts, so the probe works on one
        // consistent process.
        var exe = _session.CurrentExe;
        var pid = _session.LivePid;
        // No probe when no game runs, when the overlay is hidden, or when no visible card widget
        // would show the result.
        if (exe == null || _probing || !_overlay.IsVisible
            || !_settings.Layout.Widgets.Any(w => w.Visible
                && w.Kind is "card_simple" or "card_full")) return;
        // The same game is probed again only after 30 s; a different game is probed on the next
        // second.
        if (exe == _probed.exe && (DateTime.Now - _probeAt).TotalSeconds < 30) return;
        _probing = true;
        var name = _session.Tracker.DisplayName(exe);
        try
        {
            // The whole tuple is replaced. Each part has its own try, so one failing step leaves
            // only that field as "".
            _probed = await Task.Run(() =>
            {
                var preset = "";
                var res = "";
                var api = "";
                try
                {
                    var d = GameSettingsDetector.Detect(exe, name, SettingsRoots.FromEnvironment());
                    preset = d?.Preset ?? "";
                    res = d?.Resolution ?? "";
                }
                catch { }
                // The game window's client size is used only when the settings file gave no
                // resolution.
                try { if (res.Length == 0 && pid > 0) res = ProcessProbe.ClientResolution(pid) ?? ""; }
                catch { }
                try { if (pid > 0) api = ProcessProbe.GraphicsApi(pid); } catch { }
                return (exe, preset, res, api);
            });
        }
        finally { _probing = false; _probeAt = DateTime.Now; }
    }

    // -------------------------------------------------- overlay elrendezés és források

    /// <summary>Az elrendezés az előfizetéshez tartozó kártyákkal.</summary>
    private OverlayLayout PlanLayout() => _settings.Layout.ForPlan(_settings.Subscriber);

    /// <summary>A mért kártya neve, ha eltér a gép kártyájától; különben a gép (átírt) kártyaneve.</summary>
    private string GpuLabel()
    {
        // Example: machine GPU "Card A" but telemetry measures "Card B", so "Card B" is shown; if
        // they match, the renamed _gpuName is used.
        var probed = _telemetry?.PrimaryName;
        return !string.IsNullOrEmpty(probed) && !SameGpu(probed, _machine.Gpu)
            ? probed : _gpuName;
    }

    // ------------------------------------------------ beküldés: videókártya-választás

    // ---- GPU gyártó kézzel (az érzékelők ehhez igazodnak) ----
    private bool _vendorReady;

    private void SetupVendorBox()
    {
        // Cleared during the rebuild so that filling the combo box does not run VendorBox_Changed
        // and save a value.
        _vendorReady = false;
        VendorBox.Items.Clear();
        var items = new (string label, string key)[]
        {
            ("Automatikus felismerés", "auto"),
            ("NVIDIA", "nvidia"), ("AMD", "amd"), ("Intel", "intel"),
        };
        foreach (var (label, key) in items)
            VendorBox.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        // An unknown stored key gives -1, which Math.Max turns into 0, the automatic entry.
        VendorBox.SelectedIndex = Math.Max(0, Array.FindIndex(items,
            i => i.key == _settings.GpuVendor));
        _vendorReady = true;
    }

    private void VendorBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_vendorReady || VendorBox.SelectedItem is not ComboBoxItem item) return;
        // Only saved; Telemetry received the vendor when it was built, hence the restart message.
        _settings.GpuVendor = (string)item.Tag;
        _settings.Save();
        StatusText.Text = _settings.GpuVendor == "auto"
            ? "A kártya gyártóját az app ismeri fel."
            : $"A kártya gyártója kézzel: {item.Content}. Az érzékelők az app újraindítása után váltanak.";
    }

    private bool _gpuBoxReady;

    /// <summary>Kombó felépítése a telemetria kártyáiból + a mentett választás.
    /// Egy kártyás gépen nem kell, ott a választó rejtve marad.</summary>
    private void SetupGpuChoice()
    {
        // With fewer than two adapters there is nothing to choose, so the panel stays hidden and
        // the saved choice is kept.
        var keys = _telemetry?.AdapterKeys.ToList() ?? [];
        if (keys.Count < 2)
        {
            GpuPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Suppresses GpuBox_Changed while the items are rebuilt.
        _gpuBoxReady = false;
        GpuBox.Items.Clear();
        GpuBox.Items.Add(new ComboBoxItem
        {
            Content = "Automatikus (amelyiket a játék használja)", Tag = "auto"
        });
        foreach (var k in keys)
            GpuBox.Items.Add(new ComboBoxItem { Content = k, Tag = k });
        // The +1 skips the automatic item. A saved key not in the list gives -1 + 1 = 0
        // (automatic); a key at index 0 gives 1.
        GpuBox.SelectedIndex = Math.Max(0, keys.IndexOf(_settings.GpuChoice) + 1);
        GpuPanel.Visibility = Visibility.Visible;
        _gpuBoxReady = true;
    }

    private void GpuBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_gpuBoxReady || _telemetry == null || GpuBox.SelectedItem is not ComboBoxItem item)
            return;
        _settings.GpuChoice = (string)item.Tag;
        // Unlike the vendor, the adapter choice takes effect on the running telemetry at once.
        _telemetry.Choice = _settings.GpuChoice;
        _settings.Save();
        StatusText.Text = _settings.GpuChoice == "auto"
            ? "A mért videókártya automatikus: amelyiket a játék használja."
            : "A mért videókártya: " + _settings.GpuChoice + ".";
    }

    /// <summary>A gép adatai, az app-beli átírt nevekkel együtt (a beküldés is ezeket viszi).</summary>
    private void ShowMachine()
    {
        // Applies the user's renames to the detected hardware; uploads use the same Apply call.
        var m = _settings.Names.Apply(_machine);
        _gpuName = m.Gpu;
        _cpuName = m.Cpu;
        MachineText.Text = $"{m.Cpu}\n{m.Gpu} (driver {m.Driver})\n{m.Ram} · {m.Alaplap}"
                           + (_settings.Names.IsEmpty ? "" : "\n(átírt nevekkel)");
    }

    private void EditMachine(bool firstRun)
    {
        // With neither a CPU nor a GPU name, detection failed and the dialog is skipped;
        // MachineConfirmed then stays false.
        if (string.IsNullOrEmpty(_machine.Cpu) && string.IsNullOrEmpty(_machine.Gpu))
            return; // nem sikerült a gépazonosítás, nincs mit szerkeszteni
        var win = new MachineEditWindow(_machine, _settings.Names, firstRun) { Owner = this };
        // Renames are stored only when the dialog returns true.
        if (win.ShowDialog() == true)
        {
            _settings.Names = win.Result;
            ShowMachine();
            StatusText.Text = "A gép adatai mentve.";
        }
        // Marked as confirmed even after cancel, so the dialog does not open again by itself.
        _settings.MachineConfirmed = true;    // megmutatva: többé nem jön elő magától
        _settings.Save();
    }

    private void EditMachine_Click(object sender, RoutedEventArgs e) => EditMachine(false);

    // -------------------------------------------------- élő küldés (overlay + böngésző)

    /// <summary>1 mp-enként, csak ha be van kapcsolva és be vagyunk jelentkezve.</summary>
    private void PushLive(string? exe, string game, double fps, double? low1, bool rec)
    {
        // Any stop condition (setting off, logged out, no token, no game, no frames) ends an
        // active stream once and sends nothing.
        if (!_settings.LiveSend || !_loggedIn || _api.Token == null || exe == null || fps <= 0)
        {
            if (_liveActive) StopLive();
            return;
        }
        var now = DateTime.UtcNow;
        // At most one send per 1000 ms, and never while one is still in flight. With 250 ms ticks
        // that is about every fourth tick.
        if (_liveBusy || (now - _liveLast).TotalMilliseconds < 1000) return;
        _liveLast = now;
        _liveBusy = true;
        _liveActive = true;
        // The sample is built on the UI thread from current values, so the pool thread only sends
        // it.
        var sample = new LiveSample(
            Math.Round(fps, 1), Math.Round(_session.Live.AvgFrametimeMs, 1),
            low1 is double v ? Math.Round(v) : null, _tele.gpu, _tele.cpu, _tele.vram,
            game, rec, _telemetry?.Hw.GpuTempC, _telemetry?.Hw.GpuClockMhz, _telemetry?.Hw.GpuPowerW,
            _telemetry?.Hw.CpuClockMhz, _telemetry?.Hw.CpuTempC, _telemetry?.Hw.CpuPowerW,
            PlanLayout().LiveParts());
        _ = Task.Run(async () =>
        {
            // The finally clears the busy flag even when the send throws, so a failed send does
            // not stop later ones.
            try { await _api.SendLiveAsync(sample); }
            finally { _liveBusy = false; }
        });
    }

    private void StopLive()
    {
        // The flag is cleared first, so PushLive will start a new stream only on a later sample.
        _liveActive = false;
        _ = _api.StopLiveAsync();   // a böngésző azonnal látja, hogy vége
    }

    private void LiveSend_Click(object sender, RoutedEventArgs e)
    {
        // Saved at once; PushLive reads the setting on its next tick.
        _settings.LiveSend = LiveSendBox.IsChecked == true;
        _settings.Save();
        if (!_settings.LiveSend && _liveActive) StopLive();
        StatusText.Text = _settings.LiveSend
            ? "Az élő küldés be van kapcsolva: a telefonodon nyisd meg az Élő nézet oldalt (Élő nézet a telefonon…)."
            : "Az élő küldés kikapcsolva.";
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        _settings.SchedulePublish = ScheduleBox.IsChecked == true;
        _settings.Save();
    }

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp(false);

    private void ShowHelp(bool tutorial)
    {
        if (tutorial)
        {
            // Marked as seen before the window opens, so closing it early still counts.
            _settings.TutorialSeen = true;
            _settings.Save();
        }
        new HelpWindow(tutorial) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opens the server's live-view setup page in the default browser.
    /// </summary>
    private void LiveView_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo
        {
            FileName = _settings.ServerUrl + "/elo/beallitas",
            UseShellExecute = true
        });

    // --------------------------------------------------------------- mérés indítása

    private void Record_Click(object sender, RoutedEventArgs e) => ToggleRecording();

    /// <summary>Mérés indítása / leállítása – ugyanaz a gomb adja, mint a billentyűkombináció.</summary>
    private void ToggleRecording()
    {
        // Recording requires login, for both the button and the hotkey.
        if (!_loggedIn)
        {
            StatusText.Text = "Előbb lépj be a fiókoddal (Belépés a fiókommal gomb).";
            return;
        }

        if (!_session.IsRecording)
        {
            // Start returns false when no game is being followed, and then nothing changes.
            if (!_session.Start(DateTime.Now))
            {
                StatusText.Text = "Nem látok futó játékot. Indíts el egyet, és várj pár másodpercet.";
                return;
            }
            RecordButton.Content = "■ Mérés leállítása  (Ctrl+Shift+R)";
            StatusText.Text = "Mérés fut: " + _session.Tracker.DisplayName(_session.RecordingExe!);
        }
        else
        {
            // Captured before Stop, while the telemetry still reflects the adapter the game used.
            var gpuName = _telemetry?.PrimaryName ?? "";
            // A null result leaves the previous result card, its result and GPU name as they were.
            var result = _session.Stop();
            RecordButton.Content = "● Mérés indítása  (Ctrl+Shift+R)";
            if (result == null) return;
            _last = result;
            _lastGpuName = gpuName;

            // Order matters: Detect fills _info, SaveCurrent resets _lastId and _lastSent, and
            // only then ShowResult reads them.
            _info = Detect(_last);
            SaveCurrent();
            ShowResult();
            // Hosszú méréshez egy kattintás a beküldés: megnyitjuk az űrlapot.
            if (_last.LongEnough && _api.Token != null)
                Dispatcher.BeginInvoke(() =>
                {
                    Activate();
                    Upload_Click(this, new RoutedEventArgs());
                });
            else if (_last.LongEnough)
                StatusText.Text = "Lépj be a fiókoddal (Belépés a fiókommal), hogy a méréseidet egy kattintással beküldhesd.";
        }
    }

    // ------------------------------------------------- mentett mérések (helyi fájl)

    /// <summary>Csak a beküldhető (elég hosszú) mérést mentjük el helyben.</summary>
    private void SaveCurrent()
    {
        // Reset first so a short run never shows an earlier run's id or sent state.
        _lastId = null;
        _lastSent = false;
        // Short runs are shown but not stored, so _lastId stays null for them.
        if (_last == null || !_last.LongEnough) return;
        // The store entry keeps the detection results and the measured GPU name next to the
        // result, so it can be uploaded later.
        var saved = new SavedMeasurement
        {
            Result = _last,
            Settings = _info.Settings,
            WindowResolution = _info.WindowResolution,
            Modules = _info.Modules,
            GameVersion = _info.GameVersion,
            GpuName = _lastGpuName
        };
        try
        {
            _store.Add(saved);
            // The id is read after Add and only when Add did not throw.
            _lastId = saved.Id;
        }
        catch (Exception ex)
        {
            StatusText.Text = "A mérést nem sikerült helyben elmenteni: " + ex.Message;
        }
        RefreshSaved();
    }

    private void LoadSaved()
    {
        // The first entry of the loaded list goes to OpenSaved, then the list view is rebuilt.
        var list = _store.Load();
        if (list.Count > 0) OpenSaved(list[0]);
        RefreshSaved();
    }

    /// <summary>Beküldés után: jelöli a helyi példányt. Az eredeti azonosítóval (nem az
    /// aktuális eredményével) keresi: addigra az is lehet hogy újabb mérés váltotta.</summary>
    private void MarkUploaded(string? id)
    {
        if (id == null) return;
        // A failed store write is ignored; the card and the list are still updated.
        try { _store.MarkUploaded(id, DateTime.Now); } catch { }
        // The id comparison keeps a newer result from being marked by an older upload.
        if (id == _lastId) _lastSent = true;      // az aktuális eredmény gombjához
        RefreshSaved();
    }

    /// <summary>Törlés megerősítéssel: a még be nem küldött mérést utána már nem lehet elküldeni.</summary>
    private void DeleteSaved(SavedMeasurement s)
    {
        // The extra warning appears only for runs not yet uploaded.
        var warn = s.Uploaded ? "" : "\nEz a mérés még nincs beküldve, törlés után nem lehet elküldeni.";
        if (MessageBox.Show(
                $"Törlöd ezt a mérést? ({s.Result.Game}, {Math.Round(s.Result.AverageFps)} FPS){warn}",
                "ZaltaRio Bench", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;
        // On a failed removal, _last and the card are left untouched.
        try { _store.Remove(s.Id); }
        catch (Exception ex)
        {
            StatusText.Text = "Nem sikerült törölni: " + ex.Message;
            return;
        }
        // When the deleted run is the one on the card, the card and its id are cleared so upload
        // cannot target it.
        if (_lastId == s.Id)   // ez volt az aktuális eredmény: az eredménykártya eltűnik
        {
            _last = null;
            _lastId = null;
            ResultBox.Visibility = Visibility.Collapsed;
        }
        RefreshSaved();
    }

    /// <summary>A mentett mérések listája, a legújabb elöl: soronként játék, FPS, dátum,
    /// beküldve-e, megnyitás és törlés.</summary>
    private void RefreshSaved()
    {
        SavedList.Children.Clear();
        foreach (var s in _store.Load())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            var open = new Button { Content = "Megnyitás", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
            open.Click += (_, _) => OpenSaved(s);
            var delete = new Button { Content = "Törlés", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
            delete.Click += (_, _) => DeleteSaved(s);
            buttons.Children.Add(open);
            buttons.Children.Add(delete);
            row.Children.Add(buttons);
            row.Children.Add(new TextBlock
            {
                Text = $"{s.Result.Game} · {Math.Round(s.Result.AverageFps)} FPS · 1% low {Math.Round(s.Result.Low1Fps)}"
                       + $" · {s.SavedAt:yyyy. MM. dd. HH:mm}" + (s.Uploaded ? " · beküldve" : " · nincs beküldve"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            SavedList.Children.Add(row);
        }
    }

    /// <summary>Egy mentett mérés az eredménykártyára, aktuálisként: így még beküldhető.</summary>
    private void OpenSaved(SavedMeasurement s)
    {
        _last = s.Result;
        _info = new DetectedInfo(s.Settings, s.WindowResolution, s.Modules, s.GameVersion);
        _lastId = s.Id;
        _lastSent = s.Uploaded;
        _lastGpuName = s.GpuName;
        ShowResult();
    }

    /// <summary>Az utolsó mérés eredménykártyája.</summary>
    private void ShowResult()
    {
        // A null result hides the card.
        if (_last == null) { ResultBox.Visibility = Visibility.Collapsed; return; }
        ResultBox.Visibility = Visibility.Visible;
        // Unknown games are marked so the user knows the name can be given on upload.
        ResultGame.Text = _last.Game + (_last.Known ? ""
            : "  (ismeretlen játék – beküldéskor megadhatod a nevét)");
        ResAvg.Text = Math.Round(_last.AverageFps).ToString();
        ResLow1.Text = Math.Round(_last.Low1Fps).ToString();
        ResLow01.Text = Math.Round(_last.Low01Fps).ToString();
        // The GPU-limit note has three cases: GpuBound true gives the limited text, a known load
        // without GpuBound gives the CPU or frame-cap text, and an unknown load adds nothing.
        ResDetail.Text = $"{_last.DurationSeconds:0} mp · {_last.Frames} képkocka"
                  + (_last.GpuLoad != null ? $" · GPU átlag {_last.GpuLoad:0}%" : "")
                  + (_last.CpuLoad != null ? $" · CPU átlag {_last.CpuLoad:0}%" : "")
                  + (_last.GpuBound
                      ? " · GPU-limitált (a kártya teljes erejét mutatja)"
                      : _last.GpuLoad != null
                          ? " · nem GPU-limitált: a processzor vagy FPS-korlát fogja vissza"
                          : "")
                  + (_last.LongEnough ? "" : "\nA beküldéshez legalább 20 mp-es mérés kell.")
                  + (_lastSent ? "\nEzt a mérést már beküldted." : "");
        // Upload needs a long enough run that has not been sent yet.
        UploadButton.IsEnabled = _last.LongEnough && !_lastSent;
    }

    // ----------------------------------------------------------------- automatikus frissítés

    private void SetupUpdates()
    {
        try
        {
            // Removes the installer left over from the previous update; an error, such as a locked
            // file, is ignored.
            if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, true);
        }
        catch { }
        // Timer checks are skipped while an install is running.
        _updateTimer.Tick += async (_, _) =>
        {
            if (!_updating) await CheckUpdateAsync();
        };
        _updateTimer.Start();
    }

    private async Task CheckUpdateAsync()
    {
        try
        {
            // Any failure, including no network, is swallowed and retried on the next timer tick.
            var info = await _api.LatestAsync();
            // Compares three version parts, the same format shown in the header.
            var mine = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
            if (info != null && VersionCompare.IsNewer(info.Verzio, mine))
            {
                _release = info;
                // The label tells whether a click installs in place or only opens the download
                // page.
                UpdateButton.Content = CanInstall(info)
                    ? $"Új verzió: {info.Verzio} – frissítés most"
                    : $"Új verzió érhető el: {info.Verzio} – letöltés";
                UpdateButton.Visibility = Visibility.Visible;
            }
        }
        catch { /* nincs net: legközelebb újra ránézünk */ }
    }

    /// <summary>
    /// Install in place needs an installer entry, a URL accepted by Updates.Allowed, a positive
    /// size and a hash. The positive size also keeps the percentage division in DownloadAsync from
    /// dividing by zero.
    /// </summary>
    private static bool CanInstall(ReleaseInfo? r) =>
        r?.Telepito is { } f && Updates.Allowed(f.Url) && f.Meret > 0
        && !string.IsNullOrEmpty(f.Sha256);

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // A local copy, because the failure path replaces _release.
        var release = _release;
        if (release == null || _updating) return;
        // Releases without a usable installer open the release page instead.
        if (!CanInstall(release))
        {
            OpenPage(release.Url);                 // kézi felület / letöltési oldal
            return;
        }
        // Updating would stop PresentMon and close the app, so it is refused while recording.
        if (_session.IsRecording)
        {
            StatusText.Text = "Előbb állítsd le a mérést, utána frissíts.";
            return;
        }
        _updating = true;
        UpdateButton.IsEnabled = false;
        try
        {
            // CanInstall has already confirmed that the installer entry exists.
            var file = release.Telepito!;
            var path = await DownloadAsync(file, release.Verzio);
            // A telepítő csak hash-ellenőrzés után indulhat; a fájl addig nyitva marad.
            using (var check = File.OpenRead(path))
            {
                if (!Updates.Matches(check, file.Meret, file.Sha256))
                    throw new InvalidDataException("a letöltött fájl hibás");
                // Checked again because a recording may have started during the download.
                if (_session.IsRecording)
                    throw new InvalidOperationException("közben mérés indult");
                UpdateButton.Content = "Telepítés… az app mindjárt újraindul";
                // PresentMon is stopped before the installer runs; the catch restarts it if the
                // launch fails.
                _pm.Stop();
                var psi = new ProcessStartInfo(path) { UseShellExecute = false };
                // Ha ez a példány a telepített app: a telepítő ugyanoda fog, és újraindítja.
                if (Installed)
                    psi.Arguments = "/S /RESTART /D=" + AppContext.BaseDirectory.TrimEnd('\\');
                Process.Start(psi);
            }
            // _reallyExit makes the close a real exit even with autostart on, so the old instance
            // does not stay running during the install.
            _reallyExit = true;
            Close();
        }
        catch (Exception ex)
        {
            if (!_pm.Running) _pm.Start();        // a sikertelen frissítés ne vigye el a mérést
            StatusText.Text = "A frissítés nem sikerült (" + ex.Message
                              + "). A letöltési oldalról kézzel is telepítheted.";
            UpdateButton.Content = $"Új verzió: {release.Verzio} – letöltés a weboldalról";
            UpdateButton.IsEnabled = true;
            // A következő kattintás már a letöltési oldalt nyitja meg.
            _release = release with { Telepito = null };
            _updating = false;
        }
    }

    private async Task<string> DownloadAsync(ReleaseFile file, string version)
    {
        // The installed copy downloads next to itself, into the folder cleaned at start; other
        // copies use the temp folder.
        var dir = Installed ? UpdateDir
                            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelneNix-frissites");
        Directory.CreateDirectory(dir);
        // new Version normalizes the name; a malformed version string throws here, and
        // Update_Click reports it.
        var path = System.IO.Path.Combine(dir, $"MelneNix-Setup-{new Version(version)}.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // ResponseHeadersRead returns after the headers, so the body is streamed in 64 KB chunks
        // instead of being buffered whole.
        using var res = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        await using var from = await res.Content.ReadAsStreamAsync();
        await using var to = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long done = 0;
        var shown = -1;
        int c;
        while ((c = await from.ReadAsync(buffer)) > 0)
        {
            done += c;
            // Stops as soon as more bytes arrive than the release declared, before the extra chunk
            // is written.
            if (done > file.Meret) throw new InvalidDataException("a letöltött fájl nagyobb a vártnál");
            await to.WriteAsync(buffer.AsMemory(0, c));
            // Example: Meret 40,000,000 and done 10,000,000 gives 25. The label changes only when
            // the whole percentage changes, about 101 times at most.
            var pct = (int)(done * 100 / file.Meret);
            if (pct != shown)
            {
                shown = pct;
                UpdateButton.Content = $"Frissítés letöltése… {pct}%";
            }
        }
        // The path is returned only after the full stream was read; size and hash are checked by
        // the caller.
        return path;
    }

    private static void OpenPage(string url)
    {
        // Only absolute http or https addresses are opened; anything else is ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    // ---------------------------------------------------- beküldés a profilba

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to upload once the card is gone.
        if (_last == null) return;
        if (_api.Token == null)
        {
            MessageBox.Show("Előbb lépj be a fiókoddal (Belépés a fiókommal gomb).",
                "ZaltaRio Bench");
            return;
        }
        // The run, its details and id are taken now: a hotkey can record a newer one while the
        // dialog is open, and the answers belong to this one.
        var sentId = _lastId;       // közben újabb mérés is jöhet
        var last = _last;
        var info = _info;
        var gpuName = _lastGpuName;
        // The dialog gets the result, the detected info and the default for scheduled publishing.
        var win = new UploadWindow(last, info, _settings.SchedulePublish) { Owner = this };
        // A cancelled dialog sends nothing.
        if (win.ShowDialog() != true) return;
        var upload = win.Result;
        // The machine data carry the user's renames, the same as shown in the app.
        upload.Gep = _settings.Names.Apply(_machine);
        if (!string.IsNullOrEmpty(gpuName) && !SameGpu(gpuName, _machine.Gpu))
            upload.Gep.Gpu = gpuName;      // a mérés alatt ténylegesen mért kártya
        upload.Exe = last.Exe;
        upload.AtlagFps = Math.Round(last.AverageFps, 1);
        upload.Low1Fps = Math.Round(last.Low1Fps, 1);
        upload.Low01Fps = Math.Round(last.Low01Fps, 1);
        // ISO 8601 round-trip format in UTC; "" when the start time is unknown.
        upload.MeresIdopont = last.Started?.ToUniversalTime().ToString("o") ?? "";
        upload.JatekVerzio = info.GameVersion ?? "";
        upload.IdotartamMp = Math.Round(last.DurationSeconds);
        upload.GpuTerheles = last.GpuLoad;
        upload.CpuTerheles = last.CpuLoad;
        upload.VramGb = Fmt.RoundGb(last.VramGb);
        upload.FrametimeHisztogram = last.Histogram;
        // Disabled during the request; it stays disabled only after a successful upload.
        UploadButton.IsEnabled = false;
        try
        {
            var result = await _api.UploadAsync(upload);
            // Marks by the captured id, so the entry sent is marked even if a newer run replaced
            // _last.
            if (result.Ok) MarkUploaded(sentId);
            else UploadButton.IsEnabled = true;
            // A scheduled publish time from the server is parsed as round-trip and shown in local
            // time. A warning from the server is added on a new line.
            StatusText.Text = !result.Ok
                ? "Nem sikerült: " + result.Hiba
                : (result.Kozzetetel != null
                   && DateTime.TryParse(result.Kozzetetel, null, DateTimeStyles.RoundtripKind, out var at)
                      ? $"Beküldve. Közzététel: {at.ToLocalTime():yyyy. MM. dd. HH:mm}-kor (addig nem látszik senkinek). A profilodon módosíthatod."
                      : "Beküldve! Megtalálod a profilodon.")
                  + (string.IsNullOrEmpty(result.Figyelmeztetes) ? "" : "\n" + result.Figyelmeztetes);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Nem sikerült beküldeni: " + ex.Message;
            UploadButton.IsEnabled = true;
        }
    }

    /// <summary>A játék beállításainak, ablakméretének, moduljainak és verziójának kinyerése.
    /// A hibák a jegyzetekbe kerülnek, a mérés ettől még megmarad.</summary>
    private static DetectedInfo Detect(MeasurementResult r)
    {
        // Each step records its own failure in notes, so one failing probe does not lose the
        // others or the measurement.
        var notes = new List<string>();
        DetectedSettings? settings = null;
        string? resolution = null, version = null;
        string[] mods = [];
        try
        {
            settings = GameSettingsDetector.Detect(r.Exe, r.Game, SettingsRoots.FromEnvironment(), notes);
        }
        catch (Exception ex) { notes.Add("Hiba a beállításfájl olvasásakor: " + ex.Message); }
        // Window size, upscaler modules and game version need the process, so they are skipped
        // without a valid pid.
        if (r.Pid > 0)
        {
            try { resolution = ProcessProbe.ClientResolution(r.Pid); }
            catch (Exception ex) { notes.Add("Ablakméret: " + ex.Message); }
            try { mods = ProcessProbe.UpscalerModules(r.Pid); }
            catch (Exception ex) { notes.Add("Modulok: " + ex.Message); }
            try { version = ProcessProbe.GameVersion(r.Pid); }
            catch (Exception ex) { notes.Add("Játékverzió: " + ex.Message); }
        }
        var info = new DetectedInfo(settings, resolution, mods, version);
        // The notes are passed to Diagnostics.Write together with the result and the detected
        // info.
        Diagnostics.Write(r, info, notes);
        return info;
    }

    // ---------------------------------------------------- belépés és párosítás

    /// <summary>A fiók állapota a szerverről. Ha a szerver nem érhető el, a mentett
    /// kulcs érvényben marad, és belépettnek számítunk.</summary>
    private async Task RefreshAccountAsync()
    {
        Me? me = null;
        var unreachable = false;
        // Without a token the server is not asked, and the app counts as logged out.
        if (_api.Token != null)
            try
            {
                me = await _api.MeAsync();
                // A null answer means the server rejected the token, so it is dropped from memory
                // and from storage.
                if (me == null) { _api.Token = null; AppSettings.SaveToken(null); }   // érvénytelen kulcs
            }
            catch { unreachable = true; }                 // szerverhiba: a kulcs marad érvényben
        // Example: the server is down and a token exists, so the user counts as logged in; a
        // rejected token gives me null and no token, so logged out.
        _loggedIn = me != null || (unreachable && _api.Token != null);
        _isAdmin = me?.Admin == true;
        var wasSub = _settings.Subscriber;
        // Subscriber means admin or any non-empty level. Offline the stored value is kept; it is
        // cleared only when logged out.
        if (me != null) _settings.Subscriber = me.Admin || !string.IsNullOrEmpty(me.Szint);
        else if (!_loggedIn) _settings.Subscriber = false;   // kiléptetésnél ne maradjon bent
        // Saved and re-applied only on change, so the overlay drops or gains subscriber cards at
        // once.
        if (wasSub != _settings.Subscriber)
        {
            _settings.Save();
            if (_overlay.IsVisible) _overlay.ApplyLayout(PlanLayout());
        }
        AccountText.Text = me != null
            ? "Belépve: " + me.Becenev + (me.Admin ? " · Admin" : me.SzintNev is not "" ? " · " + me.SzintNev : "")
            : _loggedIn ? "Belépve (a szerver most nem érhető el)" : "Nincs belépve";
        // The pair button is hidden while logged in, including offline with a stored token.
        PairButton.Visibility = _loggedIn ? Visibility.Collapsed : Visibility.Visible;   // belépve nem kell
        // Unpair appears whenever a token exists, even offline.
        Unpair.Visibility = _api.Token != null ? Visibility.Visible : Visibility.Collapsed;

        ApplyLoginState();
    }

    /// <summary>Belépés nélkül az app önmagában FPS-mérő marad: az adatgyűjtés, az
    /// overlay, a beküldés és az élő küldés csak beléptetve működik.</summary>
    private void ApplyLoginState()
    {
        // Disabling the live panel also disables the record and overlay buttons inside it; the
        // hotkeys check _loggedIn themselves.
        LivePanel.IsEnabled = _loggedIn;
        LoginNeeded.Visibility = _loggedIn ? Visibility.Collapsed : Visibility.Visible;
        // After login the overlay comes back if it was visible before; after logout it is hidden
        // and any live stream is stopped.
        if (_loggedIn && _settings.OverlayVisible && !_overlay.IsVisible)
        {
            _overlay.ApplyLayout(PlanLayout());
            _overlay.Show();
        }
        else if (!_loggedIn && _overlay.IsVisible) _overlay.Hide();
        if (!_loggedIn && _liveActive) StopLive();
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the previous source ends its polling loop through the
        // OperationCanceledException path.
        _pairCts?.Cancel();                       // egyszerre csak egy párosítás
        // This loop keeps its own source, so a later click's new one cannot take its place.
        var cts = _pairCts = new CancellationTokenSource();
        try
        {
            var started = await _api.StartPairingAsync(Environment.MachineName, cts.Token);
            // The code is shown in two groups, for example "QWE789" as "QWE 789".
            PairCode.Text = started.Kod[..3] + " " + started.Kod[3..];
            PairCode.Visibility = PairHelp.Visibility = Visibility.Visible;
            // The browser opens the server's device page with the code, where the user confirms
            // it.
            Process.Start(new ProcessStartInfo
            {
                FileName = _settings.ServerUrl + "/eszkoz?kod=" + started.Kod,
                UseShellExecute = true
            });

            // The server's expiry sets the deadline. With 2.5 s polls, an expiry of 300 s means
            // about 120 polls.
            var until = DateTime.Now.AddSeconds(started.LejarMp);
            while (DateTime.Now < until && !cts.IsCancellationRequested)
            {
                await Task.Delay(2500, cts.Token);
                var state = await _api.PollPairingAsync(started, cts.Token);
                // A token counts only when the state is done; it is kept in memory and in storage.
                if (state.Kesz && state.Token != null)
                {
                    _api.Token = state.Token;
                    AppSettings.SaveToken(state.Token);   // a kulcs elmentése
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = "Párosítás: " + ex.Message; }

        // Runs after success, timeout, cancellation or error alike: the code is hidden and the
        // account refresh decides the new state.
        PairCode.Visibility = PairHelp.Visibility = Visibility.Collapsed;
        await RefreshAccountAsync();
    }

    private async void Unpair_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Leválasztod az appot a fiókodról?", "ZaltaRio Bench",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The live stream is stopped while the token still exists, so the end can be reported.
        if (_liveActive) StopLive();              // az élő nézet is leáll
        // The token is cleared in memory and in storage before the refresh, so the app shows as
        // logged out.
        _api.Token = null;
        AppSettings.SaveToken(null);              // a mentett kulcs törlése
        await RefreshAccountAsync();
    }

    /// <summary>
    /// Opens the server's home page in the default browser.
    /// </summary>
    private void OpenWeb_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo { FileName = _settings.ServerUrl, UseShellExecute = true });

    // ------------------------------------------------------------ overlay

    private void Overlay_Click(object sender, RoutedEventArgs e) => ToggleOverlay();

    private void ToggleOverlay()
    {
        // Works only when logged in, for both the button and the hotkey.
        if (!_loggedIn)
        {
            StatusText.Text = "Előbb lépj be a fiókoddal (Belépés a fiókommal gomb).";
            return;
        }
        // The plan-filtered layout is applied on every show, so changes made while hidden appear.
        if (_overlay.IsVisible) _overlay.Hide();
        else { _overlay.ApplyLayout(PlanLayout()); _overlay.Show(); }
        // Changed only in memory here; it is written at the next settings save or on close.
        _settings.OverlayVisible = _overlay.IsVisible;
    }

    private void EditOverlay_Click(object sender, RoutedEventArgs e)
    {
        // The editor gets the full layout and the subscriber flag; the stored layout keeps every
        // card, and PlanLayout filters it when applied.
        var win = new OverlayEditorWindow(_settings.Layout, _settings.Subscriber, _settings.ServerUrl) { Owner = this };
        if (win.ShowDialog() != true) return;
        _settings.Layout = win.Result;
        _settings.Save();
        // A visible overlay is refreshed at once.
        if (_overlay.IsVisible) _overlay.ApplyLayout(PlanLayout());
        StatusText.Text = "Az overlay elrendezése mentve.";
    }

    // ----------------------------------------------------------- globális billentyűk

    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// These ids are what WndProc receives in wParam for each hotkey.
    /// </summary>
    private const int HK_OVERLAY = 1, HK_RECORD = 2;
    /// <summary>
    /// MOD_NOREPEAT stops a held key combination from repeating the toggle.
    /// </summary>
    private const uint MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Registers a system-wide hotkey for the window handle, so it works while a game has focus.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    /// <summary>
    /// Centre of the 190 by 190 gauge area; the radius of 78 plus half the stroke of 12 stays
    /// inside it.
    /// </summary>
    private static readonly Point GaugeCenter = new(95, 95);

    private void ShowDashboard(string? exe, double fps)
    {
        // Sebességmérő ív: 120 / 240 (480) hz a mutatott képkockák szerint.
        GaugeBack.Data ??= Arc(1);
        // The background arc is drawn once at full sweep. The scale steps from 120 to 240 to 480:
        // 90 FPS fills 0.75 of 120, 150 FPS fills 0.625 of 240, and 300 FPS uses 480.
        var scale = fps > 240 ? 480 : fps > 120 ? 240 : 120;
        // No frames means no arc at all instead of a minimal stub.
        GaugeArc.Data = fps > 0 ? Arc(Math.Min(1, fps / scale)) : null;

        // Frame time counts only while a game runs, so the tile empties when it ends.
        var frame = exe == null ? 0 : _session.Live.AvgFrametimeMs;     // csak játék alatt
        TileFrametime.Text = frame > 0 ? $"{frame:0.0} ms" : "–";
        // 33.3 ms fills the bar, for example 16.7 ms shows about 50%, and anything slower is
        // capped at 100.
        FrametimeBar.Value = Math.Min(100, frame / 33.3 * 100);
        TileGpu.Text = _tele.gpu is double gpu
            ? $"{Math.Round(gpu)}%" + (_telemetry?.Hw.GpuTempC is double t ? $"  {Math.Round(t)}°C" : "") : "–";
        // Loads are already percentages and go straight to the bars; a missing value shows 0.
        GpuBar.Value = _tele.gpu ?? 0;
        TileCpu.Text = _tele.cpu is double cpu ? $"{Math.Round(cpu)}%" : "–";
        CpuBar.Value = _tele.cpu ?? 0;
        var vramCap = _telemetry?.Hw.VramTotalGb;
        TileVram.Text = _tele.vram is double vram ? Fmt.Gb(vram) + " GB" : "–";
        // VRAM use as a share of total memory, for example 6 of 8 GB gives 75. Without a known
        // total the bar stays at 0.
        VramBar.Value = _tele.vram is double usedVram && vramCap is > 0
            ? Math.Min(100, usedVram / vramCap.Value * 100) : 0;

        // The frame-time graph is drawn from the history only during a game and is scaled to the
        // canvas's current size.
        Spark.Points = exe == null
            ? []: OverlayParts.GraphPoints(_session.History.Snapshot(),
            SparkCanvas.ActualWidth, SparkCanvas.ActualHeight);   // csak játék alatt
    }

    /// <summary>A sebességmérő íve: 135°-tól legfeljebb 270°-on át, az óramutató irányában.</summary>
    private static Geometry Arc(double fraction)
    {
        // Angles are in degrees measured in screen space, where y grows downward, so increasing
        // angles run clockwise and 135° lies at the lower left.
        Point At(double degrees) => new(
            GaugeCenter.X + GaugeRadius * Math.Cos(degrees * Math.PI / 180),
            GaugeCenter.Y + GaugeRadius * Math.Sin(degrees * Math.PI / 180));

        // Clamped to at least 0.01 so even a tiny value gives a short arc instead of an empty
        // segment, and to at most the full 270°.
        var sweep = GaugeSweep * Math.Clamp(fraction, 0.01, 1);
        var figure = new PathFigure { StartPoint = At(GaugeStart) };
        // The large-arc flag is set above 180°, for example 0.75 of 270 = 202.5°, so the segment
        // takes the long way around.
        figure.Segments.Add(new ArcSegment(At(GaugeStart + sweep), new Size(GaugeRadius, GaugeRadius),
            0, sweep > 180, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private const double GaugeStart = 135;
    private const double GaugeSweep = 270;
    private const double GaugeRadius = 78;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists for the first time here, which is why the hotkeys are
        // registered here and not in the constructor.
        var handle = new WindowInteropHelper(this).Handle;
        RegisterHotKey(handle, HK_OVERLAY, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, 0x46);   // F
        RegisterHotKey(handle, HK_RECORD, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, 0x52);    // R
        // The hook lets WPF pass the WM_HOTKEY messages to WndProc.
        HwndSource.FromHwnd(handle).AddHook(WndProc);
    }

    /// <summary>Ctrl+Shift+F: overlay ki/be, Ctrl+Shift+R: mérés indítása/leállítása –
    /// akkor is, ha a játék van előtérben.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only hotkey messages are handled; all other messages pass on with handled left false.
        if (msg == WM_HOTKEY)
        {
            if (wParam.ToInt32() == HK_OVERLAY) ToggleOverlay();
            else if (wParam.ToInt32() == HK_RECORD) ToggleRecording();
            handled = true;
        }
        return IntPtr.Zero;
    }
}
