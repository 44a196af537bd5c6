namespace AiWorker.Core.Domain;

// Enums are stored in the database as integers, so the numbers below must never change.
// Where different parts of the code spell one member differently, the other spelling is an
// alias with the same value (e.g. SentItems = Sent), so both read and write the same stored number.

/// <summary>Źródło konta pocztowego. Kolejność decyduje, które konto wybiera DraftService, gdy żadne nie jest wskazane.</summary>
public enum MailSourceType
{
    /// <summary>Outlook (classic) przez COM.</summary>
    Outlook = 0,
    Imap = 1,
    /// <summary>Microsoft Graph – brak konektora, konto tego typu nie ma modułu zapisu szkiców.</summary>
    Graph = 2,
    /// <summary>Archiwum Outlooka (PST) – nie jest synchronizowane.</summary>
    OutlookArchive = 3,
    Demo = 4,
    Showcase = 5,

    /// <summary>Konektor COM to konektor Outlooka.</summary>
    Com = Outlook,
    OutlookProfile = Outlook,
    ImapSmtp = Imap,
}

/// <summary>Weryfikacja certyfikatu serwera IMAP. Standard = 1 (domyślna wartość kolumny dla istniejących kont).</summary>
public enum CertificateMode
{
    /// <summary>Akceptuj każdy certyfikat, także samopodpisany.</summary>
    AcceptAny = 0,
    Standard = 1,
    /// <summary>Standard plus sprawdzanie unieważnienia certyfikatu.</summary>
    Strict = 2,
}

/// <summary>Istotność wiadomości (skala 3-stopniowa). Wartości rosną z istotnością – kod porównuje je i bierze Max.</summary>
public enum ImportanceLevel
{
    /// <summary>Brak analizy – poniżej wszystkich poziomów.</summary>
    Unknown = -1,
    /// <summary>Mało istotne / spam / newsletter.</summary>
    Low = 0,
    /// <summary>Informacyjne – bez działania.</summary>
    Informational = 1,
    /// <summary>Ważne – wymagają reakcji.</summary>
    Important = 2,

    Reject = Low,
    FYI = Informational,
    Normal = Informational,
    Normalna = Informational,
    Medium = Informational,
    High = Important,
    Wysoka = Important,
    Istotna = Important,
    Critical = Important,
    Krytyczna = Important,
}

/// <summary>Logiczny folder wiadomości. Drafts = 2 (zapytania pomijają folder 2).</summary>
public enum FolderKind
{
    Inbox = 0,
    Sent = 1,
    Drafts = 2,
    Archive = 3,
    Custom = 4,
    Calendar = 5,

    Odebrane = Inbox,
    SentItems = Sent,
    Wyslane = Sent,
}

/// <summary>Kierunek wiadomości: Inbound = 0, Outbound = 1 (zapytania porównują liczby).</summary>
public enum MessageDirection
{
    Inbound = 0,
    Outbound = 1,

    Incoming = Inbound,
    Received = Inbound,
    Outgoing = Outbound,
}

/// <summary>Stan analizy AI wiadomości; Pending = 0 dla wiadomości bez ustawionego stanu.</summary>
public enum AnalysisStatus
{
    Pending = 0,
    InProgress = 1,
    Completed = 2,
    Failed = 3,
    Skipped = 4,

    NotStarted = Pending,
    Done = Completed,
}

/// <summary>Poziom priorytetu. Low = 0 … Critical = 3: kod porównuje poziomy, rzutuje je na int i liczy z nich kolory.</summary>
public enum PriorityLevel
{
    /// <summary>Nadawca zablokowany – poniżej najniższego poziomu.</summary>
    None = -1,
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3,

    Niski = Low,
    Normal = Medium,
    Średni = Medium,
    Wysoki = High,
    Moze = High,
    Krytyczny = Critical,
    Urgent = Critical,
}

public enum RecipientKind
{
    To = 0,
    Cc = 1,
    Bcc = 2,
}

/// <summary>Kategorie wiadomości (flagi – jedna wiadomość może mieć kilka).</summary>
[Flags]
public enum MailCategory
{
    None = 0,
    SecurityAlert = 1,
    RequiresReply = 2,
    RequiresAction = 4,
    Deadline = 8,
    Meeting = 16,
    Invoice = 32,
    Documentation = 64,
    Informational = 128,
    Newsletter = 256,
    Spam = 512,
    /// <summary>Powiadomienie automatyczne (system, aplikacja) – nie ma własnej etykiety.</summary>
    Notification = 1024,

    Phishing = SecurityAlert,
    Security = SecurityAlert,
    NeedsAnswer = RequiresReply,
    NeedsAction = RequiresAction,
    Financial = Invoice,
    FYI = Informational,
    Marketing = Newsletter,
    /// <summary>Poczta automatyczna: newsletter lub powiadomienie.</summary>
    Automated = Newsletter | Notification,
}

/// <summary>Stan teczki sprawy; Open = 0 (nowe teczki nie ustawiają stanu).</summary>
public enum CaseStatus
{
    Open = 0,
    OnHold = 1,
    Closed = 2,
    /// <summary>Zarchiwizowana – nigdy nie wybierana po słowach kluczowych.</summary>
    Archived = 3,
}

/// <summary>Rodzaj pozycji roboczej; Task = 0 (default dla zadań z kalendarza).</summary>
public enum WorkItemKind
{
    /// <summary>Moje zadanie.</summary>
    Task = 0,
    /// <summary>Moje zobowiązanie (obiecałem).</summary>
    Commitment = 1,
    /// <summary>Zlecone innym – czekam na odpowiedź lub wykonanie.</summary>
    Delegation = 2,

