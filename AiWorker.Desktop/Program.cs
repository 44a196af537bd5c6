/*
 * Keeps one running instance per session. A later launch sets the named show event so the first
 * instance brings up its window, and then the later launch exits. The first instance builds the
 * tray context, starts the engine and runs the message loop until the tray's Exit ends it.
 */
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace AiWorker.Desktop;

static class Program
{
    public const string Url = "http://127.0.0.1:5080/";
    const string MutexName = @"Local\AIWorkplaceAssistant.Single";
    const string ShowEventName = @"Local\AIWorkplaceAssistant.Show";

    [STAThread]
    static void Main(string[] args)
    {
        using var singleton = new Mutex(true, MutexName, out bool first);
        if (first && MonoSingleInstance.IsMono) first = MonoSingleInstance.Claim(ShowEventName);   // pod Mono mutex jest lokalny dla procesu
        if (!first)
        {
            // Już działa – poproś o pokazanie okna i zakończ.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            return;
        }
        ApplicationConfiguration.Initialize();
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        using var engine = new EngineHost();
        bool startHidden = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
        using var ctx = new TrayApplication(engine, showEvent, startHidden);
        // The engine starts only after the tray context exists, so the tray's Error handler is
        // already attached.
        engine.Start();
        Application.Run(ctx);
    }
}
