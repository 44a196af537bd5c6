using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Security;

/// <summary>Zalogowany użytkownik w bieżącym żądaniu (wstrzykiwane per zasięg).</summary>
public interface ICurrentUser
{
    /// <summary>
    /// Name of the signed-in user.
    /// </summary>
    string Name { get; }
    UserRole Role { get; }
    /// <summary>
    /// Null when the remote address is not known.
    /// </summary>
    string? RemoteIp { get; }
}
