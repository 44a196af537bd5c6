/*
 * Builds a weekly Markdown work report for a date range. BuildWeeklyAsync first assembles the
 * report from database queries through BuildDataAsync. Only when useAi is set and the language
 * model reports itself available is that text sent, with a Polish system prompt, to be rewritten
 * as a narrative. An HttpRequestException from the model falls back to the raw data.
 * BuildDataAsync writes its sections in a fixed order: counts, completed items, active cases, open
 * tasks, risks, then next week's calendar.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Ai;

/// <summary>
/// Tygodniowy raport pracy. Dane składane deterministycznie z bazy; AI (gdy dostępne)
/// tylko je redaguje w spójną narrację. Bez AI zwracane są same dane.
/// </summary>
public sealed class ReportService
{
    private readonly AiWorkerDbContext _db;
    private readonly QueryService _queries;
    private readonly ILlmClient _llm;
    private readonly IClock _clock;
    /// <summary>
    /// Used only to format calendar start dates, so weekday abbreviations come out in Polish
    /// whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ReportService(AiWorkerDbContext db, QueryService queries, ILlmClient llm, IClock clock)
    {
        _db = db; _queries = queries; _llm = llm; _clock = clock;
    }

    public async Task<string> BuildWeeklyAsync(DateTime from, DateTime to, bool useAi, CancellationToken ct)
    {
        var data = await BuildDataAsync(from, to, ct);

        // The data is built before this check, so the database queries run even when AI is
        // skipped. Callers get the same Markdown whether or not a model is used.
        if (!useAi || !await _llm.IsAvailableAsync(ct)) return data;
        try
        {
            var reply = await _llm.CompleteAsync(new[]
            {
                new LlmMessage("system",
                    "Przygotowujesz tygodniowy raport z pracy na podstawie danych z poczty, zadań i kalendarza.\r\n" +
                    "Struktura (Markdown): 1. Najważniejsze sprawy tygodnia, 2. Zrealizowane, 3. W toku, 4. Ryzyka i opóźnienia,\r\n" +
                    "5. Plan na kolejny tydzień. Pisz po polsku, zwięźle, w punktach, w stylu notatki służbowej.\r\n" +
                    "Opieraj się wyłącznie na przekazanych danych."),
                new LlmMessage("user", $"Okres: {from:dd.MM.yyyy}–{to:dd.MM.yyyy}\n\nDANE:\n{data}"),
            }, ct);
            // The trimmed model reply fully replaces the data, and none of the raw sections are
            // appended to it.
            return reply.Trim();
        }
        catch (HttpRequestException)
        {
            // Only HTTP failures fall back to the data. Other exception types propagate to the
            // caller.
            return data;
        }
    }

    private async Task<string> BuildDataAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Raport tygodniowy {from:dd.MM}–{to:dd.MM.yyyy}");
        sb.AppendLine($"_Wygenerowano: {_clock.Now:dd.MM.yyyy HH:mm}_\n");

        // Times of day are dropped before subtracting. For example, Monday 08:00 to Sunday 23:59
        // gives 6, which is cast to int as the dashboard window.
        var days = (to.Date - from.Date).TotalDays;
        var dash = await _queries.GetDashboardAsync((int)days, ct);

        sb.AppendLine("## Liczby");
        sb.AppendLine($"- wiadomości: {dash.Messages} (wątki: {dash.Threads}), ważne otwarte: {dash.ImportantOpen}, alerty bezpieczeństwa: {dash.SecurityAlerts}");
        sb.AppendLine($"- zadania otwarte: {dash.OpenTasks} (wysoki priorytet: {dash.HighTasks}), zobowiązania: {dash.Commitments}, oczekiwane odpowiedzi: {dash.WaitingFor}\n");

        // Both bounds are inclusive and compare full timestamps. Items with no CompletedAt fail
        // both comparisons and are left out.
        var done = await _db.WorkItems.AsNoTracking()
            .Where(w => w.CompletedAt >= from && w.CompletedAt <= to)
            .OrderBy(w => w.CompletedAt)
            .ToListAsync(ct);
        sb.AppendLine("## Zrealizowane");
        foreach (var w in done)
            sb.AppendLine($"- {Labels.Label(w.Kind)}: {w.Title} ({w.CompletedAt:dd.MM})");
        // The placeholder keeps the section from ending with a bare heading.
        if (done.Count == 0) sb.AppendLine("- (brak oznaczonych jako wykonane)");

        // Filtering runs in memory after the fetch. The 10 kept cases follow the order
        // GetCasesAsync returns.
        var cases = (await _queries.GetCasesAsync(false, ct))
            .Where(c => c.LastActivityAt >= from).Take(10).ToList();
        sb.AppendLine("\n## Sprawy aktywne w okresie");
        foreach (var c in cases)
            sb.AppendLine($"- **{c.Name}**{(c.Signature is null ? "" : $" ({c.Signature})")}: " +
                          $"{c.Mails} maili, otwarte zadania: {c.OpenTasks}");

        var openTasks = await _queries.GetWorkItemsAsync(WorkItemKind.Task, ct: ct);
        sb.AppendLine("\n## W toku");
        foreach (var t in openTasks.Take(15))
            sb.AppendLine($"- {t.Title} — termin: {(t.DueAt is { } d ? Labels.ShortDue(d, t.DueHasTime) : "brak")}, priorytet {Labels.Label(t.Priority)}");

        var waiting = await _queries.GetWaitingForAsync(false, ct);
        // Overdue tasks are taken from the whole openTasks list, not just the 15 listed above.
        // They are compared with the current clock time, not with `to`.
        var overdue = openTasks.Where(t => t.DueAt != null && t.DueAt < _clock.Now).ToList();
        sb.AppendLine("\n## Ryzyka i opóźnienia");
        foreach (var t in overdue) sb.AppendLine($"- po terminie: {t.Title} ({t.DueAt:dd.MM})");
        foreach (var w in waiting.Where(w => w.Risk >= WaitingRisk.High))
            sb.AppendLine($"- brak odpowiedzi: {w.Counterparty} — {w.Title} ({w.WorkingDaysWaiting} dni rob.)");
        // This line is written only when neither overdue tasks nor high-risk waits were listed.
        if (overdue.Count == 0 && !waiting.Any(w => w.Risk >= WaitingRisk.High)) sb.AppendLine("- brak istotnych opóźnień");

        // The window starts the day after `to` and ends eight days after it. For example, to =
        // 14.06 queries 15.06 to 22.06.
        var calendar = await _queries.GetCalendarAsync(to.Date.AddDays(1), to.Date.AddDays(8), ct);
        sb.AppendLine("\n## Plan na kolejny tydzień");
        // Cancelled events are dropped before Take(20), so up to 20 live events are listed. The
        // hour uses the current culture and is omitted for all-day entries.
        foreach (var e in calendar.Where(e => !e.IsCancelled).Take(20))
            sb.AppendLine($"- {e.Start.ToString("ddd dd.MM", Pl)} {(e.AllDay ? "" : e.Start.ToString("HH:mm") + " ")}{e.Title}");

        return sb.ToString();
    }
}
