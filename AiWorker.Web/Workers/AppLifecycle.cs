using Microsoft.Extensions.Hosting;

namespace AiWorker.Web.Workers;

/// <summary>
/// Restart aplikacji przez zakończenie procesu z kodem 3.
/// Pod hostem Windows Service/IIS (ustawiane AIWA_HOSTED=1) proces zrestartuje system.
/// </summary>
public sealed class AppLifecycle(IHostApplicationLifetime lifetime, ILogger<AppLifecycle> log)
{
    public const int RestartExitCode = 3;

    public static bool IsHosted => Environment.GetEnvironmentVariable("AIWA_HOSTED") == "1";

    public void Restart()
    {
        log.LogInformation("Ponowne uruchomienie aplikacji (zmiana konfiguracji).");
        // When not hosted, nothing else restarts the process, so a detached cmd.exe relaunches it
        // with the same arguments after a pause.
        if (!IsHosted && OperatingSystem.IsWindows())
        {
            var path = Environment.ProcessPath;
            if (path != null)
            {
                // Skrypt: poczekaj ~3 s (zwolnienie portu/pliku) i restartuj.
                var isDotnet = !Path.GetFileName(path).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase);
                var args = string.Join(' ', Environment.GetCommandLineArgs().Skip(isDotnet ? 1 : 0)
                    .Select(a => "\"" + a + "\""));
                var cmd = "\"" + path + "\" " + args;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/c ping 127.0.0.1 -n 4 >nul & start \"\" " + cmd)
                { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
            }
        }
        else if (!IsHosted && Environment.ProcessPath is { } self)
        {
            // Poza Windows nie ma cmd.exe: powłoka czeka ~3 s i uruchamia program ponownie. Pod
            // „dotnet AiWorker.dll” pierwszy argument (ścieżka .dll) musi zostać.
            var viaDotnet = Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase);
            var args = Environment.GetCommandLineArgs().Skip(viaDotnet ? 0 : 1).Prepend(self)
                .Select(a => "'" + a.Replace("'", "'\\''") + "'");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh",
                ["-c", "sleep 3; exec " + string.Join(' ', args)])
            { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory });
        }
        // Set before shutdown so the host sees exit code 3 as a restart request.
        Environment.ExitCode = RestartExitCode;
        _ = Task.Run(async () =>
        {
            // The delay lets the caller, e.g. a UI request, finish before the host stops.
            await Task.Delay(800);
            lifetime.StopApplication();
        });
    }
}
