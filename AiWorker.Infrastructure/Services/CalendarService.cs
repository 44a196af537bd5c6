using AiWorker.Core.Domain;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Kalendarz: ładowanie, zapis i usuwanie pozycji kalendarza (Manual/AiMail/Outlook) oraz zadań - w jednym miejscu.
/// Spotkania z Outlooka (EventSource.Outlook) sa widoczne tutaj, ale NIE da się ich edytować jako "swoich";
/// usunięcie ukrywa je tylko lokalnie (IsDeleted=true).
/// <para>
/// Kazda operacja zmieniajaca dane wywoluje w koncu <c>DataChanged</c> - widoki same sie odswiezaja.
/// </para>
/// </summary>
public sealed class CalendarService
{
    private readonly AiWorkerDbContext _db;
    private readonly AuditService _audit;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;

    public CalendarService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock)
    {
        _db = db;
        _audit = audit;
        _bus = bus;
        _clock = clock;
    }

    /// <summary>Wczytuje pozycje - rozpoznaje prefiks klucza: "ev{id}" (spotkanie) albo "wi{id}" (zadanie).</summary>
    public async Task<CalendarEntryDto?> LoadAsync(string key, CancellationToken ct)
    {
        // The "ev" prefix is tested first; keys starting with neither prefix return null.
        if (TryId(key, "ev") is long evId)
        {
            var ev = await _db.Events.AsNoTracking().FirstOrDefaultAsync(x => x.Id == evId, ct);
            if (ev is null) return null;
            return new CalendarEntryDto
            {
                Key = key,
                Type = ev.Kind switch
                {
                    EventKind.Meeting => CalendarEntryType.Meeting,
                    EventKind.Deadline => CalendarEntryType.Deadline,
                    EventKind.Event => CalendarEntryType.Event,
                    _ => CalendarEntryType.Other,
                },
                Title = ev.Title,
                Date = ev.StartAt.Date,
                AllDay = ev.AllDay,
                StartTime = ev.AllDay ? null : ev.StartAt.ToString("HH:mm"),
                EndTime = !ev.AllDay && ev.EndAt is not null ? ev.EndAt.Value.ToString("HH:mm") : null,
                Location = ev.Location,
                Notes = ev.Notes,
                SourceLabel = ev.Source switch
                {
                    EventSource.Outlook => "kalendarz Outlook",
                    EventSource.AiMail => "wykryte przez AI w mailu",
                    EventSource.Manual => ev.DedupKey.StartsWith("rule:") ? "dodane regułą asystenta"
                        : ev.DedupKey.StartsWith("note:") ? "notatka"
                        : "własny wpis",
                    _ => ev.Source.ToString(),
                },
                IsOutlook = ev.Source == EventSource.Outlook,
                IsConfirmed = ev.IsConfirmed,
                // Link do źródła wpisu: notatka (DedupKey "note:{id}") albo mail, z którego wpis pochodzi.
                Link = NoteService.NoteIdFromEventKey(ev.DedupKey) is long noteId ? $"/notatki?id={noteId}"
                    : ev.SourceMessageId is long mid ? $"/mail/{mid}"
                    : null,
            };
        }
        if (TryId(key, "wi") is long wiId)
        {
            var w = await _db.WorkItems.AsNoTracking().FirstOrDefaultAsync(x => x.Id == wiId, ct);
            if (w is null) return null;
            return new CalendarEntryDto
            {
                Key = key,
                Type = CalendarEntryType.Task,
                Title = w.Title,
                Date = (w.DueAt ?? _clock.Now).Date,
                AllDay = !w.DueHasTime,
                StartTime = w.DueHasTime && w.DueAt is not null ? w.DueAt.Value.ToString("HH:mm") : null,
                Notes = w.Notes,
                Priority = w.Priority,
                TaskKind = w.Kind,
                SourceLabel = w.IsUserCreated ? "własne zadanie" : w.Kind switch
                {
                    WorkItemKind.MyObligation => "moje zobowiązanie (wykryte w poczcie)",
                    WorkItemKind.DelegatedToOthers => "zlecone przeze mnie (wykryte w poczcie)",
                    _ => "zadanie wykryte w poczcie",
                },
                Link = w.SourceMessageId is long mid ? $"/mail/{mid}" : null,
            };
        }
        // Also reached for a prefix followed by a non-numeric id.
        return null; // nieznana forma klucza - nie powinno sie zdarzyc
    }

    /// <summary>
    /// Tworzy albo aktualizuje wpis na podstawie <paramref name="dto"/>. Gdy <c>dto.Key</c> wskazuje istniejacy wpis
    /// zostaje zaktualizowany, w przeciwnym razie - dodany jako nowy (EventSource.Manual / WorkItem
    /// z IsUserCreated). Zwraca null, gdy sie udalo, w przeciwnym razie czytelny powod niepowodzenia
    /// (za malo danych / bledna godzina / spotkanie z Outlooka).
    /// </summary>
    public async Task<string?> SaveAsync(CalendarEntryDto dto, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(dto.Title)) return "Wpisz tytuł.";

        var startsAt = ParseTime(dto.StartTime);
        var endsAt = ParseTime(dto.EndTime);
        if (!dto.AllDay && startsAt is null) return "Podaj godzinę rozpoczęcia (np. 9:30) albo zaznacz „cały dzień”.";
        if (!dto.AllDay && !string.IsNullOrWhiteSpace(dto.EndTime) && endsAt is null) return "Nieprawidłowa godzina zakończenia.";
        // Applies to all-day entries too if both times parse, though the times are then discarded.
        if (startsAt is not null && endsAt is not null && endsAt <= startsAt) return "Godzina zakończenia musi być późniejsza niż rozpoczęcia.";

        // For all-day entries the start is midnight of the chosen date; startsAt is non-null
        // otherwise because of the check above.
        var startAt = dto.Date.Date + (dto.AllDay ? TimeSpan.Zero : startsAt!.Value);
        // The end always lands on the same day as the start; the earlier check keeps it after the
        // start.
        DateTime? endAt = !dto.AllDay && endsAt is not null ? dto.Date.Date + endsAt.Value : null;
        var title = dto.Title.Trim();
        var notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();

        if (dto.IsTask)
        {
            WorkItem w;
            if (TryId(dto.Key, "wi") is long id)
            {
                // FirstAsync throws if the task with this id no longer exists.
                w = await _db.WorkItems.FirstAsync(x => x.Id == id, ct);
                var oldLabel = $"{w.DueAt:dd.MM.yyyy HH:mm} {w.Title}";
                w.Title = title;
                w.DueAt = startAt;
                w.DueHasTime = !dto.AllDay;
                // Clearing the free-text due description keeps it from contradicting the precise
                // DueAt set above.
                w.DueText = null; // user podal termin precyzyjnie (dzien + opcjonalnie godzina)
                w.Priority = dto.Priority;
                // The score is recalculated against the current time on every save, so the same
                // priority can score differently on a later edit.
                w.PriorityScore = PriorityScorer.ScoreTask(dto.Priority, startAt, _clock.Now, 0).Score;
                w.Notes = notes;
                await _db.SaveChangesAsync(ct);
                await _audit.LogAsync("calendar.task-update", "WorkItem", w.Id, $"{oldLabel} → {startAt:dd.MM.yyyy HH:mm} {title}", ct);
            }
            else
            {
                w = new WorkItem
                {
                    Kind = WorkItemKind.Task,
                    Title = title,
                    DueAt = startAt,
                    DueHasTime = !dto.AllDay,
                    Priority = dto.Priority,
                    PriorityScore = PriorityScorer.ScoreTask(dto.Priority, startAt, _clock.Now, 0).Score,
                    Status = WorkItemStatus.Open,
                    CreatedAt = _clock.Now,
                    IsUserCreated = true,
                    Confidence = 1.0,
                    Notes = notes,
                    DedupKey = "manual:" + Guid.NewGuid().ToString("N"),
                };
                _db.WorkItems.Add(w);
                await _db.SaveChangesAsync(ct);
                await _audit.LogAsync("calendar.task-create", "WorkItem", w.Id, $"{startAt:dd.MM.yyyy HH:mm} {title}", ct);
            }
            // The key is written back so the caller can reopen the saved entry; for new entries
            // the id exists only after SaveChanges.
            dto.Key = $"wi{w.Id}";
        }
        else
        {
            CalendarEvent ev;
            // A key that is null, lacks the "ev" prefix or has a non-numeric id creates a new
            // Manual event instead of failing.
            var isNew = TryId(dto.Key, "ev") is null;
            if (isNew)
            {
                ev = new CalendarEvent
                {
                    Source = EventSource.Manual,
                    DedupKey = "manual:" + Guid.NewGuid().ToString("N"),
                };
                _db.Events.Add(ev);
            }
            else
            {
                var evId = TryId(dto.Key, "ev")!.Value;
                ev = await _db.Events.FirstAsync(x => x.Id == evId, ct);
                // Outlook events are rejected before any field is touched, so nothing is changed
                // or saved for them.
                if (ev.Source == EventSource.Outlook)
                    return "To spotkanie pochodzi z kalendarza Outlook – zmień je w Outlooku (tutaj można je tylko ukryć).";
            }

            var oldLabel = isNew ? null : $"{ev.StartAt:dd.MM.yyyy HH:mm} {ev.Title}";
            ev.Kind = dto.Type switch
            {
                CalendarEntryType.Meeting => EventKind.Meeting,
                CalendarEntryType.Deadline => EventKind.Deadline,
                CalendarEntryType.Other => EventKind.Other,
                _ => EventKind.Event,
            };
            ev.Title = title;
            ev.StartAt = startAt;
            ev.EndAt = endAt;
            ev.AllDay = dto.AllDay;
            ev.Location = string.IsNullOrWhiteSpace(dto.Location) ? null : dto.Location.Trim();
            // IsTeams is recomputed from the trimmed location on every save, so removing "Teams"
            // from the location clears it.
            ev.IsTeams = (ev.Location ?? "").Contains("Teams", StringComparison.OrdinalIgnoreCase);
            // IsOnline is only ever raised here, never cleared: a location without "Teams" leaves
            // an earlier online flag set.
            ev.IsOnline = ev.IsTeams || ev.IsOnline;
            ev.Notes = notes;
            // Wpis tworzony/edytowany recznie od razu jest potwierdzony (nie jest „proponowany”).
            ev.IsConfirmed = true;
            ev.IsCancelled = false;
            ev.UpdatedAt = _clock.Now;

            // Wpis utworzony ze zwyklej notatki — zmiana tytułu/daty/opisu w kalendarzu jest przenoszona do notatki.
            if (NoteService.NoteIdFromEventKey(ev.DedupKey) is long noteId)
            {
                var note = await _db.Notes.FirstOrDefaultAsync(n => n.Id == noteId, ct);
                if (note is not null)
                {
                    // Strips a leading "🗒 " so the marker is never stored in the note title, then
                    // re-adds exactly one to the event title. Example: "🗒 🗒 Plan" and "Plan" both
                    // give note title "🗒 Plan" or "Plan" and event title "🗒 " + that.
                    note.Title = title.StartsWith(NoteService.CalendarPrefix) ? title[NoteService.CalendarPrefix.Length..].Trim() : title;
                    ev.Title = NoteService.CalendarPrefix + note.Title;
                    note.CalendarAt = startAt;
                    note.CalendarAllDay = dto.AllDay;
                    // Only short note content is overwritten from the calendar notes; content
                    // longer than 400 characters is left as is, and null notes become an empty
                    // string.
                    if (note.Content.Length <= 400) note.Content = notes ?? "";
                    note.UpdatedAt = _clock.Now;
                }
            }

            await _db.SaveChangesAsync(ct);
            await _audit.LogAsync(isNew ? "calendar.create" : "calendar.update", "CalendarEvent", ev.Id,
                oldLabel is null ? $"{startAt:dd.MM.yyyy HH:mm} {title}" : $"{oldLabel} → {startAt:dd.MM.yyyy HH:mm} {title}", ct);
            dto.Key = $"ev{ev.Id}";
        }

        // Raised only on success; every early return above leaves the data and views untouched.
        _bus.RaiseDataChanged();
        return null;
    }

    /// <summary>
    /// Usuwa wpis. Własny wpis kalendarza jest usuwany fizycznie, wpis zewnętrzny (Outlook/AiMail) jest lokalnie
    /// UKRYTY (IsDeleted=true). Wpis utworzony ze zwykłej notatki (DedupKey "note:{id}") jest usuwany, a notatka
    /// traci powiązanie z kalendarzem. Zadania są anulowane (status Cancelled), nie usuwane fizycznie.
    /// </summary>
    public async Task DeleteAsync(string key, CancellationToken ct)
    {
        if (TryId(key, "ev") is long evId)
        {
            var ev = await _db.Events.FirstAsync(x => x.Id == evId, ct);
            // The note link check comes first, so a note-backed event is physically removed
            // whatever its Source is.
            if (NoteService.NoteIdFromEventKey(ev.DedupKey) is long noteId)
            {
                // sama notatka zostaje - znika tylko jej powiązanie z kalendarzem
                _db.Events.Remove(ev);
                var note = await _db.Notes.FirstOrDefaultAsync(n => n.Id == noteId, ct);
                if (note is not null)
                {
                    note.CalendarAt = null;
                    note.CalendarEventId = null;
                }
            }
            else if (ev.Source == EventSource.Manual && ev.DedupKey.StartsWith("manual:", StringComparison.Ordinal))
            {
                _db.Events.Remove(ev); // wlasny wpis tworzony z zakladki Kalendarz - fizyczne usuniecie
            }
            else
            {
                ev.IsDeleted = true; // spotkanie Outlook / wykryte przez AI - lokalne ukrycie
            }
            await _db.SaveChangesAsync(ct);
            // The audit uses fields read before SaveChanges; a removed entity still holds them in
            // memory.
            await _audit.LogAsync("calendar.delete", "CalendarEvent", evId, $"{ev.StartAt:dd.MM.yyyy HH:mm} {ev.Title} ({ev.Source})", ct);
        }
        else if (TryId(key, "wi") is long wiId)
        {
            var w = await _db.WorkItems.FirstAsync(x => x.Id == wiId, ct);
            w.Status = WorkItemStatus.Cancelled;
            w.CompletedAt = _clock.Now;
            await _db.SaveChangesAsync(ct);
            await _audit.LogAsync("calendar.task-cancel", "WorkItem", wiId, w.Title, ct);
        }
        // Raised even when the key matches neither prefix and nothing changed.
        _bus.RaiseDataChanged();
    }

    /// <summary>Oznacza zadanie (prefiks "wi{id}") jako zakonczone.</summary>
    public async Task CompleteTaskAsync(string key, CancellationToken ct)
    {
        // Keys that are not task keys are ignored silently, with no DataChanged.
        if (TryId(key, "wi") is not long id) return;
        var w = await _db.WorkItems.FirstAsync(x => x.Id == id, ct);
        w.Status = WorkItemStatus.Completed;
        w.CompletedAt = _clock.Now;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("workitem.done", "WorkItem", id, w.Title, ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Potwierdza pozycję kalendarza (prefiks "ev{id}").</summary>
    public async Task ConfirmAsync(string key, CancellationToken ct)
    {
        // Non-event keys are ignored; the event must exist or FirstAsync throws.
        if (TryId(key, "ev") is not long id) return;
        var ev = await _db.Events.FirstAsync(x => x.Id == id, ct);
        ev.IsConfirmed = true;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("calendar.confirm", "CalendarEvent", id, ev.Title, ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Ile wpisow kalendarza jest recznie ukrytych.</summary>
    public Task<int> HiddenCountAsync(CancellationToken ct) =>
        _db.Events.CountAsync(e => e.IsDeleted && e.DuplicateOfKey == null, ct); // ukryte jako duplikaty (DuplicateOfKey != null) NIE liczą się jako "recznie ukryte"

    /// <summary>
    /// „Przywróc ukryte" - cofa WSZYSTKIE recznie ukryte (<see cref="CalendarEvent.IsDeleted"/>) pozycje naraz.
    /// Zwraca liczbe przywroconych.
    /// </summary>
    public async Task<int> RestoreHiddenAsync(CancellationToken ct)
    {
        // Pozycje ukryte jako duplikaty (DuplicateOfKey != null) NIE są celowym ukryciem i tu się ich nie przywraca.
        var hidden = await _db.Events.Where(e => e.IsDeleted && e.DuplicateOfKey == null).ToListAsync(ct);
        foreach (var e in hidden) e.IsDeleted = false;
        // Skips the database round-trip and DataChanged when nothing is hidden; this method logs
        // no audit entry.
        if (hidden.Count > 0) { await _db.SaveChangesAsync(ct); _bus.RaiseDataChanged(); }
        return hidden.Count;
    }

    /// <summary>
    /// Przetwarza pole godziny z formularza — toleruje zarówno „13:30" jak i „13.30", a same godziny
    /// („13") traktuje jako pełną godzinę (13:00). Zwraca null przy pustym polu albo nieprawidłowym formacie/wartości.
    /// </summary>
    public static TimeSpan? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim().Replace('.', ':');
        // A bare hour such as "13" means 13:00; values outside 0–23 fall through to the exact
        // parse and fail there.
        if (!s.Contains(':') && int.TryParse(s, out var hour) && hour is >= 0 and < 24) return TimeSpan.FromHours(hour);
        // Results of a full day or more are rejected, so "24:00" returns null.
        return TimeSpan.TryParseExact(s, new[] { "h\\:mm", "hh\\:mm", "h\\:mm\\:ss", "hh\\:mm\\:ss" }, CultureInfo.InvariantCulture, out var parsed) && parsed < TimeSpan.FromDays(1) ? parsed : null;
    }

    /// <summary>
    /// StartsWith without a comparison uses the current culture; "ev12" gives 12, "ev" or "evx"
    /// give null.
    /// </summary>
    private static long? TryId(string? key, string prefix) =>
        key is not null && key.StartsWith(prefix) && long.TryParse(key[prefix.Length..], out var id) ? id : null;
}
