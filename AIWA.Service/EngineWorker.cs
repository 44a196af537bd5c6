using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiWorker.Service;

/// <summary>
/// Usługa silnika AI: uruchamia Ollamę (<c>serve</c>) z katalogiem modeli w ProgramData, zapisuje jej wyjście
/// w katalogu logs, podnosi ją po awarii i zatrzymuje razem z usługą. Dociąga modele zamówione przez
/// aplikację w <c>requests\models.json</c> ({"preload":[...]}), których silnik jeszcze nie ma.
/// </summary>
internal sealed class EngineWorker(ILogger<EngineWorker> log) : BackgroundService
{
    public const string LogFile = "engine.log";

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        foreach (var dir in new[] { Paths.DataRoot, Paths.Models, Paths.Logs })
            Directory.CreateDirectory(dir);
        CreateRequestsDirectory();

        var preload = PreloadLoopAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try { await RunEngineAsync(ct); }
            catch (System.ComponentModel.Win32Exception ex) { log.LogError("Nie można uruchomić silnika {Exe}: {Error}", Paths.EngineExe, ex.Message); }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { }
        }
        try { await preload; } catch (OperationCanceledException) { }
    }

    /// <summary>Katalog zleceń. Aplikacja działa w profilu użytkownika, a usługa pod LocalSystem: zlecenia muszą być zapisywalne dla Users.</summary>
    internal static void CreateRequestsDirectory()
    {
        var requests = Directory.CreateDirectory(Paths.Requests);
        if (!OperatingSystem.IsWindows()) return;
        var acl = requests.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        requests.SetAccessControl(acl);
    }

    /// <summary>Jeden przebieg silnika: od startu do jego końca albo do zatrzymania usługi (wtedy zabijany z drzewem procesów).</summary>
    private async Task RunEngineAsync(CancellationToken ct)
    {
        var s = EngineSettings.Load();
        var psi = new ProcessStartInfo(Paths.EngineExe, "serve")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Paths.DataRoot,
        };
        psi.Environment["OLLAMA_HOST"] = s.OllamaListen;
        psi.Environment["OLLAMA_MODELS"] = Paths.Models;

        using var output = new StreamWriter(new FileStream(Path.Combine(Paths.Logs, LogFile), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        using var p = new Process { StartInfo = psi };
        DataReceivedEventHandler write = (_, e) => { if (e.Data != null) lock (output) output.WriteLine(e.Data); };
        p.OutputDataReceived += write;
        p.ErrorDataReceived += write;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        log.LogInformation("Silnik AI uruchomiony (PID {Pid}, {Listen})", p.Id, s.OllamaListen);
        try
        {
            await p.WaitForExitAsync(ct);
            log.LogWarning("Silnik AI zakończył pracę (kod {Code}) – ponowne uruchomienie za 5 s", p.ExitCode);
        }
        catch (OperationCanceledException)
        {
            p.Kill(entireProcessTree: true);
            await p.WaitForExitAsync();
        }
    }

    /// <summary>Co 10 s porównuje zamówione modele z listą silnika i pobiera brakujące (jak tryb pull).</summary>
    private async Task PreloadLoopAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // Model, którego nie udało się pobrać, czeka na zmianę pliku zamówień, żeby nie ponawiać go w kółko.
        var failed = new HashSet<string>();
        var stamp = DateTime.MinValue;
        do
        {
            var file = Path.Combine(Paths.Requests, "models.json");
            try
            {
                if (!File.Exists(file)) continue;
                if (File.GetLastWriteTimeUtc(file) != stamp) { stamp = File.GetLastWriteTimeUtc(file); failed.Clear(); }
                var wanted = JsonNode.Parse(File.ReadAllText(file))?["preload"]?.AsArray()
                    .Select(n => n?.GetValue<string>() ?? "").Where(n => n.Length > 0).ToList() ?? [];
                var tags = await http.GetFromJsonAsync<JsonObject>(Paths.EngineUrl + "api/tags", ct);
                var have = tags?["models"]?.AsArray().Select(m => m?["name"]?.GetValue<string>() ?? "").ToHashSet() ?? [];
                foreach (var model in wanted.Where(m => !have.Contains(m) && !have.Contains(m + ":latest") && !failed.Contains(m)))
                {
                    log.LogInformation("Pobieranie modelu {Model}", model);
                    using var r = await http.PostAsJsonAsync(Paths.EngineUrl + "api/pull", new { model, stream = false }, ct);
                    if (r.IsSuccessStatusCode) continue;
                    failed.Add(model);
                    log.LogWarning("Nie udało się pobrać modelu {Model}: {Body}", model, await r.Content.ReadAsStringAsync(ct));
                }
            }
            // Silnik jeszcze nie wstał albo plik jest w trakcie zapisu: spróbujemy przy następnym takcie.
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidOperationException)
            {
                log.LogDebug("Modele do pobrania: {Error}", ex.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }
}
