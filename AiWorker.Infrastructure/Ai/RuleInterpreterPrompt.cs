using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Ai;

/// <summary>
/// Polecenie użytkownika → reguła: prompt i odczyt odpowiedzi modelu. Cienka nakładka na
/// <see cref="RuleEngine"/> (tam opis zakresów i akcji, schemat JSON i parser).
/// </summary>
public static class RuleInterpreterPrompt
{
    /// <summary>Wiadomości do <see cref="ILlmClient.CompleteAsync"/>: instrukcja ze schematem + polecenie.</summary>
    public static IReadOnlyList<LlmMessage> BuildInterpret(string text) =>
    [
        new("system", RuleEngine.InterpretSystem + "\nSchemat JSON odpowiedzi:\n" + RuleEngine.InterpretSchema),
        new("user", text),
    ];

    /// <summary>
    /// Szkic reguły z odpowiedzi modelu albo null, gdy odpowiedź nie nadaje się do użycia (brak JSON,
    /// brak pól scope/actions). <paramref name="fallback"/> (interpretacja deterministyczna) uzupełnia
    /// zakres bez wartości i daje treść polecenia.
    /// </summary>
    public static RuleDraft? ParseDraft(string reply, RuleDraft? fallback = null)
    {
        var basis = fallback ?? new RuleDraft("", RuleScope.Global, null, RuleAction.None, "");
        var draft = RuleEngine.ParseModel(reply ?? "", basis);
        return ReferenceEquals(draft, basis) ? null : draft;
    }
}
