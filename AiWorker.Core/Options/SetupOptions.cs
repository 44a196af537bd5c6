/*
 * Records whether setup has completed and, when known, the time it did.
 */
using System;

namespace AiWorker.Core.Options;

public sealed class SetupOptions
{
    public bool Completed { get; set; }
    public DateTime? CompletedAt { get; set; }
}
