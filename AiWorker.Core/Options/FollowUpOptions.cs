/*
 * Holds follow-up timing thresholds in days, with defaults of five, seven and three.
 */
namespace AiWorker.Core.Options;

public sealed class FollowUpOptions
{
    public int NoResponseAfterDays { get; set; } = 5;
    public int AlertAfterDays { get; set; } = 7;
    public int AwaitingMeHighRiskDays { get; set; } = 3;
}
