namespace AiWorker.Infrastructure.Mail;

/// <summary>Wynik wykrywania Outlooka (kreator): dostępność, błąd, bieżący użytkownik, wersja, konta i magazyny.</summary>
public sealed record OutlookDiscovery(bool Available, string? Error, string? CurrentUser, string? Version,
    IReadOnlyList<OutlookAccountInfo> Accounts, IReadOnlyList<string> Stores);
