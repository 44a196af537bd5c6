/*
 * Hosts the local engine's web UI in a WebView2 control and shows a splash label until the engine
 * answers its health check. Loading starts from the Load event. InitAsync creates a WebView2
 * environment with its own data folder, limits permissions and navigation to the engine address,
 * polls the engine, and then points the view at it. The tray calls Navigate to open pages and
 * ForceClose to really close the window. An ordinary close by the user only hides it.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace AiWorker.Desktop;

/// <summary>Okno aplikacji: panel WebView2 + czekanie na silnik + cichy srebrny splash.</summary>
sealed class MainWindow : Form
{
    readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Both controls fill the form, and BringToFront puts the label on top, so it covers the
    /// WebView2 until InitAsync hides it or replaces its text with a fallback message.
    /// </summary>
    readonly Label _splash = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 13f), ForeColor = Color.FromArgb(93, 102, 112),
        Text = "Uruchamianie AI Workplace Assistant…"
    };
    /// <summary>
    /// Set only by ForceClose, so OnFormClosing lets the close go through instead of hiding the
    /// window.
    /// </summary>
    bool _forceClose;

    public MainWindow(Icon icon)
    {
        Text = "AI Workplace Assistant";
        Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1400, 900);
        // Leaves a 60 px margin inside the working area, capped at 1500×950. For example, a
        // 1366×728 area gives 1306×668.
        Size = new Size(Math.Min(1500, area.Width - 60), Math.Min(950, area.Height - 60));
        MinimumSize = new Size(900, 600);
        BackColor = Color.FromArgb(243, 244, 246);
        Controls.Add(_web);
        Controls.Add(_splash);
        _splash.BringToFront();
        Load += async (_, _) => await InitAsync();
    }

    async Task InitAsync()
    {
        try
        {
            // Profile state, including the permissions saved below, is kept under the user's
            // LocalApplicationData in AiWorker\WebView2.
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "AiWorker", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            _splash.Text = "Brak składnika Microsoft Edge WebView2 – otwieram w przeglądarce.";
            // Without the runtime, the engine address opens in the default browser and the splash
            // keeps showing the message.
            Process.Start(new ProcessStartInfo(Program.Url) { UseShellExecute = true });
            return;
        }
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        // Powiadomienia i odczyt schowka – tylko dla naszego adresu
        core.PermissionRequested += (_, e) =>
        {
            // Only notification and clipboard-read requests from the engine's own address are
            // granted and remembered. Every other request keeps its default state.
            if (e.Uri.StartsWith(Program.Url, StringComparison.OrdinalIgnoreCase) &&
                e.PermissionKind is Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Notifications
                                 or Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.ClipboardRead)
            { e.State = CoreWebView2PermissionState.Allow; e.SavesInProfile = true; }
        };
        // Linki zewnętrzne → przeglądarka; zewnętrzna nawigacja → zablokuj
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the event handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // Any navigation outside the engine address or localhost:5080 is cancelled and handed
            // to OpenExternal.
            if (!e.Uri.StartsWith(Program.Url, StringComparison.OrdinalIgnoreCase) &&
                !e.Uri.StartsWith("http://localhost:5080", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        // Czekaj na silnik
        // The first probe runs on the UI thread, so a running engine's start page opens before a tray
        // choice navigates; later probes run on the thread pool and do not freeze the window and tray.
        for (int i = 0; i < 120 && !(i == 0 ? EngineHost.IsServerUp() : await Task.Run(EngineHost.IsServerUp)); i++)
            await Task.Delay(1000);
        _web.Source = new Uri(Program.Url);
        _splash.Visible = false;
    }

    static void OpenExternal(string uri)
    {
        // Only absolute http, https and mailto URIs are passed to the shell. Anything else is
        // silently dropped.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto))
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    public void Navigate(string path)
    {
        if (_web.CoreWebView2 != null) _web.Source = new Uri(Program.Url + path);
    }

    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user-initiated close becomes Hide. Closes from ForceClose, Windows shutdown or
        // Application.Exit proceed normally.
        if (!_forceClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;       // X nie zabija silnika – idzie do zasobnika
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}
