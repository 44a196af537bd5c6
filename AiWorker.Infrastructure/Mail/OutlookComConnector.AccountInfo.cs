/*
 * Declares the connector's implemented interfaces and a record holding three account strings.
 */
using AiWorker.Core.Abstractions;

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
}

/// <summary>
/// Positional record, so equality compares all three strings by value.
/// </summary>
public sealed record OutlookAccountInfo(string DisplayName, string Smtp, string StoreName);
