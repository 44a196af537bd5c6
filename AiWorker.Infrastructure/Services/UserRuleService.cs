/*
 * Turns a user's sentence into a rule draft, then saves and applies that rule. InterpretAsync asks
 * the model, with the optional source message's sender and subject as context, and falls back to
 * RuleEngine.Interpret when the call fails or its reply does not parse. SaveAsync stores the rule
 * first, then loads recent inbound mail and edits the tracked analyses in place through
 * ApplyToExisting. It completes matching open suggestions, requeues the source message for a fresh
 * analysis when the rule has no actions, and finally writes an audit entry and raises a UI
 * data-changed event.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Ai;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using AiWorker.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Natural-language assistant rules: interpreted once by the model into a
/// deterministic <see cref="UserRule"/>, then applied to messages analysed before the rule existed.
/// </summary>
public sealed class UserRuleService
{
    private readonly AiWorkerDbContext _db;
    private readonly ILlmClient _llm;
    private readonly AnalysisService _analysis;
    private readonly AnalysisQueue _queue;
    private readonly AuditService _audit;
    private readonly UiEventBus _bus;
    private readonly IClock _clock;
    private readonly ILogger<UserRuleService> _log;

    public UserRuleService(AiWorkerDbContext db, ILlmClient llm, AnalysisService analysis, AnalysisQueue queue,
        AuditService audit, UiEventBus bus, IClock clock, ILogger<UserRuleService> log)
    {
        _db = db;
        _llm = llm;
        _analysis = analysis;
        _queue = queue;
        _audit = audit;
        _bus = bus;
        _clock = clock;
        _log = log;
    }

    /// <summary>Turn the user's sentence into a rule draft.</summary>
    public async Task<RuleDraft?> InterpretAsync(string text, long? messageId, CancellationToken ct)
    {
        MailMessage? src = messageId is { } id
            ? await _db.Messages.AsNoTracking().Include(m => m.Thread).FirstOrDefaultAsync(m => m.Id == id, ct) : null;
        // Sender and subject context is only added when a source message was found, so a rule
        // typed without one sends the bare rule text.
        var who = src is null ? "" : $"Od: {src.SenderEmail} (\"{src.SenderName}\")\nTemat: {src.Subject}\n\n";
        string reply;
        try
        {
            reply = await _llm.CompleteAsync(RuleInterpreterPrompt.BuildInterpret(who + "Reguła: " + text), ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Interpretacja reguły nie powiodła się");
            // A model failure is logged, not thrown; the caller still gets the deterministic
            // interpretation of the same text.
            return RuleEngine.Interpret(text, src?.SenderEmail, src?.Subject);
        }

        // ParseDraft also receives the RuleEngine interpretation; a null result falls through to
        // the logged fallback below.
        var draft = RuleInterpreterPrompt.ParseDraft(reply, RuleEngine.Interpret(text, src?.SenderEmail, src?.Subject));
        if (draft is not null) return draft;

        // Only the first 300 characters of the bad reply are logged.
        _log.LogWarning("Agent reguł zwrócił nieprawidłową definicję: {Reply}", AiSafety.Truncate(reply, 300));
        return RuleEngine.Interpret(text, src?.SenderEmail, src?.Subject);
    }

    /// <summary>
    /// Corrected counts only messages whose state actually changed, while SourceRequeued reports
    /// the no-action requeue path.
    /// </summary>
    public sealed record SaveResult(UserRule Rule, int Corrected, bool SourceRequeued);

    /// <summary>Persist a confirmed draft, optionally correct messages analysed before, and record it in audit.</summary>
    public async Task<SaveResult> SaveAsync(RuleDraft draft, long? sourceMessageId, bool applyToExisting, CancellationToken ct)
    {
        var rule = new UserRule
        {
            Text = draft.Text.Trim(),
            Summary = RuleEngine.Describe(draft.Scope, draft.ScopeValue, draft.Actions),
            Scope = draft.Scope,
            ScopeValue = string.IsNullOrWhiteSpace(draft.ScopeValue) ? null : draft.ScopeValue.Trim(),
            Actions = draft.Actions,
            SourceMessageId = sourceMessageId,
            CreatedAt = _clock.Now
        };
        // Saved before anything else so rule.Id exists for the audit entry and the rule survives
        // even if the later steps throw.
        _db.Rules.Add(rule);
        await _db.SaveChangesAsync(ct);

        var since = _clock.Now.AddDays(-90);
        // The window is the last 90 days plus the source message, capped at the 2000 newest;
        // Analysis and Thread are loaded because the steps below change or read them.
        var inbound = await _db.Messages
            .Include(m => m.Analysis)
            .Include(m => m.Thread)
            .Where(m => m.Direction == MessageDirection.Inbound && (m.ReceivedAt >= since || m.Id == sourceMessageId))
            .OrderByDescending(m => m.ReceivedAt)
            .Take(2000)
            .ToListAsync(ct);

        // && binds tighter than ||, so the source message is always a target, while other messages
        // are targets only when applyToExisting is set and the rule's scope matches.
        var targets = inbound.Where(m =>
            m.Id == sourceMessageId ||
            applyToExisting && RuleEngine.Matches(rule.Scope, rule.ScopeValue, m.SenderEmail, m.Subject)).ToList();

        var corrected = 0;
        foreach (var m in targets)
        {
            // A calendar event is added for every target with CreateEvent, whether or not
            // ApplyToExisting changed anything.
            if (ApplyToExisting(m, rule.Actions)) corrected++;
            if (rule.Actions.HasFlag(RuleAction.CreateEvent))
                await _analysis.AddToCalendarAsync(m, null, m.Thread?.CaseId, ct);
        }

        // "Silenced" work items for the affected mail are completed right away.
        if (rule.Actions.HasFlag(RuleAction.Silence))
        {
            var ids = targets.Select(t => t.Id).ToList();
            // Only open suggestion items that came from a target message are closed; other kinds
            // and statuses are left untouched.
            foreach (var wi in await _db.WorkItems
                .Where(w => w.SourceMessageId != null && ids.Contains(w.SourceMessageId.Value)
                            && w.Kind == WorkItemKind.Suggestion && w.Status == WorkItemStatus.Open)
                .ToListAsync(ct))
            {
                wi.Status = WorkItemStatus.Completed;
                wi.CompletedAt = _clock.Now;
            }
        }

        // AppliedCount counts every target, including ones ApplyToExisting left unchanged, so it
        // can exceed Corrected.
        rule.AppliedCount = targets.Count;
        rule.LastAppliedAt = targets.Count > 0 ? _clock.Now : null;
        await _db.SaveChangesAsync(ct);

        // A rule without deterministic actions sends the source message back for analysis.
        var requeued = false;
        // Requeue only happens when the rule has no actions at all. The old analysis is removed
        // and the attempt counter is reset, so the worker starts fresh, and the save runs before
        // Enqueue so the message is already pending when it is picked up.
        if (sourceMessageId is { } sid && await _db.Messages.Include(m => m.Analysis)
                .FirstOrDefaultAsync(m => m.Id == sid, ct) is { } src && rule.Actions == RuleAction.None)
        {
            if (src.Analysis != null) _db.Analyses.Remove(src.Analysis);
            src.AnalysisStatus = AnalysisStatus.Pending;
            src.AnalysisAttempts = 0;
            await _db.SaveChangesAsync(ct);
            _queue.Enqueue(src.Id);
            requeued = true;
        }

        await _audit.LogAsync("rule.create", "UserRule", rule.Id,
            $"„{rule.Text}” → {rule.Summary}; zastosowano do {targets.Count} wiadomości", ct);
        _bus.RaiseDataChanged();
        return new SaveResult(rule, corrected, requeued);
    }

    /// <summary>Apply the rule's deterministic actions to an already analysed message. Returns true when something changed.</summary>
    private static bool ApplyToExisting(MailMessage m, RuleAction actions)
    {
        var changed = false;

        // TreatInternal clears the external flag even when the message has no analysis yet.
        if (actions.HasFlag(RuleAction.TreatInternal) && m.IsExternal)
        {
            m.IsExternal = false;
            changed = true;
        }

        var a = m.Analysis;
        if (a is null) return changed;

        // Either NotPhishing or TreatInternal clears a phishing suspicion. For example, a score of
        // 80 on a message needing neither a reply nor an action is capped to 34 and its level is
        // recomputed.
        if ((actions & (RuleAction.NotPhishing | RuleAction.TreatInternal)) != 0 && a.PhishingSuspected)
        {
            a.PhishingSuspected = false;
            a.SecurityNote = null;
            changed = true;
            // Critical importance that came only from the phishing flag drops to Normal; messages
            // that still need a reply or action keep it.
            if (a.Importance == ImportanceLevel.Critical && !a.NeedsReply && !a.NeedsAction)
                a.Importance = ImportanceLevel.Normal;
            if (!a.NeedsReply && !a.NeedsAction)
            {
                a.PriorityScore = Math.Min(a.PriorityScore, 34);
                a.Priority = PriorityScorer.Level(a.PriorityScore);
            }
        }

        if (actions.HasFlag(RuleAction.NotPhishing) && (a.Categories & MailCategory.Spam) != 0)
        {
            a.Categories &= ~MailCategory.Spam;
            // Removing Spam must not leave the message with no category, so an empty set becomes
            // Informational.
            if (a.Categories == MailCategory.None) a.Categories = MailCategory.Informational;
            if (a.PrimaryCategory == MailCategory.Spam)
                a.PrimaryCategory = Labels.Split(a.Categories).FirstOrDefault();
            if (a.Importance == ImportanceLevel.Low && (a.Categories & MailCategory.Automated) == 0)
                a.Importance = ImportanceLevel.Normal;
            changed = true;
        }

        if (actions.HasFlag(RuleAction.MarkImportant) && a.Importance != ImportanceLevel.Critical)
        {
            a.Importance = ImportanceLevel.Critical;
            changed = true;
        }
        // This check runs after MarkImportant, so a rule carrying both flags ends with Low
        // importance.
        if (actions.HasFlag(RuleAction.Lower) && a.Importance != ImportanceLevel.Low)
        {
            a.Importance = ImportanceLevel.Low;
            a.NeedsReply = false;
            a.NeedsAction = false;
            // Lowering also drops the reply and action needs and caps the score, for example 50 to
            // 20, with the level recomputed.
            a.PriorityScore = Math.Min(a.PriorityScore, 20);
            a.Priority = PriorityScorer.Level(a.PriorityScore);
            changed = true;
        }

        // The prefix check keeps repeated rule applications from stacking the marker on the score
        // breakdown.
        if (changed && !a.ScoreBreakdown.StartsWith("reguła"))
            a.ScoreBreakdown = "reguła asystenta; " + a.ScoreBreakdown;
        return changed;
    }

    /// <summary>
    /// Newest rules first, read without change tracking.
    /// </summary>
    public Task<List<UserRule>> ListAsync(CancellationToken ct) =>
        _db.Rules.AsNoTracking().OrderByDescending(r => r.CreatedAt).ToListAsync(ct);

    public async Task SetEnabledAsync(long id, bool enabled, CancellationToken ct)
    {
        // FirstAsync throws when no rule has this id, so nothing is saved or audited in that case.
        var r = await _db.Rules.FirstAsync(x => x.Id == id, ct);
        r.Enabled = enabled;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync(enabled ? "rule.enable" : "rule.disable", "UserRule", id, r.Text, ct);
        _bus.RaiseDataChanged();
    }

    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        // The rule text is read from the loaded entity and still goes into the audit entry after
        // removal.
        var r = await _db.Rules.FirstAsync(x => x.Id == id, ct);
        _db.Rules.Remove(r);
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("rule.delete", "UserRule", id, r.Text, ct);
        _bus.RaiseDataChanged();
    }
}
