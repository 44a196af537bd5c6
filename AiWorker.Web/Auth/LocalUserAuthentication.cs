using System.Security.Claims;
using System.Text.Encodings.Web;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Web.Auth;

/// <summary>
/// Tryb „LocalUser” (Security:AuthMode): serwer słucha tylko na 127.0.0.1, więc każde żądanie
/// pochodzi od użytkownika zalogowanego w systemie – zostaje zalogowany automatycznie.
/// Rola: Security:Administrators, inaczej wiersz AppUser konta (tworzony przy pierwszym
/// wejściu: pierwszy użytkownik bazy zostaje administratorem, kolejni – użytkownikami).
/// </summary>
public sealed class LocalUserAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> schemeOptions,
    ILoggerFactory logger, UrlEncoder encoder, IOptions<AiWorkerOptions> options)
    : AuthenticationHandler<AuthenticationSchemeOptions>(schemeOptions, logger, encoder)
{
    public const string SchemeName = "LocalUser";

    private static readonly SemaphoreSlim UsersLock = new(1, 1);

    /// <summary>Konto Windows w postaci DOMENA\nazwa; poza Windows sama nazwa użytkownika.</summary>
    public static string LocalAccount => OperatingSystem.IsWindows()
        ? $"{Environment.UserDomainName}\\{Environment.UserName}"
        : Environment.UserName;

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var account = LocalAccount;
        var db = Context.RequestServices.GetRequiredService<AiWorkerDbContext>();
        var role = await RoleOfAsync(db, account, options.Value.Security, Context.RequestAborted);
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, account), new Claim(ClaimTypes.Role, role.ToString())], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    public static async Task<UserRole> RoleOfAsync(AiWorkerDbContext db, string account, SecurityOptions security, CancellationToken ct)
    {
        // Administrators may name the account with or without its domain.
        var shortName = account[(account.LastIndexOf('\\') + 1)..];
        if (security.Administrators.Any(a => a.Equals(account, StringComparison.OrdinalIgnoreCase)
                                             || a.Equals(shortName, StringComparison.OrdinalIgnoreCase)))
            return UserRole.Administrator;

        await UsersLock.WaitAsync(ct);
        try
        {
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.WindowsAccount == account, ct);
            if (user is null)
            {
                user = new AppUser
                {
                    WindowsAccount = account, IsActive = true,
                    Role = await db.Users.AnyAsync(ct) ? UserRole.User : UserRole.Administrator,
                };
                db.Users.Add(user);
                await db.SaveChangesAsync(ct);
            }
            // A deactivated account keeps only read access.
            return user.IsActive ? user.Role : UserRole.ReadOnly;
        }
        finally { UsersLock.Release(); }
    }
}

/// <summary>
/// A page whose role does not fit is still rendered, so that AuthorizeRouteView in Routes.razor shows its
/// „Brak dostępu” card on a direct load too, not a bare 403; anything else keeps the default handling.
/// </summary>
public sealed class RoleDeniedPageHandler : Microsoft.AspNetCore.Authorization.IAuthorizationMiddlewareResultHandler
{
    private readonly Microsoft.AspNetCore.Authorization.Policy.AuthorizationMiddlewareResultHandler _default = new();

    public Task HandleAsync(RequestDelegate next, HttpContext context, Microsoft.AspNetCore.Authorization.AuthorizationPolicy policy,
        Microsoft.AspNetCore.Authorization.Policy.PolicyAuthorizationResult result) =>
        result.Forbidden && context.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Components.Endpoints.ComponentTypeMetadata>() != null
            ? next(context)
            : _default.HandleAsync(next, context, policy, result);
}
