using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Rag;

/// <summary>
/// Baza wektorowa Qdrant przez REST API.
///
/// Dlaczego REST (wywołania HTTP), a nie biblioteka klienta gRPC: Qdrant ma dwa
/// API oparte na tych samych danych — gRPC i REST. Ten projekt świadomie nie
/// dodaje zależności gRPC. Gdyby kiedyś wąskim gardłem stał się narzut HTTP —
/// można przejść na gRPC, interfejs <see cref="IVectorStore"/> to umożliwia bez
/// zmian w reszcie kodu.
/// </summary>
public sealed class QdrantVectorStore : IVectorStore
{
    private readonly HttpClient _http;
    private readonly ILogger<QdrantVectorStore> _log;
    private readonly QdrantOptions _o;
    private bool _ensured;

    public QdrantVectorStore(HttpClient http, IOptions<AiWorkerOptions> options, ILogger<QdrantVectorStore> log)
    {
        _http = http;
        _log = log;
        _o = options.Value.Qdrant;
    }

    public string Name => "Qdrant";

    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        // Krótki timeout: brak Qdrant-a nie może zawiesić startu agenta.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 3-second cap is linked to the caller's token, so cancelling from either side
            // ends the probe, and both paths return false.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            // This relative path resolves against the HttpClient BaseAddress, so that address must
            // end with a slash or its last segment is dropped.
            using var r = await _http.GetAsync("collections", cts.Token);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tworzy kolekcję, jeśli jej nie ma, z indeksami payload na polach filtrowania.
    /// Indeksy payload są kluczowe dla szybkości przy DUŻEJ bazie: filtrowanie po
    /// sprawie zamiast czytania wszystkich punktów robi indeks.
    /// </summary>
    public async Task EnsureCollectionAsync(int dimension, CancellationToken ct)
    {
        if (_ensured)
        {
            return;
        }

        // Any non-success status, not only 404, leads to an attempt to create the collection.
        using var check = await _http.GetAsync($"collections/{_o.Collection}", ct);
        if (!check.IsSuccessStatusCode)
        {
            var body = new JsonObject
            {
                ["vectors"] = new JsonObject { ["size"] = dimension, ["distance"] = "Cosine" },
                // on_disk_payload: payload (tekst fragmentu) na dysk — RAM zostaje na wektory.
                ["on_disk_payload"] = true
            };
            using var create = await _http.PutAsync($"collections/{_o.Collection}", Json(body), ct);
            create.EnsureSuccessStatusCode();

            // Indeksy payload na polach po których filtrujemy wyszukiwanie.
            foreach (var (field, type) in new[]
            {
                ("case_id", "integer"), ("thread_id", "integer"), ("message_id", "integer"), ("date", "datetime")
            })
            {
                // Each index request's response is disposed without checking its status, so a
                // failed index leaves the collection usable but without that index on that field.
                using var idx = await _http.PutAsync(
                    $"collections/{_o.Collection}/index",
                    Json(new JsonObject { ["field_name"] = field, ["field_schema"] = type }), ct);
                // Świadomie nie rzucamy na błędzie tworzenia indeksu.
            }
            _log.LogInformation("Utworzono kolekcję Qdrant {Collection} (wymiar {Dim}).", _o.Collection, dimension);
        }

        // The flag is set only after creation succeeds or the collection already exists, so a
        // failed create throws before this line and the next call retries the whole check.
        _ensured = true;
    }

