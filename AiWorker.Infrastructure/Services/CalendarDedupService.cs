/*
 * Finds duplicate calendar entries and hides all but one entry in each duplicate group. It
 * considers non-deleted, non-cancelled events and open, in-progress or snoozed work items with a
 * due date inside a window around today. RunAsync puts both kinds into one list of DedupEntry
 * values keyed "ev"+id or "wi"+id. It compares every pair falling on the same date and links
 * matching pairs with a union-find map. Pairs that CalendarDedup.Compare cannot settle go to the
 * LLM, within a question budget. Pairs judged different, or restored by RestoreAsync, are stored
 * as a JSON list in a settings row and skipped on later runs.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Wykrywanie duplikatów w kalendarzu (Outlook, wpisy wykryte przez AI, własne wpisy i terminy zadań).
///
/// Pary z tego samego dnia porównywane są lokalnie; co się da rozstrzygnąć lokalnie, nie idzie do modelu.
/// Wątpliwe pary trafiają do AI w granicach limitu pytań, reszta zostaje jako oczekujące.
/// Przednie zdarzenie zostaje widoczne, pozostałe z grupy są ukrywane. Przywrócony wpis trafia na listę
/// par, które nie są duplikatami.
/// </summary>
public sealed class CalendarDedupService
{
    private readonly AiWorkerDbContext _db;
    private readonly ILlmClient _llm;
    private readonly AuditService _audit;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;
    private readonly ILogger<CalendarDedupService> _log;

    /// <summary>Pary uznane za różne (przez AI albo przywrócone przez użytkownika) — nie są porównywane ponownie.</summary>
    private const string NotDupKey = "calendar.dedup.notdup";
    /// <summary>Ustawienie: czy wykrywanie duplikatów działa automatycznie.</summary>
    public const string AutoKey = "calendar.dedup.auto";

    /// <summary>Limit zapamiętanych par nie-duplikatów.</summary>
    private const int MaxRemembered = 3000;

    public CalendarDedupService(AiWorkerDbContext db, ILlmClient llm, AuditService audit,
        UiEventBus bus, IClock clock, ILogger<CalendarDedupService> log)
    {
        _db = db;
        _llm = llm;
        _audit = audit;
        _bus = bus;
        _clock = clock;
        _log = log;
    }

    /// <summary>Włączone domyślnie — schowanie duplikatu to odratowanie widoku, nie kasowanie danych.</summary>
    public async Task<bool> IsAutoEnabledAsync(CancellationToken ct)
        => (await _db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == AutoKey, ct))?.Value != "0";

    /// <summary>
    /// Stores "1" or "0". IsAutoEnabledAsync treats any value other than "0", including a missing
    /// row, as enabled. SetSettingAsync only stages the row, so the save here is required.
    /// </summary>
    public async Task SetAutoAsync(bool on, CancellationToken ct)
    {
        await SetSettingAsync(AutoKey, on ? "1" : "0", ct);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Znajduje i oznacza duplikaty w horyzoncie [-14 dni; +180 dni].
    ///
    /// <paramref name="useAi"/> i <paramref name="maxAiQuestions"/> dotyczą wyłącznie par, których nie da się
    /// rozstrzygnąć lokalnie.
    /// </summary>
    public async Task<DedupResult> RunAsync(bool useAi, int maxAiQuestions, CancellationToken ct)
    {
        var now = _clock.Now;
        // The window starts at midnight 14 days back and ends at midnight 180 days ahead. The end
        // is exclusive, so an entry starting exactly at that midnight is left out.
        var (from, to) = (now.Date.AddDays(-14), now.Date.AddDays(180));

        var events = await _db.Events.AsNoTracking()
            .Where(e => !e.IsDeleted && !e.IsCancelled && e.StartAt >= from && e.StartAt < to)
            .Select(e => new
            {
                e.Id, e.Title, e.StartAt, e.AllDay, e.Location, e.Source, e.IsConfirmed, e.ExternalId,
                e.DedupKey, e.Notes,
                ThreadId = e.SourceMessage != null ? (long?)e.SourceMessage.ThreadId : null,
            })
            .ToListAsync(ct);

        // Work items already marked as a calendar duplicate are excluded, so they are never
        // grouped again until restored.
        var workItems = await _db.WorkItems.AsNoTracking()
            .Where(w => w.CalendarDuplicateOf == null && w.DueAt != null
                        && w.DueAt >= from && w.DueAt < to
                        && (w.Status == WorkItemStatus.Open || w.Status == WorkItemStatus.InProgress
                            || w.Status == WorkItemStatus.Snoozed))
            .Select(w => new
            {
                w.Id, w.Title, w.DueAt, w.DueHasTime, w.IsUserCreated, w.Description,
                ThreadId = w.SourceMessage != null ? (long?)w.SourceMessage.ThreadId : null,
            })
            .ToListAsync(ct);

        // notatka (do pytania AI) + skąd pochodzi wpis (do wyniku).
        var entries = new List<DedupEntry>();
        // Both maps are keyed like the entries: notes feed the AI prompt, and sources become the
        // label in DedupHidden.
        var notes = new Dictionary<string, string?>();
        var sources = new Dictionary<string, string>();
        foreach (var e in events)
        {
            var key = "ev" + e.Id;
            // Ranks the origin from 5 (Outlook) down to 1. AI-detected or other events score 2
            // when confirmed, otherwise 1.
            var trust = e.Source switch
            {
                EventSource.Outlook => 5,
                EventSource.Manual => 4,
                EventSource.Imported or EventSource.Shared => 3,
                _ => e.IsConfirmed ? 2 : 1,
            };
            // The two flags after trust are "is Outlook" and "is Manual". For work items, the
            // second of these is IsUserCreated.
            entries.Add(new DedupEntry(key, e.Title, e.StartAt, e.AllDay, e.Location, trust,
                e.Source == EventSource.Outlook, e.Source == EventSource.Manual, e.ExternalId, e.ThreadId));
            notes[key] = e.Notes;
            // A manual event whose DedupKey starts with "note:" is labelled as a note rather than
            // an own entry.
            sources[key] = e.Source switch
            {
                EventSource.Outlook => "Outlook",
                EventSource.AiDetected => "wykryte przez AI",
                EventSource.Manual => e.DedupKey.StartsWith("note:") ? "notatka" : "własny wpis",
                _ => e.Source.ToString(),
            };
        }
        foreach (var w in workItems)
        {
            var key = "wi" + w.Id;
            // Work items get a fixed trust of 3, no location and no external id. They count as
            // all-day when the due date has no time.
            entries.Add(new DedupEntry(key, w.Title, w.DueAt!.Value, !w.DueHasTime, null, 3,
                false, w.IsUserCreated, null, w.ThreadId));
            notes[key] = w.Description;
            sources[key] = "termin zadania";
        }

        var notDup = await LoadNotDupAsync(ct);
        // Union-find: each key starts as its own root. Find follows parent links and rewrites each
        // visited link to point at the root. Example: with ev1→ev2→ev3, Find("ev1") sets parent of
        // both ev1 and ev2 to ev3.
        var parent = entries.ToDictionary(e => e.Key, e => e.Key);
        string Find(string k) => parent[k] == k ? k : parent[k] = Find(parent[k]);

        var pairReasons = new Dictionary<string, string>();
        // Availability is checked once per run, and only when AI is requested with a budget above
        // zero.
        var aiAvailable = useAi && maxAiQuestions > 0 && await SafeAvailableAsync(ct);
        int aiQuestions = 0, aiPending = 0;
        var remembered = new List<string>();

        // Only entries on the same calendar date are ever compared, so entries on different dates
        // are never merged.
        foreach (var day in entries.GroupBy(e => e.Start.Date))
        {
            // Ordinal ordering makes the pair order, and which entry is "a", deterministic. Under
            // it "ev10" precedes "ev9", and every "ev" key precedes every "wi" key.
            var group = day.OrderBy(e => e.Key, StringComparer.Ordinal).ToList();
            for (int i = 0; i < group.Count; i++)
            for (int j = i + 1; j < group.Count; j++)
            {
                var a = group[i]; var b = group[j];
                // Pairs already in one group are skipped. This saves AI questions when a third
                // entry links them indirectly.
                if (Find(a.Key) == Find(b.Key)) continue;
                if (notDup.Contains(CalendarDedup.PairKey(a.Key, b.Key))) continue;

                var verdict = CalendarDedup.Compare(a, b);
                string? reason = null;

                if (verdict == DedupVerdict.LocalDuplicate)
                {
                    reason = "ten sam dzień, godzina i tytuł";
                }
                else if (verdict == DedupVerdict.NeedsAi)
                {
                    // When AI is unavailable or the budget is used up, the pair is counted as
                    // pending but not remembered, so a later run retries it.
                    if (!aiAvailable || aiQuestions >= maxAiQuestions) { aiPending++; continue; }

                    aiQuestions++;
                    var ai = await AskAiAsync(a, b,
                        notes.GetValueOrDefault(a.Key), notes.GetValueOrDefault(b.Key), ct);
                    // A null verdict means the call failed. Like the budget case, it is left for a
                    // later run.
                    if (ai.same is null) { aiPending++; continue; }      // AI nie odpowiedziało
                    // Pairs the AI calls different are collected here and persisted only after the
                    // loop.
                    if (ai.same == false) { remembered.Add(CalendarDedup.PairKey(a.Key, b.Key)); continue; }
                    reason = "AI: " + ai.reason;
                }

                // Any verdict other than LocalDuplicate or NeedsAi leaves reason null, and the
                // pair stays separate.
                if (reason is null) continue;

                // Attaches b's root under a's root, so both whole groups merge, not just the two
                // entries.
                parent[Find(b.Key)] = Find(a.Key);     // łączenie grup — jeden „ojciec" na grupę
                // Keeps the first reason per ordered pair "a|b". RunAsync later uses it to explain
                // why an entry was hidden.
                pairReasons.TryAdd(a.Key + "|" + b.Key, reason);
            }
        }

        var result = new DedupResult
        {
            Checked = entries.Count,
            AiQuestions = aiQuestions,
            AiPending = aiPending,
            AiAvailable = aiAvailable,
        };

        // Only groups with two or more members matter. CalendarDedup.Keeper picks the entry that
        // stays visible.
        foreach (var group in entries.GroupBy(e => Find(e.Key)).Where(g => g.Count() > 1))
        {
            var keep = CalendarDedup.Keeper(group);
            // When the keeper is user-created, other user-created members are not hidden. A group
            // can therefore end with nothing hidden.
            foreach (var dup in group.Where(e => e.Key != keep.Key && !(e.IsUserCreated && keep.IsUserCreated)))
            {
                // Takes the first stored reason whose pair contains this entry. That pair may link
                // it to another member rather than to the keeper.
                var how = pairReasons.FirstOrDefault(r => r.Key.Split('|').Contains(dup.Key)).Value
                          ?? "ten sam wpis";

                // HideAsync only modifies tracked entities; nothing is written until the single
                // SaveChangesAsync below.
                await HideAsync(dup.Key, keep.Key, ct);
                result.Hidden.Add(new DedupHidden(
                    dup.Key, dup.Title, dup.Start, dup.AllDay,
                    sources[dup.Key],
                    keep.Key, keep.Title, how));
            }
        }

        // Staged before the save so that hidden entries and remembered pairs are committed
        // together.
        if (remembered.Count > 0) await RememberNotDupAsync(notDup, remembered, ct);
        await _db.SaveChangesAsync(ct);

        // The audit entry, log line and UI refresh happen only when something was hidden. The
        // audit text lists at most five titles.
        if (result.Hidden.Count > 0)
        {
            await _audit.LogAsync("calendar.dedup", "CalendarEvent",
                string.Join(",", result.Hidden.Select(h => h.Key)),
                $"ukryto {result.Hidden.Count} duplikatów: {string.Join("; ", result.Hidden.Take(5).Select(h => h.Title))}", ct);
            _log.LogInformation("Kalendarz: ukryto {Count} duplikatów (pytania do AI: {Asked})",
                result.Hidden.Count, aiQuestions);
            _bus.RaiseDataChanged();
        }

        return result;
    }

    /// <summary>Ukryte duplikaty z tytułem zachowywanego wpisu.</summary>
    public async Task<IReadOnlyList<DedupHidden>> GetHiddenAsync(CancellationToken ct)
    {
        var events = await _db.Events.AsNoTracking().Where(e => e.DuplicateOfKey != null)
            .Select(e => new
            {
                Key = "ev" + e.Id, e.Title, e.StartAt, e.AllDay, e.Source, e.DuplicateOfKey,
            }).ToListAsync(ct);
        var items = await _db.WorkItems.AsNoTracking().Where(w => w.CalendarDuplicateOf != null && w.DueAt != null)
            .Select(w => new
            {
                Key = "wi" + w.Id, w.Title, Start = w.DueAt!.Value, AllDay = !w.DueHasTime, w.CalendarDuplicateOf,
            }).ToListAsync(ct);

        // Looks up titles of the kept entries once for all hidden rows.
        var titles = await TitlesAsync(events.Select(e => e.DuplicateOfKey!)
            .Concat(items.Select(w => w.CalendarDuplicateOf!))
            .Distinct().ToList(), ct);

        // No hiding reason is stored, so it is empty here. A kept entry that no longer exists
        // shows "—" as its title.
        return events.Select(e => new DedupHidden(e.Key, e.Title, e.StartAt, e.AllDay,
                    e.Source == EventSource.Outlook ? "Outlook"
                    : e.Source == EventSource.AiDetected ? "wykryte przez AI" : "wpis",
                    e.DuplicateOfKey!, titles.GetValueOrDefault(e.DuplicateOfKey!, "—"), ""))
            .Concat(items.Select(w => new DedupHidden(w.Key, w.Title, w.Start, w.AllDay,
                "termin zadania", w.CalendarDuplicateOf!, titles.GetValueOrDefault(w.CalendarDuplicateOf!, "—"), "")))
            .OrderBy(h => h.Start).ToList();
    }

    /// <summary>
    /// A null key restores every hidden entry. Otherwise the key must be "ev" or "wi" followed by
    /// an id; any other prefix matches nothing.
    /// </summary>
    public async Task<int> RestoreAsync(string? key, CancellationToken ct)
    {
        var notDup = await LoadNotDupAsync(ct);
        var pairs = new List<string>();

        var hiddenEvents = _db.Events.Where(e => e.DuplicateOfKey != null);
        var hiddenItems = _db.WorkItems.Where(w => w.CalendarDuplicateOf != null);
        if (key is not null)
        {
            // "ev42" gives 42. An id that does not parse becomes -1.
            long id = long.TryParse(key[2..], out var n) ? n : -1;
            hiddenEvents = key.StartsWith("ev") ? hiddenEvents.Where(e => e.Id == id) : hiddenEvents.Where(_ => false);
            hiddenItems = key.StartsWith("wi") ? hiddenItems.Where(w => w.Id == id) : hiddenItems.Where(_ => false);
        }

        var evs = await hiddenEvents.ToListAsync(ct);
        var wis = await hiddenItems.ToListAsync(ct);

        foreach (var e in evs)
        {
            // Remembering the pair stops the next RunAsync from hiding the same entry again.
            // Clearing IsDeleted makes the event visible again.
            pairs.Add(CalendarDedup.PairKey("ev" + e.Id, e.DuplicateOfKey));
            e.DuplicateOfKey = null;
            e.IsDeleted = false;
        }
        foreach (var w in wis)
        {
            pairs.Add(CalendarDedup.PairKey("wi" + w.Id, w.CalendarDuplicateOf));
            w.CalendarDuplicateOf = null;
        }

        if (pairs.Count > 0) await RememberNotDupAsync(notDup, pairs, ct);

        await _db.SaveChangesAsync(ct);
        // The audited key is null when everything was restored.
        await _audit.LogAsync("calendar.dedup-restore", "CalendarEvent", key, $"przywrócono {pairs.Count}", ct);
        _bus.RaiseDataChanged();
        return pairs.Count;
    }

    /// <summary>
    /// Hidden events are soft-deleted, so RunAsync's IsDeleted filter skips them. Hidden work items
    /// are skipped through CalendarDuplicateOf. FirstAsync throws if the row no longer exists.
    /// </summary>
    private async Task HideAsync(string key, string keptKey, CancellationToken ct)
    {
        var id = long.Parse(key[2..]);
        if (key.StartsWith("ev"))
        {
            var ev = await _db.Events.FirstAsync(x => x.Id == id, ct);
            ev.IsDeleted = true;
            ev.DuplicateOfKey = keptKey;
        }
        else
        {
            (await _db.WorkItems.FirstAsync(x => x.Id == id, ct)).CalendarDuplicateOf = keptKey;
        }
    }

    /// <summary>
    /// Returns true or false as the model's verdict, or null when the call failed.
    /// </summary>
    private async Task<(bool? same, string reason)> AskAiAsync(DedupEntry a, DedupEntry b,
        string? na, string? nb, CancellationToken ct)
    {
        try
        {
            // Sends the instruction prompt, the pair text from CalendarDedup.AiUser and a JSON
            // schema requiring "same" and "reason".
            var json = await _llm.CompleteJsonAsync(
                "Porównujesz dwa wpisy z kalendarza pracownika biurowego z tego samego dnia. Często to samo wydarzenie jest zapisane dwa razy: raz w Outlooku, raz wykryte w mailu, gdzie tytuł jest inaczej sformułowany – skrócony, z dopiskami typu „udział w”, „potwierdzenie obecności”, „zaproszenie”, „przypomnienie”, „termin”, z inną kolejnością słów, a godzina może się różnić. Brak miejsca lub szczegółów w jednym wpisie NIE jest różnicą. Odpowiedz same=true, gdy oba wpisy dotyczą tej samej sprawy, tego samego spotkania lub zadania. Odpowiedz same=false, gdy dotyczą innych spraw, innych tematów, innych uczestników albo innej grupy, etapu lub części (np. „grupa I” i „grupa II”).",
                CalendarDedup.AiUser(a, b, na, nb),
                """{"type":"object","properties":{"same":{"type":"boolean"},"reason":{"type":"string"}},"required":["same","reason"]}""",
                ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a literal JSON true counts as the same. A missing or non-boolean field yields
            // false, so such a pair is remembered as not a duplicate.
            var same = root.TryGetProperty("same", out var s) && s.ValueKind == JsonValueKind.True;
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "" : "";
            return (same, reason.Trim());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Only these exception types are caught; any other exception propagates out of
            // RunAsync.
            _log.LogWarning("Porównanie wpisów kalendarza przez AI nieudane: {Error}", ex.Message);
            return (null, "");
        }
    }

    private async Task<bool> SafeAvailableAsync(CancellationToken ct)
    {
        // Network failures and timeouts during the availability check count as AI unavailable.
        try { return await _llm.IsAvailableAsync(ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>Tytuły zdarzeń i zadań po kluczu.</summary>
    private async Task<Dictionary<string, string>> TitlesAsync(IReadOnlyCollection<string> keys,
        CancellationToken ct)
    {
        // Splits keys by prefix and parses the numeric part; a non-numeric part makes long.Parse
        // throw.
        var evIds = keys.Where(k => k.StartsWith("ev")).Select(k => long.Parse(k[2..])).ToList();
        var wiIds = keys.Where(k => k.StartsWith("wi")).Select(k => long.Parse(k[2..])).ToList();

        var titles = (await _db.Events.AsNoTracking().Where(e => evIds.Contains(e.Id))
            .Select(e => new { e.Id, e.Title }).ToListAsync(ct))
            .ToDictionary(e => "ev" + e.Id, e => e.Title);

        foreach (var w in await _db.WorkItems.AsNoTracking().Where(x => wiIds.Contains(x.Id))
            .Select(w => new { w.Id, w.Title }).ToListAsync(ct))
            titles["wi" + w.Id] = w.Title;

        return titles;
    }

    /// <summary>
    /// A missing row, blank value or malformed JSON gives an empty set, so every pair is compared
    /// again.
    /// </summary>
    private async Task<HashSet<string>> LoadNotDupAsync(CancellationToken ct)
    {
        var row = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == NotDupKey, ct);
        if (row is null || string.IsNullOrWhiteSpace(row.Value)) return new(StringComparer.Ordinal);
        try
        {
            return new(JsonSerializer.Deserialize<List<string>>(row.Value) ?? new(), StringComparer.Ordinal);
        }
        catch (JsonException) { return new(StringComparer.Ordinal); }
    }

    /// <summary>
    /// Adds only new pairs to the existing set, appending them to the end of a list ordered oldest
    /// first. Example: 2990 stored plus 20 new is 3010, so the 10 oldest are dropped.
    /// </summary>
    private async Task RememberNotDupAsync(HashSet<string> existing, IEnumerable<string> pairs, CancellationToken ct)
    {
        var list = existing.ToList();
        foreach (var p in pairs)
            if (existing.Add(p)) list.Add(p);
        if (list.Count > MaxRemembered) list = list.Skip(list.Count - MaxRemembered).ToList();
        await SetSettingAsync(NotDupKey, JsonSerializer.Serialize(list), ct);
    }

    /// <summary>
    /// Upserts a tracked setting row and stamps it with the clock time. The caller must call
    /// SaveChangesAsync.
    /// </summary>
    private async Task SetSettingAsync(string key, string value, CancellationToken ct)
    {
        var row = await _db.Settings.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (row is null) _db.Settings.Add(row = new AppSetting { Key = key });
        row.Value = value;
        row.UpdatedAt = _clock.Now;
    }
}
