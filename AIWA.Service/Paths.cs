namespace AiWorker.Service;

/// <summary>Gdzie co mieszka. Usługi działają pod LocalSystem, więc ich dane trzymane są we wspólnym ProgramData.</summary>
internal static class Paths
{
    /// <summary>Serwer usług, nie komputer roboczy: usługi i dane są odrębne, żeby oba mogły działać na jednym komputerze.</summary>
    public static bool IsServer { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "server.flag"));

    public static string EngineServiceName => IsServer ? "AIWA.Server.Engine" : "AIWA.Engine";
    public static string UpdaterServiceName => IsServer ? "AIWA.Server.Updater" : "AIWA.Updater";

    /// <summary>Adres API silnika na lokalnym interfejsie, z portem wziętym z konfiguracji (domyślnie 11434).</summary>
    public static string EngineUrl
    {
        get
        {
            var listen = EngineSettings.Load().OllamaListen;
            var port = listen.Contains(':') && int.TryParse(listen[(listen.LastIndexOf(':') + 1)..], out var p) ? p : 11434;
            return $"http://127.0.0.1:{port}/";
        }
    }
    public static string AppDir => AppContext.BaseDirectory;
    public static string InstallRoot => Path.GetFullPath(Path.Combine(AppDir, ".."));

    // Poza Windows: AIWA_ENGINE_EXE wskazuje plik silnika, AIWA_DATA_ROOT katalog danych (domyślny /usr/share wymaga roota).
    /// <summary>Silnik leży w katalogu instalacji, obok aplikacji.</summary>
    public static string EngineDir => Path.Combine(InstallRoot, "engine");
    public static string EngineExe => Environment.GetEnvironmentVariable("AIWA_ENGINE_EXE") ?? Path.Combine(EngineDir, OperatingSystem.IsWindows() ? "ollama.exe" : "ollama");

    /// <summary>Dane usługi i modele: wspólne dla wszystkich kont, bo silnik działa pod LocalSystem. Serwer ma własny katalog, żeby nie mieszać się z komputerem roboczym działającym na tej samej maszynie.</summary>
    public static string DataRoot => Environment.GetEnvironmentVariable("AIWA_DATA_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), IsServer ? "AIWorkplaceAssistantServer" : "AIWorkplaceAssistant");
    public static string EngineConfig => Path.Combine(DataRoot, "engine.json");
    public static string Models => Path.Combine(DataRoot, "models");
    public static string Logs => Path.Combine(DataRoot, "logs");

    public static string UpdateConfig => Path.Combine(DataRoot, "update.json");
    public static string UpdateCache => Path.Combine(DataRoot, "updates");
    public static string UpdateFlag => Path.Combine(UpdateCache, "installing.flag");

    /// <summary>Zlecenia od aplikacji: kanał wiadomości między procesem w profilu użytkownika a usługą pod LocalSystem.</summary>
    public static string Requests => Path.Combine(DataRoot, "requests");
    public static string CheckNowRequest => Path.Combine(Requests, "check-update.request");
}
