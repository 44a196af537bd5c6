/*
 * Implements IToastNotifier with a Show that ignores every notification.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

public sealed class NullToastNotifier : IToastNotifier
{
    public void Show(NotificationLevel level, string title, string body, string? link) { }
}
