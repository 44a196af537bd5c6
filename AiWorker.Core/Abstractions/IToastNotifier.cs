/*
 * Contract for showing a notification with level, title, body and link.
 */
using AiWorker.Core.Domain;

namespace AiWorker.Core.Abstractions;

public interface IToastNotifier
{
    void Show(NotificationLevel level, string title, string body, string link);
}
