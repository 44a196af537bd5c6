/*
 * Creates user notifications, stores them and announces them inside the process. CreateAsync
 * rejects a repeated DedupKey, and may show a Windows toast depending on level, type and quiet
 * hours. It then saves the row and raises UiEventBus.NotificationCreated for subscribers.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Services;

/// <summary>Event bus UI — publikacja wewnątrz procesu.</summary>
public sealed class UiEventBus
{
    public event Action<Notification>? NotificationCreated;
    public event Action? DataChanged; // odśwież listy

    /// <summary>
    /// Handlers run synchronously on the caller's thread, and nothing happens when there are no
    /// subscribers.
    /// </summary>
    public void Publish(Notification n) => NotificationCreated?.Invoke(n);
    public void RaiseDataChanged() => DataChanged?.Invoke();
}

/// <summary>Tworzenie powiadomień (feed + Windows toast) z deduplikacją DedupKey.</summary>
public sealed class NotificationService
{
    private readonly AiWorkerDbContext _db;
    private readonly IToastNotifier _toast;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;
    private readonly IOptions<AiWorkerOptions> _options;

    public NotificationService(AiWorkerDbContext db, IToastNotifier toast, UiEventBus bus, IClock clock, IOptions<AiWorkerOptions> options)
    {
        _db = db; _toast = toast; _bus = bus; _clock = clock; _options = options;
    }

    /// <summary>Tworzy powiadomienie; false gdy DedupKey już istnieje (bez duplikatu).</summary>
    public async Task<bool> CreateAsync(NotificationLevel level, string type, string title, string body, string? link, string dedupKey, CancellationToken ct)
    {
        // Local also catches notifications this context tracks but has not saved, which the
        // database query cannot see.
        if (await _db.Notifications.AnyAsync(n => n.DedupKey == dedupKey, ct)
            || _db.Notifications.Local.Any(n => n.DedupKey == dedupKey))
            return false;

        // Bodies longer than 600 characters are cut to 600 plus an ellipsis, and the toast shows
        // this stored body.
        var n = new Notification
        {
            Level = level, Type = type, Title = title,
            Body = body.Length > 600 ? body[..600] + "…" : body,
            Link = link, CreatedAt = _clock.Now, DedupKey = dedupKey
        };

        var o = _options.Value.Notifications;
        // A toast needs the setting on, a level of ActionRequired or higher or the meeting-soon
        // type, and a time outside quiet hours. ToastDelivered records that a toast was shown.
        if (o.WindowsToasts && (level >= NotificationLevel.ActionRequired || type == "meeting-soon")
            && !IsQuietHours(_clock.Now, o))
        {
            _toast.Show(level, $"{Labels.Emoji(level)} {title}", n.Body, link);
            n.ToastDelivered = true;
        }

        _db.Notifications.Add(n);
        await _db.SaveChangesAsync(ct);
        // The event is published only after the save, so if SaveChanges throws, no event is
        // raised.
        _bus.Publish(n);
        return true;
    }

    /// <summary>Powiadomienie testowe (przycisk w panelu powiadomień).</summary>
    public Task SendTestAsync() => SendTestAsync(default);

    /// <summary>
    /// Skips dedup, the toast setting and quiet hours. The GUID key keeps each test unique, and the
    /// toast uses ActionRequired while the row stays Info.
    /// </summary>
    public async Task SendTestAsync(CancellationToken ct)
    {
        var n = new Notification
        {
            Level = NotificationLevel.Info, Type = "test", Title = "Powiadomienie testowe",
            Body = "Tak będą wyglądać powiadomienia AI Workplace Assistant o ważnych mailach, terminach i spotkaniach.",
            Link = "/",
            CreatedAt = _clock.Now, DedupKey = "test:" + Guid.NewGuid().ToString("N")
        };
        _toast.Show(NotificationLevel.ActionRequired, n.Title, n.Body, n.Link);
        n.ToastDelivered = true;
        _db.Notifications.Add(n);
        await _db.SaveChangesAsync(ct);
        _bus.Publish(n);
    }

    public static bool IsQuietHours(DateTime now, NotificationOptions o)
    {
        if (!TimeSpan.TryParse(o.QuietHoursFrom, out var from) || !TimeSpan.TryParse(o.QuietHoursTo, out var to)) return false;
        var t = now.TimeOfDay;
        // If either time fails to parse, there are no quiet hours. A same-day window covers from
        // up to but not including to. A reversed window wraps midnight, so 22:00–07:00 covers
        // 23:30 and 06:59 but not 12:00. Equal bounds never match.
        return from <= to ? t >= from && t < to : t >= from || t < to; // 22→7 przez północ
    }
}
