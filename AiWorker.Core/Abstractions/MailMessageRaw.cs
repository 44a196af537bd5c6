namespace AiWorker.Core.Abstractions;

/// <summary>Identifier of a message in its backend (e.g. IMAP UID).</summary>
public readonly record struct MessageId(string Value);

/// <summary>A message as fetched by an <see cref="IMailBackend"/>, with its backend identifier.</summary>
public sealed record MailMessageRaw(MessageId Id, RawMail Mail);
