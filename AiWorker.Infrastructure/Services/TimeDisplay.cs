namespace AiWorker.Infrastructure.Services;

/// <summary>Czas do wyświetlenia: zapisane daty są czasem lokalnym, wartości UTC przelicza się na lokalny.</summary>
public static class TimeDisplay
{
    public static DateTime Local(DateTime at) => at.Kind == DateTimeKind.Utc ? at.ToLocalTime() : at;
}
