namespace AiWorker.Core.Domain;

/// <summary>
/// Reguła zdefiniowana jako <b>polecenie do wykonania</b> (zawsze ma skutek w następnym
/// cyklu odczytu), np. „wszystko z domeny X — oznaczaj jako archiwum bez
/// istotnych zdarzeń", „wszystko od Y — nie analizuj w aplikacji", „od Z — tylko Ważne".
/// </summary>
/// <remarks>
/// Użytkownik opisuje to zwyczajnie w czacie; system wyciąga z tego <c>Actions</c> i nadaje
/// regule numer (#), żeby dało się do niej wracać („reguła #4 — wyłącz"). Trzymane w aplikacji —
/// poza Outlookiem.
/// </remarks>
public class UserRule : Entity
{
    /// <summary>
    /// Decides how ScopeValue is read, so changing Scope on an existing rule changes what its
    /// stored value matches.
    /// </summary>
    public RuleScope Scope { get; set; }
    /// <summary>Nadawca / domena (bez @) / fraza tematu / numer agendy — zależnie od <see cref="Scope"/>.</summary>
    public string? ScopeValue { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Krótki opis odczytany z frazy użytkownika („od X → archiwum, bez zdarzeń").</summary>
    public string Summary { get; set; } = "";
    /// <summary>Czym to jest — GOTOWE polecenie przerobione na dane, nie plan na przyszłość.</summary>
    public RuleAction Actions { get; set; }
    /// <summary>
    /// Rules are switched off with this flag rather than deleted, so their number stays usable for
    /// later reference.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public long? SourceMessageId { get; set; }

    /// <summary>Ile wiadomości już przeszło przez tę regułę (widać, że to coś znaczy).</summary>
    public int AppliedCount { get; set; }
    public DateTime? LastAppliedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
