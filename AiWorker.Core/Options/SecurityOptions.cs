/*
 * Holds security settings; AllowedHosts defaults to localhost and both loopback addresses, and
 * Administrators starts empty.
 */
using System.Collections.Generic;

namespace AiWorker.Core.Options;

public sealed class SecurityOptions
{
    public string AuthMode { get; set; } = "LocalUser";
    public List<string> AllowedHosts { get; set; } = ["127.0.0.1", "localhost", "::1"];
    public List<string> Administrators { get; set; } = [];
    /// <summary>
    /// 3650 days is roughly ten years.
    /// </summary>
    public int AuditRetentionDays { get; set; } = 3650;
}
