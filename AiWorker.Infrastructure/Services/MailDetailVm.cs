/*
 * Groups one mail message with its optional analysis and case, its thread, work items and
 * clarifications into one object set at initialization.
 */
namespace AiWorker.Infrastructure.Services;

public sealed class MailDetailVm
{
    /// <summary>
    /// Because this is required, any object initializer that leaves out Message fails to compile.
    /// </summary>
    public required AiWorker.Core.Domain.MailMessage Message { get; init; }
    public AiWorker.Core.Domain.MessageAnalysis? Analysis { get; init; }
    public AiWorker.Core.Domain.Case? Case { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so a reader sees no items instead of null when they are
    /// not set.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<AiWorker.Core.Domain.MailMessage> Thread { get; init; } = System.Array.Empty<AiWorker.Core.Domain.MailMessage>();
    public System.Collections.Generic.IReadOnlyList<AiWorker.Core.Domain.WorkItem> WorkItems { get; init; } = System.Array.Empty<AiWorker.Core.Domain.WorkItem>();
    public System.Collections.Generic.IReadOnlyList<AiWorker.Core.Domain.Clarification> Clarifications { get; init; } = System.Array.Empty<AiWorker.Core.Domain.Clarification>();
}
