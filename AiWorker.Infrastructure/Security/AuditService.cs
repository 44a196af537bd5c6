using System.Globalization;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;

namespace AiWorker.Infrastructure.Security;

/// <summary>Dziennik audytu: każda zmiana danych przez użytkownika dopisuje wiersz do
/// <c>audit_log</c> (tabela tylko do dopisywania — triggery w <see cref="DatabaseInitializer"/>).</summary>
/// <remarks>Bez zalogowanego użytkownika (praca w tle, testy) wpis dostaje nazwę „system”.</remarks>
public sealed class AuditService(AiWorkerDbContext db, IClock clock, ICurrentUser? user = null)
{
    /// <param name="entityId">Id jako liczba, lista id połączona przecinkami albo null.</param>
    public async Task LogAsync(string action, string? entity = null, object? entityId = null, string? detail = null, CancellationToken ct = default)
    {
        db.AuditLogs.Add(new AuditLog
        {
            Action = action,
            EntityType = entity,
            EntityId = entityId is null ? null : Convert.ToString(entityId, CultureInfo.InvariantCulture),
            Details = detail,
            UserName = user?.Name ?? "system",
            RemoteIp = user?.RemoteIp,
            CreatedAt = clock.Now,
        });
        await db.SaveChangesAsync(ct);
    }
}
