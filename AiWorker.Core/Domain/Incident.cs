namespace AiWorker.Core.Domain;

/// <summary>
/// Zdarzenie o charakterze cyberbezpieczeństwa, które może wymagać zgłoszenia właściwemu
/// zespołowi CSIRT (polski CSIRT NASK) w trybie incydentowym (KSC). System wykonuje
/// automatycznie <b>tyle co potrzeba</b>: stwierdzi znaczenie „incydentu o znaczeniu
/// istotnym” i przypomni o terminach. Samo złożenie zgłoszenia w portalu nadal należy do człowieka.
/// </summary>
/// <remarks>
/// Terminy przepisowe (ustawa o KSC, art. 56): wydarzenie — zaraz, ale <b>najpóźniej 24 h</b>
/// od wykrycia; zgłoszenie — zaraz, ale <b>najpóźniej 72 h</b> od wykrycia; raport końcowy —
/// najpóźniej <b>miesiąc</b> od przekazania zgłoszenia lub 72 h od wykrycia.
/// </remarks>
public class Incident : Entity
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>Czas wykrycia — od niego liczone są terminy przepisowe.</summary>
    public DateTime DetectedAt { get; set; }
    /// <summary>Czy zdarzenie spełnia kryteria incydentu o znaczeniu istotnym (art. 46 ustawy o KSC).</summary>
    public bool IsSignificant { get; set; } = true;
    /// <summary>
    /// New incidents start at Detected; the three SentAt timestamps below are what the deadline
    /// getters and the status labels are read against.
    /// </summary>
    public IncidentStatus Status { get; set; } = IncidentStatus.Detected;
    public DateTime? EarlyWarningSentAt { get; set; }
    public DateTime? NotificationSentAt { get; set; }
    public DateTime? FinalReportSentAt { get; set; }
    /// <summary>Identyfikator sprawy nadany przez zespół CSIRT (ustala się po złożeniu zgłoszenia).</summary>
    public string? CsirtReference { get; set; }
    public long? CaseId { get; set; }
    public Case? Case { get; set; }
    /// <summary>Wiadomość, z której wynika incydent (alert bezpieczeństwa z wykrytych alarmów).</summary>
    public long? SourceMessageId { get; set; }

    /// <summary>
    /// Early warning is due 24 hours after detection, e.g. detected 10:00 Monday gives 10:00
    /// Tuesday; the kind of DetectedAt is carried over unchanged.
    /// </summary>
    public DateTime EarlyWarningDue => DetectedAt.AddHours(24);
    public DateTime NotificationDue => DetectedAt.AddHours(72);
    /// <summary>
    /// Once a notification is sent, the final report is due one calendar month after it; before
    /// that, one month after the 72-hour mark. AddMonths clamps the day, so 31 Jan plus a month
    /// lands on the last day of February.
    /// </summary>
    public DateTime FinalReportDue => (NotificationSentAt ?? DetectedAt.AddHours(72)).AddMonths(1);
}
