using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiWorker.Core.Options;

namespace AiWorker.Service;

/// <summary>
/// Usługa aktualizacji: co 6 godzin (pierwszy raz minutę po starcie) oraz od razu na zlecenie aplikacji
/// (<c>requests\check-update.request</c>) sprawdza kanał z <c>update.json</c> (UpdateOptions: Feed, Channel).
/// Kanał to JSON {"stable":{"version":"1.2.0","url":"AIWA-1.2.0.zip"}, ...}; url może być względny wobec Feed.
/// Nowsza wersja trafia do katalogu updates i jest rozpakowywana do katalogu instalacji (jak tryb extract),
/// a na czas instalacji leży tam installing.flag (pilnuje go aplikacja na pulpicie); plik w użyciu jest przenoszony
/// na nazwa.old, a nowy działa od następnego startu. Zainstalowana wersja (InstalledVersion w update.json) jest odtąd bieżącą.
/// Wynik ląduje w update.json (LastAppCheck, LastAppCheckResult) – tam czyta go strona „O programie”;
/// błąd zaczyna się od „Nie udało”.
/// </summary>
internal sealed class UpdaterWorker(ILogger<UpdaterWorker> log) : BackgroundService
{
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    /// <summary>Flaga leży tyle przed rozpakowaniem: aplikacja na pulpicie patrzy co 10 s i musi się zamknąć.</summary>
    internal static TimeSpan FlagLead = TimeSpan.FromSeconds(20);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        EngineWorker.CreateRequestsDirectory();
        var next = DateTime.UtcNow.AddMinutes(1);
        while (!ct.IsCancellationRequested)
        {
            var asked = File.Exists(Paths.CheckNowRequest);
            if (asked || DateTime.UtcNow >= next)
            {
                if (asked) try { File.Delete(Paths.CheckNowRequest); } catch (IOException) { }
                await CheckAsync(ct);
                next = DateTime.UtcNow + Every;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>Jedno sprawdzenie (z instalacją nowszej wersji); wynik zawsze zapisany w update.json.</summary>
    internal async Task CheckAsync(CancellationToken ct)
    {
        JsonObject? state = null;
        string result;
        try
        {
            state = File.Exists(Paths.UpdateConfig) ? JsonNode.Parse(File.ReadAllText(Paths.UpdateConfig))?.AsObject() : null;
            var o = state?.Deserialize<UpdateOptions>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UpdateOptions();
            if (string.IsNullOrWhiteSpace(o.Feed)) throw new InvalidOperationException("brak adresu kanału aktualizacji (Feed) w update.json.");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            var entry = JsonNode.Parse(await http.GetStringAsync(o.Feed, ct))?[o.Channel]
                ?? throw new InvalidOperationException($"kanał „{o.Channel}” nie ma wydań.");
            var latest = Version.Parse(entry["version"]?.GetValue<string>() ?? "");
            var current = typeof(UpdaterWorker).Assembly.GetName().Version!;
            if (Version.TryParse(state!["InstalledVersion"]?.GetValue<string>(), out var installed) && installed > current) current = installed;
            if (latest <= current)
                result = $"Masz najnowszą wersję ({current.ToString(current.Build < 0 ? 2 : 3)}).";
            else
            {
                await InstallAsync(http, new Uri(new Uri(o.Feed), entry["url"]?.GetValue<string>() ?? ""), latest, ct);
                state["InstalledVersion"] = latest.ToString();
                result = $"Zainstalowano wersję {latest}.";
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException or ArgumentException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            result = "Nie udało się sprawdzić aktualizacji: " + ex.Message;
        }
        log.LogInformation("Aktualizacje: {Result}", result);
        state ??= new JsonObject();
        state["LastAppCheck"] = DateTime.Now;
        state["LastAppCheckResult"] = result;
        var tmp = Paths.UpdateConfig + ".tmp";
        File.WriteAllText(tmp, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        File.Move(tmp, Paths.UpdateConfig, true);
    }

    private static async Task InstallAsync(HttpClient http, Uri url, Version version, CancellationToken ct)
    {
        Directory.CreateDirectory(Paths.UpdateCache);
        var zip = Path.Combine(Paths.UpdateCache, $"AIWA-{version}.zip");
        await using (var src = await http.GetStreamAsync(url, ct))
        await using (var dst = File.Create(zip))
            await src.CopyToAsync(dst, ct);
        File.WriteAllText(Paths.UpdateFlag, version.ToString());
        try
        {
            await Task.Delay(FlagLead, ct);
            using var archive = ZipFile.OpenRead(zip);
            foreach (var file in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(Paths.InstallRoot, file.FullName));
                if (!target.StartsWith(Paths.InstallRoot + Path.DirectorySeparatorChar)) throw new IOException($"{file.FullName} leży poza katalogiem instalacji.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (file.Name.Length == 0) continue;
                try { file.ExtractToFile(target, true); }
                catch (IOException)
                {
                    // Działającego programu nie da się nadpisać, ale da się go przenieść (Windows i Linux).
                    File.Move(target, target + ".old", true);
                    file.ExtractToFile(target);
                }
            }
        }
        finally { File.Delete(Paths.UpdateFlag); }
    }
}
