using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Services;

/// <summary>Poziomy ryzyka pozycji „czekam na odpowiedź” (<see cref="WaitingItem.Risk"/>) — te same co <see cref="PriorityLevel"/>.</summary>
public static class WaitingRisk
{
    public const PriorityLevel Low = PriorityLevel.Low;
    public const PriorityLevel Medium = PriorityLevel.Medium;
    public const PriorityLevel High = PriorityLevel.High;
    public const PriorityLevel Critical = PriorityLevel.Critical;
}
