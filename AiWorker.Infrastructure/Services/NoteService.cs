/*
 * Stores user notes through the EF Core context and can mirror each note as a calendar event.
 * GetAsync fills the mutable NoteDto for the editor, and SaveAsync validates it, inserts or
 * updates the Note, then calls SyncEventAsync so the CalendarEvent with key "note:{id}" is
 * created, updated or removed to match. The note is saved before syncing because the key needs the
 * database-assigned id. After a successful save or delete, an audit entry is written and the UI
 * bus raises a data-changed signal.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Security;
using AiWorker.Core.Abstractions;

namespace AiWorker.Infrastructure.Services;

/// <summary>Dane do edytora notatki w dialogu (mutowalne).</summary>
public sealed class NoteDto
{
    public long? Id { get; set; }
    public string? Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsPinned { get; set; }

    /// <summary>Czy notatka trafia do kalendarza jako zdarzenie.</summary>
    public bool InCalendar { get; set; }
    /// <summary>
    /// Only the date part is used; the time of day comes from Time.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public bool AllDay { get; set; } = true;
    /// <summary>
    /// Free-text time, read only when AllDay is false.
    /// </summary>
    public string? Time { get; set; }
}

/// <summary>
/// Notatki użytkownika na danych: lista/szukaj, przypięcie. Notatka może być
/// wpięta do kalendarza jako zdarzenie — wtedy wpis w <c>CalendarEvent</c> (Source=Note)
/// żyje kluczem <c>"note:{id}"</c>.
/// </summary>
public sealed class NoteService
{
    private readonly AiWorkerDbContext _db;
    private readonly AuditService _audit;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;

    /// <summary>Znacznik tytułu zdarzenia kalendarza powstałego z notatki (odróżnia go od wpisów ręcznych).</summary>
    public const string CalendarPrefix = "🗒 ";

    public NoteService(AiWorkerDbContext db, AuditService audit, UiEventBus bus, IClock clock)
    {
        _db = db;
        _audit = audit;
        _bus = bus;
        _clock = clock;
    }

    public static string EventKey(long noteId) => "note:" + noteId;

    /// <summary>Id notatki z klucza zdarzenia kalendarza (<c>"note:{id}"</c>); null gdy to nie ono.</summary>
    public static long? NoteIdFromEventKey(string? dedupKey) =>
        dedupKey != null && dedupKey.StartsWith("note:")
        && long.TryParse(dedupKey.AsSpan(5), out var id) ? id : null;

    public async Task<List<Note>> ListAsync(string? search = null, CancellationToken ct = default)
    {
        var q = _db.Notes.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // Substring match on title or content, so " plan " is trimmed and matches "Weekly
            // plan".
            q = q.Where(n => EF.Functions.Like(n.Title!, $"%{s}%") || EF.Functions.Like(n.Content, $"%{s}%"));
        }
        // Pinned notes come first, and within each group the most recently updated note comes
        // first.
        return await q.OrderByDescending(n => n.IsPinned).ThenByDescending(n => n.UpdatedAt).ToListAsync(ct);
    }

    public Task<int> CountAsync(CancellationToken ct = default) => _db.Notes.CountAsync(ct);

    /// <summary>Notatka do edytora (zapis przez <see cref="SaveAsync"/>).</summary>
    public async Task<NoteDto?> GetAsync(long id, CancellationToken ct = default)
    {
        var n = await _db.Notes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (n == null) return null;
        return new NoteDto
        {
            Id = n.Id,
            Title = n.Title,
            Content = n.Content,
            IsPinned = n.IsPinned,
            InCalendar = n.CalendarAt != null,
            Date = n.CalendarAt?.Date ?? DateTime.Today,
            AllDay = n.CalendarAllDay,
            Time = n.CalendarAt is DateTime at && !n.CalendarAllDay ? at.ToString("HH:mm") : null
        };
    }

    public async Task<(long? id, string? error)> SaveAsync(NoteDto dto, CancellationToken ct = default)
    {
        // A note needs at least a title or some content.
        if (string.IsNullOrWhiteSpace(dto.Title) && string.IsNullOrWhiteSpace(dto.Content))
            return (null, "Notatka jest pusta.");

        DateTime? at = null;
        if (dto.InCalendar)
        {
            var time = dto.AllDay ? null : CalendarService.ParseTime(dto.Time);
            if (!dto.AllDay && time == null) return (null, "Podaj godzinę (np. 9:30) albo zaznacz „cały dzień”.");
            // All-day entries land at midnight. If ParseTime returns 9h30m, the entry starts at
            // 09:30 on the chosen date.
            at = dto.Date.Date + (time ?? TimeSpan.Zero);
        }

        var isNew = dto.Id == null;
        // For an existing note, FirstAsync throws if the id is no longer in the database.
        Note n;
        if (isNew)
        {
            n = new Note { CreatedAt = _clock.Now };
            _db.Notes.Add(n);
        }
        else
            n = await _db.Notes.FirstAsync(x => x.Id == dto.Id, ct);

        // With an empty title, the first line of the content becomes the title.
        n.Title = string.IsNullOrWhiteSpace(dto.Title) ? FirstLine(dto.Content) : dto.Title!.Trim();
        n.Content = dto.Content.TrimEnd();
        n.IsPinned = dto.IsPinned;
        // A null value here makes SyncEventAsync remove the calendar event. AllDay is still stored
        // either way.
        n.CalendarAt = at;
        n.CalendarAllDay = dto.AllDay;
        n.UpdatedAt = _clock.Now;
        // This first save gives a new note its id, which EventKey needs.
        await _db.SaveChangesAsync(ct);

        await SyncEventAsync(n, ct);
        // Persists the CalendarEventId that SyncEventAsync set on the note.
        await _db.SaveChangesAsync(ct);

        await _audit.LogAsync(isNew ? "note.create" : "note.update", "Note", n.Id, n.Title + (at == null ? "" : $" (kalendarz {at:dd.MM.yyyy HH:mm})"), ct);
        _bus.RaiseDataChanged();
        return (n.Id, null);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        var n = await _db.Notes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (n == null) return;
        var key = EventKey(id);
        // Linked events are removed together with the note in a single SaveChangesAsync call.
        var events = await _db.Events.Where(e => e.DedupKey == key).ToListAsync(ct);
        _db.Events.RemoveRange(events);
        _db.Notes.Remove(n);
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("note.delete", "Note", id, n.Title, ct);
        _bus.RaiseDataChanged();
    }

    /// <summary>Zapewnia spójność wpisu kalendarza z flagami notatki (wpis istnieje ⟺ <c>InCalendar</c>).</summary>
    private async Task SyncEventAsync(Note n, CancellationToken ct)
    {
        var key = EventKey(n.Id);
        var ev = await _db.Events.FirstOrDefaultAsync(e => e.DedupKey == key, ct);
        // A note without a date must not keep an event, so the event is dropped and the link
        // cleared.
        if (n.CalendarAt is not DateTime at)
        {
            if (ev != null) _db.Events.Remove(ev);
            n.CalendarEventId = null;
            return;
        }
        if (ev == null)
        {
            ev = new CalendarEvent { Source = EventSource.Note, Kind = EventKind.Manual, DedupKey = key };
            _db.Events.Add(ev);
        }
        ev.Title = CalendarPrefix + n.Title;
        ev.StartAt = at;
        ev.EndAt = null;
        ev.AllDay = n.CalendarAllDay;
        // Content longer than 400 characters is cut to 400 and followed by "…".
        ev.Notes = n.Content.Length > 400 ? n.Content[..400] + "…" : n.Content;
        ev.IsConfirmed = true;       // wpis ręczny → od razu w kalendarzu (jak „Nowe zdarzenie”)
        ev.IsCancelled = false;
        ev.IsDeleted = false;
        ev.UpdatedAt = _clock.Now;
        // Saving here gives a new event its id so it can be copied onto the note.
        await _db.SaveChangesAsync(ct);
        n.CalendarEventId = ev.Id;
    }

    /// <summary>Tytuł awaryjny z pierwszej linii treści (do 80 znaków).</summary>
    private static string FirstLine(string content)
    {
        // Splits at most once, so "  Shopping\nmilk\neggs" gives "Shopping".
        var line = content.Trim().Split('\n', 2)[0].Trim();
        // A 100-character line becomes its first 80 characters followed by "…".
        return line.Length <= 80 ? line : line[..80] + "…";
    }
}