    public async Task UpsertAsync(IReadOnlyList<VectorPoint> points, CancellationToken ct)
    {
        // An empty batch makes no HTTP call at all.
        if (points.Count == 0)
        {
            return;
        }

        var batch = new JsonArray();
        foreach (var p in points)
        {
            var payload = new JsonObject();
            foreach (var (k, v) in p.Payload)
            {
                // Typy proste, żeby Qdrant umiał filtrować: long/string/DateTime → ISO.
                payload[k] = v switch
                {
                    null => null,
                    long l => l,
                    int i => i,
                    DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss"),
                    var other => other.ToString()
                };
            }
            // The point id is sent as the Guid's string form, and Qdrant accepts UUID strings as
            // point ids. SearchAsync parses it back with Guid.Parse, so both sides must keep this
            // format.
            batch.Add(new JsonObject
            {
                ["id"] = p.Id.ToString(),
                ["vector"] = new JsonArray(p.Vector.Select(f => (JsonNode)f).ToArray()),
                ["payload"] = payload
            });
        }
        // wait=true: upsert blokuje do momentu, aż wektory są widoczne w kolejnych
        // operacjach, więc nowe fragmenty są od razu gotowe do wyszukiwania.
        using var r = await _http.PutAsync($"collections/{_o.Collection}/points?wait=true",
            Json(new JsonObject { ["points"] = batch }), ct);
        r.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<VectorHit>> SearchAsync(float[] vector, int limit, VectorFilter? filter, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["vector"] = new JsonArray(vector.Select(f => (JsonNode)f).ToArray()),
            ["limit"] = limit,
            ["with_payload"] = true
        };

        var must = new JsonArray();
        // A null filter, or one with every field null, leaves must empty, so no filter key is sent
        // and the whole collection is searched.
        if (filter?.CaseId != null)
        {
            must.Add(new JsonObject { ["key"] = "case_id", ["match"] = new JsonObject { ["value"] = filter.CaseId } });
        }
        if (filter?.ThreadId != null)
        {
            must.Add(new JsonObject { ["key"] = "thread_id", ["match"] = new JsonObject { ["value"] = filter.ThreadId } });
        }
        // A range with only one bound is valid. Only From gives an open-ended "from" filter, and
        // only To gives an "until" filter.
        if (filter?.From is not null || filter?.To is not null)
        {
            // gte/lte, nie gt/lt: sąd liczy w DNIACH — "od 1 lutego" to ludzka zasada,
            // więc dzień brzegowy ma być wliczony (lepiej dołożyć wiadomość z krańcowego
            // dnia niż ciszej zgubić).
            var range = new JsonObject();
            if (filter!.From is { } from)
            {
                range["gte"] = from.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            if (filter.To is { } to)
            {
                range["lte"] = to.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            must.Add(new JsonObject
            {
                ["key"] = "date",
                ["range"] = range
            });
        }
        if (must.Count > 0)
        {
            body["filter"] = new JsonObject { ["must"] = must };
        }

        using var r = await _http.PostAsync($"collections/{_o.Collection}/points/search", Json(body), ct);
        // A failed search returns no hits instead of throwing, so retrieval degrades to empty
        // rather than aborting the caller.
        if (!r.IsSuccessStatusCode)
        {
            return [];
        }
        var node = await r.Content.ReadFromJsonAsync<JsonObject>(ct);
        var arr = node?["result"]?.AsArray();
        return arr is null
            ? []
            : arr.Select(static r => new VectorHit(
                Guid.Parse(r!["id"]!.GetValue<string>()),
                r["score"]!.GetValue<double>(),
                // chunk_id z payloadu: wyszukiwanie hybrydowe dopasowuje trafienia
                // wektorowe do fragmentów z BM25 po niemu, nie po UUID (FTS go nie ma).
                r["payload"]?["chunk_id"]?.GetValue<long>() ?? 0)).ToList();
    }

    public async Task DeleteByMessageAsync(long messageId, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["filter"] = new JsonObject
            {
                ["must"] = new JsonArray(new JsonObject { ["key"] = "message_id", ["match"] = new JsonObject { ["value"] = messageId } })
            }
        };
        // wait=true keeps deleted points from showing up in a search made right after this call.
        // The response status is not checked.
        using var r = await _http.PostAsync($"collections/{_o.Collection}/points/delete?wait=true", Json(body), ct);
        // Brak punktów = nie ma czego usuwać = sukces (idempotentność).
    }

    private static StringContent Json(JsonNode node)
        => new(node.ToJsonString(), Encoding.UTF8, "application/json");
}
