/*
 * Picks a mode from the first argument, lower-cased. The extract, claude-config and pull modes
 * each do one job and return an exit code. The engine and updater modes build a host that runs as
 * a Windows service with the matching worker. Any other or missing mode prints usage and returns
 * 2.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using AiWorker.Service;

static async Task<int> RunModeAsync(string[] args)
{
    var mode = args.FirstOrDefault()?.ToLowerInvariant() ?? "";

    // Rozpakowanie archiwum zip do katalogu docelowego, wykonywane jako SYSTEM na zlecenie aplikacji.
    if (mode == "extract" && args.Length >= 3)
    {
        Directory.CreateDirectory(args[2]);
        System.IO.Compression.ZipFile.ExtractToDirectory(args[1], args[2], true);
        return 0;
    }

    // Konfiguracja asystenta Claude zapisywana jako SYSTEM: klucz pochodzi z pliku tymczasowego (usuwanego po odczycie) albo z dotychczasowej konfiguracji; "off" usuwa plik konfiguracji.
    if (mode == "claude-config" && args.Length >= 4)
    {
        var keyFromFile = File.Exists(args[1]) ? File.ReadAllText(args[1]).Trim() : "";
        try { if (File.Exists(args[1])) File.Delete(args[1]); } catch (IOException) { }
        if (args.Length < 5 || args[4] != "off")
        {
            // A non-empty key from the file wins; otherwise the key already saved under the data
            // directory args[2] is reused, so the model in args[3] can change without re-entering
            // the key.
            string? key = keyFromFile.Length > 0 ? keyFromFile : AiWorker.Core.Ai.ClaudeConfigFile.Load(args[2])?.ApiKey;
            // Exit code 3 means neither source had a key, so nothing is saved.
            if (string.IsNullOrEmpty(key)) return 3;
            AiWorker.Core.Ai.ClaudeConfigFile.Save(args[2], true, args[3], key);
        }
        else
        {
            var configPath = AiWorker.Core.Ai.ClaudeConfigFile.PathIn(args[2]);
            if (File.Exists(configPath)) File.Delete(configPath);
        }
        return 0;
    }

    // Pobranie modelu przez API silnika działającego jako usługa.
    if (mode == "pull" && args.Length >= 2)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Paths.EngineUrl), Timeout = Timeout.InfiniteTimeSpan };
        var r = await http.PostAsJsonAsync("api/pull", new { model = args[1], stream = false });
        Console.WriteLine(await r.Content.ReadAsStringAsync());
        // The response body is printed either way; any non-success HTTP status gives exit code 1.
        return r.IsSuccessStatusCode ? 0 : 1;
    }

    if (mode is not ("engine" or "updater"))
    {
        Console.WriteLine("Użycie: AIWA.Service.exe engine | updater | extract <zip> <katalog> | claude-config <plik-klucza> <katalog-danych> <model> [off] | pull <model>");
        return 2;
    }

    // Dropping the mode leaves only the remaining arguments for host configuration.
    var builder = Host.CreateApplicationBuilder(args[1..]);
    builder.Services.AddWindowsService(o => o.ServiceName = mode == "engine" ? Paths.EngineServiceName : Paths.UpdaterServiceName);
    if (OperatingSystem.IsWindows()) builder.Logging.AddEventLog();

    if (mode == "engine")
    {
        builder.Services.AddHostedService<EngineWorker>();
        // engine.json is read once here, so the gateway worker is registered only when the service
        // starts on a server with the gateway enabled.
        if (Paths.IsServer && EngineSettings.Load().ClaudeGateway)
            builder.Services.AddHostedService<ClaudeGatewayWorker>();
    }
    else
    {
        builder.Services.AddHostedService<UpdaterWorker>();
    }

    await builder.Build().RunAsync();
    return 0;
}

return await RunModeAsync(args);
