/*
 * Holds notification settings; quiet-hour bounds are plain strings, and the default range from
 * 20:00 to 07:00 spans midnight.
 */
namespace AiWorker.Core.Options;

public sealed class NotificationOptions
{
    public bool WindowsToasts { get; set; } = true;
    public int ImportantMailScore { get; set; } = 70;
    public int MeetingReminderMinutes { get; set; } = 15;
    public string QuietHoursFrom { get; set; } = "20:00";
    public string QuietHoursTo { get; set; } = "07:00";
}
