/*
 * Raises notifications about open tasks and promises due today or tomorrow, meetings about to
 * start, delegations left unanswered, mail awaiting the user's reply and NIS2 incident reporting
 * steps. RunAsync first refreshes delegation statuses through UpdateDelegationsAsync, which saves
 * its changes, and then runs the other checks in sequence. Each notification passes
 * NotificationService.CreateAsync a key built from the item id plus a date, status, risk or week
 * count, so a changed deadline or state produces a different key. Awaiting-me mail is reported
 * only at High risk or above, with Critical risk raising a Critical notification and High a
 * Warning.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Pilnuje terminów: przypomnienia o nadchodzących terminach i spotkaniach, oznaczanie
/// „bez odpowiedzi” i „mail oczekuje na MOJĄ odpowiedź”, terminy zgłoszeń NIS2.
/// </summary>
public sealed class FollowUpService
{
    private readonly AiWorkerDbContext _db;
    private readonly NotificationService _notifications;
    private readonly QueryService _queries;
    private readonly AiWorker.Core.Abstractions.IClock _clock;
    private readonly AiWorkerOptions _o;

    public FollowUpService(AiWorkerDbContext db, NotificationService notifications, QueryService queries, AiWorker.Core.Abstractions.IClock clock,
        IOptions<AiWorkerOptions> options)
    {
        _db = db; _notifications = notifications; _queries = queries; _clock = clock; _o = options.Value;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Captured once so every check in this run compares against the same instant.
        var now = _clock.Now;
        await UpdateDelegationsAsync(now, ct);

        // Due items (tomorrow / today)
        var tomorrow = now.Date.AddDays(1);
        // The window runs from tomorrow's midnight up to, but not including, the following
        // midnight; for example, at 15:00 on 10 May it matches anything due at any hour on 11 May.
        var due = await _db.WorkItems.Where(w => w.Status == WorkItemStatus.Open &&
                                                 w.DueAt >= tomorrow && w.DueAt < tomorrow.AddDays(1)).ToListAsync(ct);
        foreach (var w in due)
            await _notifications.CreateAsync(NotificationLevel.Warning, "due-tomorrow",
                "Termin jutro: " + (w.Kind == WorkItemKind.Promise ? "obiecałeś" : "zadanie"), w.Title,
                w.Kind == WorkItemKind.Promise ? "/zobowiazania" : "/zadania", $"due1:{w.Id}:{w.DueAt:yyyyMMdd}", ct);

        // Starts at today's midnight rather than at now, so items whose time already passed
        // earlier today are still reported.
        var todayDue = await _db.WorkItems.Where(w => w.Status == WorkItemStatus.Open &&
                                                      w.DueAt >= now.Date && w.DueAt < tomorrow).ToListAsync(ct);
        foreach (var w in todayDue)
            await _notifications.CreateAsync(NotificationLevel.Warning, "due-today", "Termin dziś", w.Title,
                w.Kind == WorkItemKind.Promise ? "/zobowiazania" : "/zadania", $"due0:{w.Id}:{w.DueAt:yyyyMMdd}", ct);

        // Meetings soon
        var horizon = now.AddMinutes(_o.Notifications.MeetingReminderMinutes);
        // All-day events are skipped, and only events starting strictly after now and no later
        // than the horizon match. With a 15-minute horizon at 9:50:30, a 10:00 meeting shows "za
        // 10 min" because 9.5 minutes is rounded up.
        var soon = await _db.Events.Where(e => !e.IsCancelled && !e.IsDeleted && !e.AllDay &&
                                               e.StartAt > now && e.StartAt <= horizon).ToListAsync(ct);
        foreach (var e in soon)
            await _notifications.CreateAsync(NotificationLevel.Info, "meeting-soon",
                $"Spotkanie za {(int)Math.Ceiling((e.StartAt - now).TotalMinutes)} min" + (e.IsTeams ? " (Teams)" : ""),
                $"{e.StartAt:HH:mm} {e.Title}" + (e.Location is null ? "" : " · " + e.Location), "/kalendarz",
                $"meet:{e.Id}:{e.StartAt:yyyyMMddHHmm}", ct);

        // Awaiting-me (mail czeka na moją odpowiedź)
        foreach (var a in (await _queries.GetAwaitingMeAsync(ct)).Where(a => a.Risk >= PriorityLevel.High))
            await _notifications.CreateAsync(a.Risk == PriorityLevel.Critical ? NotificationLevel.Critical : NotificationLevel.Warning,
                "awaiting-me", $"{TextUtil.ShortPersonName(a.Sender)} czeka na odpowiedź {a.WorkingDays} dni rob.", a.Subject, $"/mail/{a.MessageId}",
                $"await:{a.MessageId}:{a.Risk}", ct);

        // NIS2 incidents: approaching/past reporting deadlines
        if (await Features.IsNis2EnabledAsync(_db, ct))
        {
            var incidents = await _db.Incidents.Where(i => i.Status != IncidentStatus.Closed).ToListAsync(ct);
            foreach (var i in incidents)
            {
                // Each open status maps to its next reporting step and deadline; any other status
                // gets DateTime.MaxValue, which leaves a huge remaining time and so raises
                // nothing.
                var (step, deadline) = i.Status switch
                {
                    IncidentStatus.Detected => ("wczesne ostrzeżenie do CSIRT (24 h)", i.EarlyWarningDue),
                    IncidentStatus.EarlyWarning => ("zgłoszenie incydentu (72 h)", i.NotificationDue),
                    IncidentStatus.Notified => ("raport końcowy (1 miesiąc)", i.FinalReportDue),
                    _ => ("", DateTime.MaxValue)
                };
                var left = deadline - now;
                // Fires from six hours before the deadline onwards, including after it. At 13:48
                // with an 18:00 deadline, 4.2 hours remain and the title reads "za 4 h"; once the
                // deadline passes, the key suffix switches from "soon" to "late".
                if (left < TimeSpan.FromHours(6))
                    await _notifications.CreateAsync(NotificationLevel.Critical, "nis2",
                        left < TimeSpan.Zero ? $"NIS2: termin przekroczony – {step}" : $"NIS2: {step} za {left.TotalHours:0} h", i.Title,
                        "/nis2", $"nis2:{i.Id}:{i.Status}:{(left < TimeSpan.Zero ? "late" : "soon")}", ct);
            }
        }
    }

    /// <summary>Delegowane zadania: odpowiedź adresata w wątku oznacza je jako odpowiedziane; długi brak odpowiedzi – jako bez odpowiedzi, z alertem.</summary>
    private async Task UpdateDelegationsAsync(DateTime now, CancellationToken ct)
    {
        // NoResponse items are loaded as well, so a late reply can still move them to Answered.
        // Counterparty is included for the display-name fallback used in the alert.
        var items = await _db.WorkItems.Include(w => w.Counterparty).Where(w => w.Kind == WorkItemKind.Delegation &&
            (w.Status == WorkItemStatus.WaitingOther || w.Status == WorkItemStatus.NoResponse)).ToListAsync(ct);
        foreach (var w in items)
        {
            if (w.ThreadId is { } tid)
            {
                // Takes the earliest inbound message in the same thread received after the item
                // was created; when no counterparty contact is set, a reply from any sender
                // counts.
                var reply = await _db.Messages.Include(m => m.Analysis)
                    .Where(m => m.ThreadId == tid && m.Direction == MessageDirection.Inbound && m.ReceivedAt > w.CreatedAt &&
                                (w.CounterpartyContactId == null || m.SenderContactId == w.CounterpartyContactId))
                    .OrderBy(m => m.ReceivedAt).FirstOrDefaultAsync(ct);
                if (reply is not null)
                {
                    w.Status = WorkItemStatus.Answered; w.AnsweredAt = reply.ReceivedAt;
                    // An existing summary is kept, and otherwise the analysis summary is preferred
                    // over the raw body preview.
                    w.AnswerSummary ??= reply.Analysis?.Summary ?? reply.BodyPreview;
                    // Answered items skip the waiting-time checks below.
                    continue;
                }
            }
            // Items without a thread also reach this point and are judged only by elapsed working
            // days.
            var waitingDays = PriorityScorer.WorkingDays(w.CreatedAt, now);
            // Nothing here moves an item back to WaitingOther, so NoResponse persists until a
            // reply is found.
            if (waitingDays >= _o.FollowUp.NoResponseAfterDays) w.Status = WorkItemStatus.NoResponse;
            if (waitingDays >= _o.FollowUp.AlertAfterDays)
            {
                var to = w.CounterpartyName ?? w.Counterparty?.DisplayName ?? "adresata";
                // The key uses waitingDays / 7, so it changes once every seven working days: days
                // 5 and 6 give 0, and day 7 gives 1.
                await _notifications.CreateAsync(NotificationLevel.Critical, "no-response",
                    $"Brak odpowiedzi od {TextUtil.ShortPersonName(to)} od {waitingDays} dni", w.Title, "/czekam",
                    $"noresp:{w.Id}:{waitingDays / 7}", ct);
            }
        }
        // One save after the loop persists every status and answer change made above.
        await _db.SaveChangesAsync(ct);
    }
}
