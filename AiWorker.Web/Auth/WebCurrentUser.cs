using System.Security.Claims;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Security;

namespace AiWorker.Web.Auth;

/// <summary>
/// Użytkownik bieżącego zasięgu (obwodu Blazora lub żądania HTTP). Strony kopiują do każdego
/// nowego zasięgu swój <see cref="Principal"/>; bez niego obowiązuje użytkownik żądania HTTP,
/// a poza żądaniem (usługi w tle, kreator) – konto systemowe.
/// </summary>
public sealed class WebCurrentUser(IHttpContextAccessor http) : ICurrentUser
{
    public ClaimsPrincipal? Principal { get; set; }

    private ClaimsPrincipal? User => Principal ?? http.HttpContext?.User;

    private bool Authenticated => User?.Identity?.IsAuthenticated == true;

    public string Name => Authenticated ? User!.Identity!.Name ?? "" : "system";

    /// <summary>Rola z oświadczenia roli; bez zalogowania – tylko odczyt.</summary>
    public UserRole Role =>
        Authenticated && Enum.TryParse<UserRole>(User!.FindFirst(ClaimTypes.Role)?.Value, out var r) ? r : UserRole.ReadOnly;

    /// <summary>Zmieniać dane mogą administrator i użytkownik; audytor tylko przegląda.</summary>
    public bool CanEdit => Role is UserRole.Administrator or UserRole.User;

    public string? RemoteIp => http.HttpContext?.Connection.RemoteIpAddress?.ToString();
}
