using System.Diagnostics;
using System.IO;

namespace AiWorker.Desktop;

/// <summary>Uruchamia i pilnuje silnika (AiWorker.exe).</summary>
sealed class EngineHost : IDisposable
{
    public string ExePath { get; } = ResolveEngine();
    Process? _process;
    bool _stopping;
    readonly List<DateTime> _crashes = new();
    public event Action<string>? Error;

    static string ResolveEngine()
    {
        string sibling = Path.Combine(AppContext.BaseDirectory, "AiWorker.exe");
        if (File.Exists(sibling)) return sibling;
        string apphost = Path.Combine(AppContext.BaseDirectory, "AiWorker");   // poza Windows silnik nie ma .exe
        if (Path.DirectorySeparatorChar == '/' && File.Exists(apphost)) return apphost;
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../AiWorker.Web/bin/Debug/net10.0-windows10.0.19041.0/AiWorker" + (Path.DirectorySeparatorChar == '/' ? "" : ".exe")));
    }

    public void Start()
    {
        // An engine already answering on the port is reused and no second process is started.
        if (IsServerUp()) return;
        if (!File.Exists(ExePath)) { Error?.Invoke("Nie znaleziono silnika: " + ExePath); return; }
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(ExePath)
        };
        // The engine's own tray is suppressed while this app hosts it.
        psi.Environment["AIWA_HOSTED"] = "1";              // schowaj tacę silnika
        psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Production"; // bez pomarańczowego okna stron błędów
        _process?.Dispose();
        _process = Process.Start(psi);
        if (_process == null) return;
        _process.EnableRaisingEvents = true;
        // The handler runs on a thread-pool thread, so the sleeps in OnExited never block the UI.
        // It reads the exit code of its own process (the sender), and not once Dispose has begun.
        _process.Exited += (s, _) => { if (!_stopping) OnExited(((Process)s!).ExitCode); };
    }

    void OnExited(int code)
    {
        if (_stopping) return;
        // Exit code 3 is treated as a requested restart: it restarts after half a second and does
        // not count as a crash.
        if (code == 3)
        {
            Thread.Sleep(500);
            Start();
            return;
        }
        _crashes.Add(DateTime.Now);
        // Only crashes from the last 10 minutes count, so a sixth crash inside that window stops
        // restarts and raises Error.
        _crashes.RemoveAll(t => t < DateTime.Now.AddMinutes(-10));
        if (_crashes.Count > 5)
        {
            Error?.Invoke("Silnik asystenta zatrzymuje się wielokrotnie. Szczegóły: Podgląd zdarzeń → Aplikacja.");
            return;
        }
        // The backoff grows with the recent crash count: 1 crash waits 2 s, 5 crashes wait 10 s.
        Thread.Sleep(TimeSpan.FromSeconds(2 * _crashes.Count));
        Start();
    }

    public static bool IsServerUp()
    {
        try
        {
            // The 2-second timeout bounds each probe, because this call blocks the calling thread.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            return http.GetAsync(Program.Url + "api/health").GetAwaiter().GetResult().IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        // Set first so the Exited event caused by Kill is not taken for a crash and restarted, and
        // does not read the exit code of the process disposed below.
        _stopping = true;
        try
        {
            if (_process != null && !_process.HasExited)
            {
                // The whole tree is killed so no child processes keep the port or files open.
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(5000);
            }
        }
        catch { }
        _process?.Dispose();
    }
}
