using AiWorker.Core.Abstractions;
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Rag;

/// <summary>
/// Indeks RAG: treść maila i tekst załączników → fragmenty (DocumentChunk) → wektory
/// (ILlmClient.EmbedBatchAsync) → magazyn wybrany przez <see cref="VectorStoreSelector"/>
/// (lokalna baza: wektor w samym fragmencie; Qdrant: punkt z payloadem chunk_id/case_id/thread_id/
/// message_id/date). Fragmenty zapisywane są zawsze; gdy silnik AI lub Qdrant nie działa, zostają
/// bez wektora (IndexedAt = null) i dobija je później <see cref="EmbedBacklogAsync"/>.
/// </summary>
public sealed class RagIndexer(
    AiWorkerDbContext db,
    ILlmClient llm,
    VectorStoreSelector stores,
    IClock clock,
    ILogger<RagIndexer> log)
{
    /// <summary>Długość fragmentu (znaki) i zakładka między kolejnymi fragmentami.</summary>
    private const int ChunkChars = 1500, Overlap = 200;

    /// <summary>(Re)indeksuje jedną wiadomość: stare fragmenty i punkty znikają, nowe dostają wektory.</summary>
    public async Task IndexMessageAsync(MailMessage msg, CancellationToken ct)
    {
        var old = await db.Chunks.Where(c => c.MessageId == msg.Id).ToListAsync(ct);
        db.Chunks.RemoveRange(old);

        var chunks = new List<DocumentChunk>();
        var caseId = msg.Thread?.CaseId;
        void Add(ChunkSourceType type, long? attachmentId, string title, string text)
        {
            var i = 0;
            foreach (var part in Split(text))
            {
                chunks.Add(new DocumentChunk
                {
                    SourceType = type, MessageId = msg.Id, AttachmentId = attachmentId, ThreadId = msg.ThreadId,
                    CaseId = caseId, ChunkIndex = i++, Title = title, Text = part, SourceDate = msg.When,
                    VectorId = Guid.NewGuid(),
                });
            }
        }

        // Pusta treść (np. samo zaproszenie) – wtedy fragmentem jest temat, żeby mail dał się znaleźć.
        var body = TextUtil.StripQuoted(msg.BodyText);
        Add(ChunkSourceType.Message, null, msg.Subject, string.IsNullOrWhiteSpace(body) ? msg.Subject : body);
        foreach (var a in msg.Attachments.Where(a => !string.IsNullOrWhiteSpace(a.ExtractedText)))
            Add(ChunkSourceType.Attachment, a.Id, a.FileName, a.ExtractedText!);

        db.Chunks.AddRange(chunks);
        // Zapis przed wektorami: punkty Qdrant niosą Id fragmentu (chunk_id).
        await db.SaveChangesAsync(ct);

        try
        {
            var embed = chunks.Count > 0 && await llm.IsAvailableAsync(ct);
            if (old.Count == 0 && !embed) return;
            var store = await stores.GetAsync(ct);
            // Wektory poprzedniej wersji wiadomości (re-analiza) – także wtedy, gdy nowych brak.
            if (old.Count > 0) await store.DeleteByMessageAsync(msg.Id, ct);
            if (embed) await EmbedAsync(chunks, store, ct);
        }
        catch (HttpRequestException ex)
        {
            log.LogWarning("Indeksowanie wiadomości {Id} odłożone: {Error}", msg.Id, ex.Message);
        }
    }

    /// <summary>Dobija fragmenty bez wektora (najstarsze najpierw). Zwraca liczbę zindeksowanych.</summary>
    public async Task<int> EmbedBacklogAsync(int batchSize, CancellationToken ct)
    {
        if (!await llm.IsAvailableAsync(ct)) return 0;
        var chunks = await db.Chunks.Where(c => c.IndexedAt == null).OrderBy(c => c.Id).Take(batchSize).ToListAsync(ct);
        if (chunks.Count == 0) return 0;
        try
        {
            await EmbedAsync(chunks, await stores.GetAsync(ct), ct);
            return chunks.Count;
        }
        catch (HttpRequestException ex)
        {
            log.LogWarning("Zaległe fragmenty RAG nie zindeksowane: {Error}", ex.Message);
            return 0;
        }
    }

    private async Task EmbedAsync(List<DocumentChunk> chunks, IVectorStore store, CancellationToken ct)
    {
        var vectors = await llm.EmbedBatchAsync(chunks.Select(c => c.Title + "\n" + c.Text).ToList(), ct);
        await store.EnsureCollectionAsync(vectors[0].Length, ct);
        await store.UpsertAsync(chunks.Select((c, i) => new VectorPoint(c.VectorId, vectors[i], new Dictionary<string, object?>
        {
            ["chunk_id"] = c.Id,
            ["message_id"] = c.MessageId,
            ["thread_id"] = c.ThreadId,
            ["case_id"] = c.CaseId,
            ["date"] = c.SourceDate,
        })).ToList(), ct);

        // Wektor i znacznik dopiero po zapisie w magazynie – błąd wyżej zostawia fragment w zaległych.
        var now = clock.Now;
        for (var i = 0; i < chunks.Count; i++)
        {
            chunks[i].Embedding = DatabaseVectorStore.ToBytes(vectors[i]);
            chunks[i].EmbeddingModel = llm.EmbeddingModel;
            chunks[i].IndexedAt = now;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Tnie tekst na fragmenty ok. <see cref="ChunkChars"/> znaków z zakładką, kończąc je na granicy
    /// akapitu, zdania lub słowa, gdy taka jest w drugiej połowie fragmentu.
    /// </summary>
    private static IEnumerable<string> Split(string? text)
    {
        var t = (text ?? "").Trim();
        var start = 0;
        while (start < t.Length)
        {
            var end = Math.Min(t.Length, start + ChunkChars);
            if (end < t.Length)
            {
                var window = t[start..end];
                var cut = new[] { window.LastIndexOf("\n\n", StringComparison.Ordinal), window.LastIndexOf(". ", StringComparison.Ordinal), window.LastIndexOf(' ') }
                    .FirstOrDefault(p => p > ChunkChars / 2, -1);
                if (cut > 0) end = start + cut + 1;
            }
            var part = t[start..end].Trim();
            if (part.Length > 0) yield return part;
            if (end >= t.Length) break;
            // Następny fragment zaczyna się od słowa z ostatnich ~Overlap znaków poprzedniego.
            var next = t.IndexOf(' ', end - Overlap, Overlap);
            start = next > start ? next + 1 : end;
        }
    }
}
