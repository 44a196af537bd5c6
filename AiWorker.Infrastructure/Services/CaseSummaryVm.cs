/*
 * Immutable record holding a case's identity, status, per-kind item counts, last activity time and
 * pin flag.
 */
namespace AiWorker.Infrastructure.Services;

public sealed record CaseSummaryVm(
    long Id, string Name, string? Signature, AiWorker.Core.Domain.CaseStatus Status, string? Color,
    int Threads, int Mails, int Meetings, int OpenTasks, int Tasks, int Attachments,
    System.DateTime LastActivityAt, bool IsPinned, string? Keywords);
