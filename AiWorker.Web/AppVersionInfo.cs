using System.Reflection;
using System.Text.Json;

namespace AiWorker.Web;

/// <summary>
/// Wersja programu i stan aktualizacji. Stan zapisuje usługa aktualizacji (AIWA.Updater) w
/// <c>update.json</c> katalogu danych maszynowych; prośbę o sprawdzenie przekazuje plik
/// <c>requests\check-update.request</c> (te same ścieżki co AiWorker.Service.Paths).
/// </summary>
public static class AppVersionInfo
{
    /// <summary>Ostatnie sprawdzenie aktualizacji programu; wynik niepowodzenia zaczyna się od „Nie udało”.</summary>
    public sealed record UpdateState(DateTime? LastAppCheck = null, string? LastAppCheckResult = null);

    /// <summary>Wersja z atrybutu informacyjnego, bez dopisku po „+” (skrót commita).</summary>
    public static string Version { get; } =
        (typeof(AppVersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersionInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];

    /// <summary>Data kompilacji = data zapisu pliku programu.</summary>
    public static DateTime BuildDate { get; } = File.GetLastWriteTime(typeof(AppVersionInfo).Assembly.Location);

    /// <summary>
    /// Katalog danych usług (%ProgramData%\AIWorkplaceAssistant); AIWA_DATA_ROOT go zastępuje,
    /// tak jak w usłudze (poza Windows domyślny katalog wymaga uprawnień roota).
    /// </summary>
    public static string DataRoot => Environment.GetEnvironmentVariable("AIWA_DATA_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AIWorkplaceAssistant");

    public static string UpdateFile => Path.Combine(DataRoot, "update.json");
    public static string CheckRequestFile => Path.Combine(DataRoot, "requests", "check-update.request");

    /// <summary>Stan czytany przy każdym odwołaniu; brak lub uszkodzony plik = nigdy nie sprawdzano.</summary>
    public static UpdateState Updates
    {
        get
        {
            try
            {
                if (!File.Exists(UpdateFile)) return new();
                using var doc = JsonDocument.Parse(File.ReadAllText(UpdateFile));
                DateTime? at = null; string? result = null;
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.NameEquals("LastAppCheck") && p.Value.ValueKind == JsonValueKind.String && p.Value.TryGetDateTime(out var d)) at = d;
                    if (p.NameEquals("LastAppCheckResult") && p.Value.ValueKind == JsonValueKind.String) result = p.Value.GetString();
                }
                return new(at, result);
            }
            catch (Exception) { return new(); }
        }
    }

    /// <summary>
    /// Zleca usłudze aktualizacji natychmiastowe sprawdzenie. Null = zlecono; inaczej tekst błędu.
    /// Katalog zleceń tworzy usługa – gdy go brak, usługa nie jest zainstalowana.
    /// </summary>
    public static string? RequestUpdateCheck()
    {
        var dir = Path.GetDirectoryName(CheckRequestFile)!;
        if (!Directory.Exists(dir))
            return "Nie udało się zlecić sprawdzenia: usługa aktualizacji nie jest zainstalowana (brak katalogu " + dir + ").";
        try
        {
            File.WriteAllText(CheckRequestFile, DateTime.Now.ToString("O"));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Nie udało się zlecić sprawdzenia aktualizacji: " + ex.Message;
        }
    }

    /// <summary>„host:port”, gdy silnik AI działa na innym komputerze; null dla adresu lokalnego lub błędnego.</summary>
    public static string? RemoteEngineOf(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var u) && !u.IsLoopback ? $"{u.Host}:{u.Port}" : null;
}
