namespace AiWorker.Infrastructure.Ai;

/// <summary>Bezpieczne obchodzenie się z tekstem od modelu (niezaufanym), np. przy logowaniu.</summary>
public static class AiSafety
{
    /// <summary>
    /// Usuwa znaki sterujące (poza nową linią i tabulatorem), żeby odpowiedź modelu nie mogła
    /// podrobić wpisów w logu, i przycina do <paramref name="max"/> znaków z „…”.
    /// </summary>
    public static string Truncate(string? text, int max)
    {
        var clean = new string((text ?? "").Where(c => !char.IsControl(c) || c is '\n' or '\t').ToArray());
        return clean.Length <= max ? clean : clean[..Math.Max(0, max)] + "…";
    }
}