    MyTask = Task,
    Suggestion = Task,
    MyCommitment = Commitment,
    MyObligation = Commitment,
    Obligation = Commitment,
    Promise = Commitment,
    Decision = Commitment,
    DelegationOwed = Delegation,
    DelegatedToOthers = Delegation,
    Request = Delegation,
    Question = Delegation,
}

/// <summary>Stan pozycji roboczej.</summary>
public enum WorkItemStatus
{
    Open = 0,
    Done = 1,
    Cancelled = 2,
    AwaitingReply = 3,
    Answered = 4,
    NoResponse = 5,
    /// <summary>Wysłano przypomnienie.</summary>
    Reminded = 6,

    // The order of these aliases makes ToString() print the first name of each value (audit texts).
    ResolvedByMail = Answered,
    Overdue = NoResponse,
    Dismissed = Cancelled,
    Snoozed = Open,
    DoPotwierdzenia = Open,
    Acknowledged = Open,
    Pending = Open,
    ActionRequired = Open,
    InProgress = Open,
    Waiting = AwaitingReply,
    WaitingClient = AwaitingReply,
    WaitingAnswer = AwaitingReply,
    WaitingOther = AwaitingReply,
    ToVerify = AwaitingReply,
    DoneUntracked = Done,
    Completed = Done,
    Fulfilled = Done,
    Zrealizowany = Done,
}

/// <summary>Stan doprecyzowania; Open = 0 (zapisywane bez ustawionego stanu).</summary>
public enum ClarificationStatus
{
    Open = 0,
    Resolved = 1,

    Pending = Open,
}

/// <summary>Skąd pochodzi wpis kalendarza.</summary>
public enum EventSource
{
    Outlook = 0,
    /// <summary>Wpis ręczny, notatka lub wpis dodany regułą (rozróżnia je prefiks DedupKey).</summary>
    Manual = 1,
    /// <summary>Wykryty przez AI w mailu.</summary>
    AiExtracted = 2,
    Imported = 3,
    Shared = 4,

    Calendar = Outlook,
    Kalendarz = Outlook,
    Note = Manual,
    Rule = Manual,
    Ai = AiExtracted,
    AiMail = AiExtracted,
    AiDetected = AiExtracted,
    Mail = AiExtracted,
}

/// <summary>Rodzaj wpisu kalendarza.</summary>
public enum EventKind
{
    Meeting = 0,
    /// <summary>Termin zadania.</summary>
    Task = 1,
    ReplyDeadline = 2,
    Delegation = 3,
    Important = 4,
    Other = 5,
    /// <summary>Wydarzenie (bez bliższego rodzaju).</summary>
    Event = 6,
    /// <summary>Samo przypomnienie.</summary>
    Reminder = 7,

    Spotkanie = Meeting,
    Deadline = Task,
    ExpectedDeadline = Delegation,
    Kontrola = Important,
    Note = Other,
    Manual = Other,
    ReminderOnly = Reminder,
}

/// <summary>Źródło fragmentu indeksu RAG.</summary>
public enum ChunkSourceType
{
    /// <summary>Treść wiadomości.</summary>
    Message = 0,
    Attachment = 1,
}

/// <summary>Kolejne etapy obsługi incydentu NIS2 (AdvanceAsync przesuwa o jeden krok).</summary>
public enum IncidentStatus
{
    Detected = 0,
    EarlyWarningSent = 1,
    NotificationSent = 2,
    FinalReportSent = 3,
    Closed = 4,

    Open = Detected,
    Wykryty = Detected,
    EarlyWarning = EarlyWarningSent,
    Notified24h = EarlyWarningSent,
    Notified = NotificationSent,
    Notified72h = NotificationSent,
    FinalSent = FinalReportSent,
    Finalized = FinalReportSent,
}

/// <summary>Poziom powiadomienia; rośnie z wagą (od ActionRequired wzwyż wyskakuje powiadomienie Windows).</summary>
public enum NotificationLevel
{
    Info = 0,
    Medium = 1,
    High = 2,
    Critical = 3,

    Warning = Medium,
    ActionRequired = High,
    Important = High,
    Alert = Critical,
    Incident = Critical,
}

/// <summary>Zakres reguły użytkownika.</summary>
public enum RuleScope
{
    Global = 0,
    Sender = 1,
    Domain = 2,
    SubjectContains = 3,

    All = Global,
    Subject = SubjectContains,
}

/// <summary>Działania reguły użytkownika (flagi).</summary>
[Flags]
public enum RuleAction
{
    None = 0,
    NotPhishing = 1,
    IgnoreExternal = 2,
    AddToCalendar = 4,
    MarkImportant = 8,
    MarkLow = 16,
    NoTasks = 32,

    Prompt = NotPhishing,
    DeprioritizeExternal = IgnoreExternal,
    ExternalInfo = IgnoreExternal,
    TreatInternal = IgnoreExternal,
    ToCalendar = AddToCalendar,
    CreateEvent = AddToCalendar,
    PriorityHigh = MarkImportant,
    Suppress = MarkLow,
    Lower = MarkLow,
    SkipTasks = NoTasks,
    Silence = NoTasks,
}

/// <summary>Rola użytkownika aplikacji; inna niż trzy nazwane oznacza tylko odczyt.</summary>
public enum UserRole
{
    ReadOnly = 0,
    User = 1,
    Auditor = 2,
    Administrator = 3,
}
