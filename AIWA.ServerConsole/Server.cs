using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiWorker.ServerConsole;

/// <summary>
/// Serwer AI widziany z konsoli: reguła Zapory Windows dla portu silnika (netsh), stan silnika i usług,
/// komputery z dziennika silnika. Dane usług leżą w ProgramData\AIWorkplaceAssistantServer
/// (poza Windows katalog wskazuje AIWA_DATA_ROOT, jak w usłudze).
/// </summary>
internal static partial class Server
{
    /// <summary>Reguła przychodząca na porcie silnika; jej adresy zdalne to lista dozwolonych komputerów.</summary>
    public const string RuleName = "AI Workplace Assistant - Serwer AI";

    public static string DataRoot => Environment.GetEnvironmentVariable("AIWA_DATA_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AIWorkplaceAssistantServer");

    /// <summary>
    /// Port, na którym stanowiska łączą się z serwerem: z engine.json Listen (bramka Claude) przy ClaudeGateway,
    /// inaczej OllamaListen (sam silnik); domyślnie 11434, jak w EngineSettings usługi.
    /// </summary>
    public static int Port
    {
        get
        {
            try
            {
                var engine = JsonNode.Parse(File.ReadAllText(Path.Combine(DataRoot, "engine.json")),
                    new JsonNodeOptions { PropertyNameCaseInsensitive = true });
                var listen = engine?[engine["ClaudeGateway"]?.GetValue<bool>() == true ? "Listen" : "OllamaListen"]?.GetValue<string>() ?? "";
                return int.TryParse(listen.Substring(listen.LastIndexOf(':') + 1), out var port) ? port : 11434;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                return 11434;
            }
        }
    }

    /// <summary>Ustawia adresy zdalne i port reguły (gdy reguły brak – zakłada ją). null = zapisano, inaczej tekst błędu.</summary>
    public static string? SaveAllowed(IReadOnlyList<string> items)
    {
        var remote = string.Join(",", items);
        var (code, output) = Netsh($"advfirewall firewall set rule name=\"{RuleName}\" dir=in new protocol=TCP localport={Port} remoteip={remote}");
        if (code != 0)
            (code, output) = Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={Port} remoteip={remote}");
        return code == 0 ? null : "Nie udało się zapisać reguły zapory: " + output.Trim();
    }

    /// <summary>Adresy zdalne reguły; netsh pokazuje pojedynczy adres jako a.b.c.d/32, lista trzyma go bez maski.</summary>
    public static List<string> LoadAllowed()
    {
        var (code, output) = Netsh($"advfirewall firewall show rule name=\"{RuleName}\" dir=in");
        var line = code != 0 ? null : output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("RemoteIP:", StringComparison.OrdinalIgnoreCase));
        if (line == null) return new List<string>();
        return line.Substring(line.IndexOf(':') + 1).Split(',')
            .Select(a => a.Trim())
            .Where(a => a.Length > 0 && !a.Equals("Any", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.EndsWith("/32", StringComparison.Ordinal) ? a.Substring(0, a.Length - 3) : a)
            .ToList();
    }

    /// <summary>Wersja i modele silnika (api/version, api/tags); null, gdy silnik nie odpowiada.</summary>
    public static async Task<(string? Version, IReadOnlyCollection<string> Models)> EngineAsync()
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(6) };
            var version = (await http.GetFromJsonAsync<JsonObject>("api/version"))?["version"]?.GetValue<string>();
            var models = (await http.GetFromJsonAsync<JsonObject>("api/tags"))?["models"]?.AsArray()
                .Select(m => m?["name"]?.GetValue<string>() ?? "").Where(n => n.Length > 0).ToList() ?? new List<string>();
            return (version, models);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return (null, Array.Empty<string>());
        }
    }

    /// <summary>Adresy IPv4 działających kart sieciowych (bez pętli zwrotnej) – do wpisania na stanowiskach.</summary>
    public static IReadOnlyCollection<string> ServerAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();

    /// <summary>
    /// Komputery z dziennika dostępu silnika (logs\*.log, wiersze Gin jak w Ollamie:
    /// <c>[GIN] 2024/12/11 - 09:58:58 | 200 | 1.2s | 10.0.0.123 | POST "/api/chat"</c>): adres, ostatnie zapytanie, liczba.
    /// Zapytania z samego serwera (127.0.0.1, także tej konsoli) pomijane.
    /// </summary>
    public static IEnumerable<(string Ip, DateTime Last, int Count)> RecentClients()
    {
        var logs = Path.Combine(DataRoot, "logs");
        var hits = new List<(string Ip, DateTime At)>();
        foreach (var file in Directory.Exists(logs) ? Directory.GetFiles(logs, "*.log") : Array.Empty<string>())
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var f = line.Split('|');
                if (f.Length < 5 || !f[0].StartsWith("[GIN]", StringComparison.Ordinal)
                    || !DateTime.TryParseExact(f[0].Substring(5).Trim(), "yyyy/MM/dd - HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                    || !IPAddress.TryParse(f[3].Trim(), out var ip) || IPAddress.IsLoopback(ip))
                    continue;
                hits.Add((f[3].Trim(), at));
            }
        }
        return hits.GroupBy(h => h.Ip)
            .Select(g => (Ip: g.Key, Last: g.Max(h => h.At), Count: g.Count()))
            .OrderByDescending(c => c.Last)
            .ToList();
    }

    private static (int Code, string Output) Netsh(string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
        catch (Win32Exception ex)
        {
            return (-1, "nie można uruchomić netsh (" + ex.Message + ")");
        }
    }
}
