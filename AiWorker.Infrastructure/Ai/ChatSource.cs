/*
 * Holds one immutable, value-equal entry pairing message id, title, sender, date and number N.
 */
namespace AiWorker.Infrastructure.Ai;

public sealed record ChatSource(int N, long MessageId, string Title, string Sender, DateTime Date);
