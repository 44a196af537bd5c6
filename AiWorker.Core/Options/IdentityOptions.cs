namespace AiWorker.Core.Options;

/// <summary>
/// Who the user is: name and signature details, own addresses (outbound detection, "to me") and
/// the domains counted as internal.
/// </summary>
public sealed class IdentityOptions
{
    public string DisplayName { get; set; } = "";
    public List<string> Emails { get; set; } = [];
    public List<string> InternalDomains { get; set; } = [];
    public string? Organization { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }

    /// <summary>The first configured address, or "" when there is none.</summary>
    public string Email => Emails.FirstOrDefault() ?? "";
}
