using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Feature gating read from the settings table. NIS2 counts as enabled unless its setting is "0".
/// </summary>
public static class Features
{
    public const string Nis2Key = "features.nis2";

    /// <summary>
    /// Raised when gating changes, so a cached reader doesn't hold a stale value.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Nothing here calls this when the setting is written; callers that change it must raise it
    /// themselves.
    /// </summary>
    public static void RaiseChanged() => Changed?.Invoke();

    public static Task<bool> IsNis2EnabledAsync(AiWorkerDbContext db) => IsNis2EnabledAsync(db, default);

    public static async Task<bool> IsNis2EnabledAsync(AiWorkerDbContext db, CancellationToken ct)
    {
        // A missing row and a null value both count as enabled.
        var value = (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == Nis2Key, ct))?.Value;
        // Only the exact string "0" disables; "false", "off" or " 0" leave the feature on.
        return value is not "0";
    }
}
