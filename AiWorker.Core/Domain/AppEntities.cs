namespace AiWorker.Core.Domain;

/// <summary>Załącznik wiadomości; tekst wyciągnięty z pliku zasila analizę i wyszukiwanie.</summary>
public class Attachment : Entity
{
    public long MessageId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>Empty when the content was not downloaded.</summary>
    public string Sha256 { get; set; } = "";
    public string? ExtractedText { get; set; }
    /// <summary>Outcome of text extraction, e.g. "too-large".</summary>
    public string ExtractionStatus { get; set; } = "";
}

/// <summary>Powiadomienie w aplikacji (dzwonek) i ewentualnie w Windows.</summary>
public class Notification : Entity
{
    public NotificationLevel Level { get; set; }
    /// <summary>Kind of event, e.g. "phishing", "important-mail", "meeting-soon".</summary>
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Link { get; set; }
    /// <summary>One notification per key; a second one with the same key is not created.</summary>
    public string DedupKey { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool ToastDelivered { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>Rozmowa z asystentem (czat) jednego użytkownika.</summary>
public class ChatSession : Entity
{
    public string UserName { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public List<ChatMessage> Messages { get; set; } = [];
}

public class ChatMessage : Entity
{
    public long SessionId { get; set; }
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>Sources quoted in the answer, as JSON.</summary>
    public string? SourcesJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AppUser : Entity
{
    public string WindowsAccount { get; set; } = "";
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Dziennik audytu – tylko do dopisywania (tabela audit_log).</summary>
public class AuditLog : Entity
{
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
    public string? RemoteIp { get; set; }
    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    /// <summary>One id or several joined with commas.</summary>
    public string? EntityId { get; set; }
    public string? Details { get; set; }
}

/// <summary>Słowo kluczowe z wagą punktową do oceny priorytetu.</summary>
public class KeywordRule : Entity
{
    public string Pattern { get; set; } = "";
    public int Weight { get; set; }
    public bool IsRegex { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Description { get; set; }
}

/// <summary>Ustawienie aplikacji zapisane w bazie (klucz → wartość).</summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
