/*
 * Owns the tray icon, the main window and the engine's lifetime. Menu items and the show event
 * open the window or navigate it. Engine errors and show signals arrive on other threads and are
 * marshalled to the UI thread through the hidden _ui control. A 10-second timer watches for an
 * update flag, starts a PowerShell helper that relaunches the app with --tray, and then exits.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace AiWorker.Desktop;

/// <summary>Ikona w zasobniku + okno + pilnowanie cyklu aktualizacji.</summary>
sealed class TrayApplication : ApplicationContext
{
    readonly NotifyIcon _tray;
    readonly EngineHost _engine;
    readonly Control _ui = new();   // dla powrotu do wątku UI z puli wątków
    MainWindow? _window;
    System.Windows.Forms.Timer? _updateTimer;   // pełna nazwa – inaczej kolidowałby z System.Threading.Timer

    /// <summary>
    /// Queues the action on the UI thread. If the control's handle is gone, the action is dropped,
    /// and an InvalidOperationException raised during teardown is swallowed.
    /// </summary>
    void OnUi(Action a) { try { if (_ui.IsHandleCreated && !_ui.IsDisposed) _ui.BeginInvoke(a); } catch (InvalidOperationException) { } }

    public TrayApplication(EngineHost engine, EventWaitHandle showEvent, bool startHidden)
    {
        _engine = engine;
        using var iconStream = typeof(Program).Assembly.GetManifestResourceStream("app.ico")!;
        var icon = new Icon(iconStream);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Otwórz AI Workplace Assistant", null, (_, _) => ShowWindow());
        menu.Items.Add("Asystent AI (czat)", null, (_, _) => ShowWindow("chat"));
        menu.Items.Add("Sprawdź pocztę teraz", null, async (_, _) => await SyncNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("O programie AI Workplace Assistant", null, (_, _) => ShowWindow("o-programie"));
        menu.Items.Add("Zakończ", null, (_, _) => Exit());
        _tray = new NotifyIcon { Icon = icon, Text = "AI Workplace Assistant", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowWindow();
        // Creates the handle that OnUi needs before any background callback can arrive.
        _ui.CreateControl();
        engine.Error += msg => OnUi(() => _tray.ShowBalloonTip(10000, "AI Workplace Assistant", msg, ToolTipIcon.Error));
        // Waits without a timeout and repeatedly. Each Set wakes a pool thread that shows the
        // window on the UI thread, and the auto-reset event rearms itself.
        ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => OnUi(() => ShowWindow()), null, -1, false);
        if (!startHidden) ShowWindow();
        WatchForUpdates();
    }

    static string UpdatesDir => Path.Combine(Environment.GetEnvironmentVariable("AIWA_DATA_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             "AIWorkplaceAssistant"), "updates");
    static string UpdateFlag => Path.Combine(UpdatesDir, "installing.flag");

    void WatchForUpdates()
    {
        _updateTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        _updateTimer.Tick += (_, _) =>
        {
            // A flag not written within the last hour is ignored, so the timer keeps polling.
            if (!File.Exists(UpdateFlag) || File.GetLastWriteTime(UpdateFlag) < DateTime.Now.AddHours(-1)) return;
            _updateTimer!.Stop();
            _tray.ShowBalloonTip(5000, "AI Workplace Assistant", "Instaluję aktualizację – aplikacja uruchomi się ponownie za chwilę.", ToolTipIcon.Info);
            // Helper: czeka aż zniknie flaga (koniec instalatora/silnika), pauza na zwolnienie blokad, start
            string exe = Environment.ProcessPath!;
            // The helper sleeps 25 s, then polls every 3 s while the flag exists for at most 30
            // minutes. It waits 5 s more and starts this exe with --tray. Single quotes are
            // doubled so they stay literal inside PowerShell single-quoted strings.
            string ps = $"$f='{UpdateFlag.Replace("'", "''")}'; $t=(Get-Date).AddMinutes(30); "
                      + "Start-Sleep 25; while ((Test-Path $f) -and (Get-Date) -lt $t) { Start-Sleep 3 }; Start-Sleep 5; "
                      + $"Start-Process '{exe.Replace("'", "''")}' -ArgumentList '--tray'";
            try {
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
            } catch (System.ComponentModel.Win32Exception) { return; }   // brak powershell (poza Windows) – bez restartu aplikacja działa dalej
            Exit();
        };
        _updateTimer.Start();
    }

    void ShowWindow(string? path = null)
    {
        // A force-closed window is disposed, so a new one is built. A hidden window is reused.
        if (_window == null || _window.IsDisposed) _window = new MainWindow(_tray.Icon!);
        _window.Show();
        if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
        _window.Activate();
        if (path != null) _window.Navigate(path);
    }

    static async Task SyncNow()
    {
        // Posts to the engine's sync endpoint and ignores any failure, including the engine being
        // down.
        try { using var http = new HttpClient(); await http.PostAsync(Program.Url + "api/sync", null); } catch { }
    }

    void Exit()
    {
        // Hides the icon, closes the window for real, stops the engine, and then ends the message
        // loop run by Application.Run.
        _tray.Visible = false;
        _window?.ForceClose();
        _engine.Dispose();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tray.Dispose();
        base.Dispose(disposing);
    }
}
