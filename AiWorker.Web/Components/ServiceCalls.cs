using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web.Components;

/// <summary>
/// Postaci wywołań usług, których używają strony (bez tokenu anulowania; komponent kończy
/// pracę razem z obwodem), złożone z istniejących metod usług.
/// </summary>
public static class ServiceCalls
{
    public static Task<string> GenerateReplyAsync(this DraftService drafts, long messageId) =>
        drafts.GenerateReplyAsync(messageId, null, CancellationToken.None);

    public static Task<(string to, string subject, string body, string? sourceId)> BuildReminderAsync(this DraftService drafts, long workItemId) =>
        drafts.BuildReminderAsync(workItemId, CancellationToken.None);

    public static Task<RuleDraft?> InterpretAsync(this UserRuleService rules, string text, long? messageId) =>
        rules.InterpretAsync(text, messageId, CancellationToken.None);

    public static Task<UserRuleService.SaveResult> SaveAsync(this UserRuleService rules, RuleDraft draft, long? messageId, bool applyToExisting) =>
        rules.SaveAsync(draft, messageId, applyToExisting, CancellationToken.None);

    /// <summary>Ważne maile przychodzące z ostatnich dni, najnowsze pierwsze (domyślnie bez załatwionych).</summary>
    public static Task<IReadOnlyList<MailListItem>> GetImportantMailsAsync(this QueryService query, int days, bool includeHandled, CancellationToken ct) =>
        query.GetRecentInboundAsync(days, ct, ImportanceLevel.Important, includeHandled, 200);
}
