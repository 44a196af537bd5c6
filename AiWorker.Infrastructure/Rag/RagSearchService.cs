/*
 * Searches stored document chunks for a query, trying embedding-based vector search first and
 * falling back to a database keyword search. SearchAsync checks whether the LLM client is
 * available, embeds the query and asks the selected vector store for hits, which LoadAsync turns
 * into chunks joined with the sender and subject of their message. If the LLM is unavailable, the
 * store returns no hits, or an HTTP or invalid-operation error occurs, KeywordSearchAsync instead
 * matches chunk text with LIKE, applying the same optional case, thread and date filter. Both
 * paths return SearchHit records.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Rag;

public sealed class RagSearchService
{
    private readonly AiWorkerDbContext _db;
    private readonly ILlmClient _llm;
    private readonly VectorStoreSelector _stores;
    private readonly ILogger<RagSearchService> _log;

    public RagSearchService(AiWorkerDbContext db, ILlmClient llm, VectorStoreSelector stores, ILogger<RagSearchService> log)
    { _db = db; _llm = llm; _stores = stores; _log = log; }

    /// <summary>Wyszukuje fragmenty: semantycznie (gdy LLama dostępna), inaczej po słowach kluczowych.</summary>
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int limit, VectorFilter? filter, CancellationToken ct)
    {
        // A blank or whitespace-only query returns an empty list without calling the LLM or the
        // database.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SearchHit>();

        if (await _llm.IsAvailableAsync(ct))
        {
            try
            {
                var vector = await _llm.EmbedAsync(query, ct);
                var store = await _stores.GetAsync(ct);
                var vhits = await store.SearchAsync(vector, limit, filter, ct);
                // An empty vector result is not returned, so control falls through to keyword
                // search.
                if (vhits.Count > 0) return await LoadAsync(vhits, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
            {
                // Only HTTP and invalid-operation failures are logged and swallowed; any other
                // exception, including cancellation, reaches the caller.
                _log.LogWarning("Wyszukiwanie semantyczne niedostępne: {Error}", ex.Message);
            }
        }
        return await KeywordSearchAsync(query, limit, filter, ct);
    }

    /// <summary>Wyszukiwanie bez filtra (cała skrzynka).</summary>
    public Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int limit, CancellationToken ct = default)
        => SearchAsync(query, limit, null, ct);

    private async Task<IReadOnlyList<SearchHit>> LoadAsync(IReadOnlyList<VectorHit> hits, CancellationToken ct)
    {
        var ids = hits.Select(h => h.Id).ToList();
        // Chunks are matched on VectorId, the id the vector store returned, not on the chunk's own
        // key.
        var chunks = await _db.Chunks.AsNoTracking().Where(c => ids.Contains(c.VectorId)).ToListAsync(ct);
        var msgIds = chunks.Select(c => c.MessageId).Distinct().ToList();
        var msgs = await _db.Messages.AsNoTracking().Where(m => msgIds.Contains(m.Id))
            .Select(m => new { m.Id, m.SenderName, m.Subject })
            .ToDictionaryAsync(m => m.Id, ct);

        // Results keep the vector store's ranking order and score. Hits with no matching chunk row
        // are dropped, so fewer than limit may come back. If a message row is missing, sender and
        // subject become empty strings.
        return hits.Select(h => new { H = h, C = chunks.FirstOrDefault(c => c.VectorId == h.Id) })
            .Where(x => x.C is not null)
            .Select(x => new SearchHit(
                x.C!.Id, x.C.MessageId, x.C.Title, x.C.Text,
                msgs.GetValueOrDefault(x.C.MessageId)?.SenderName ?? "",
                x.C.SourceDate, x.H.Score,
                x.C.SourceType, msgs.GetValueOrDefault(x.C.MessageId)?.Subject ?? ""))
            .ToList();
    }

    /// <summary>Prosty fallback: fragmenty zawierające (case-insensitive) któryś z wyrazów zapytania.</summary>
    private async Task<IReadOnlyList<SearchHit>> KeywordSearchAsync(string query, int limit, VectorFilter? filter, CancellationToken ct)
    {
        // Only words of at least three characters count, and at most five are kept. For example,
        // "an old invoice" gives ["old", "invoice"].
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3).Take(5).ToList();
        // A query such as "to do" has no qualifying word, so the whole trimmed query becomes the
        // single term.
        if (terms.Count == 0) terms.Add(query.Trim());

        IQueryable<DocumentChunk> q = _db.Chunks.AsNoTracking().AsQueryable();
        if (filter?.CaseId is long cid) q = q.Where(c => c.CaseId == cid);
        if (filter?.ThreadId is long tid) q = q.Where(c => c.ThreadId == tid);
        if (filter?.From is { } from) q = q.Where(c => c.SourceDate >= from);
        if (filter?.To is { } to) q = q.Where(c => c.SourceDate <= to);
        // wszystkie terminy (AND) – precyzyjniejsze; jeżeli nic nie znajdzie, spadamy do pojedynczego terminu
        foreach (var term in terms)
            q = q.Where(c => EF.Functions.Like(c.Text.ToLower(), $"%{term.ToLower()}%"));

        // Every term must appear in the text. The newest chunks by SourceDate are kept, up to
        // limit.
        var chunks = await q.OrderByDescending(c => c.SourceDate).Take(limit).ToListAsync(ct);
        // The retry runs only when more than one term was used. It searches for just the first
        // term.
        if (chunks.Count == 0 && terms.Count > 1)
        {
            var first = terms[0];
            IQueryable<DocumentChunk> fq = _db.Chunks.AsNoTracking();
            // This is a fresh query, so the filters have to be applied again here.
            if (filter?.CaseId is long fcid) fq = fq.Where(c => c.CaseId == fcid);
            if (filter?.ThreadId is long ftid) fq = fq.Where(c => c.ThreadId == ftid);
            if (filter?.From is { } ffrom) fq = fq.Where(c => c.SourceDate >= ffrom);
            if (filter?.To is { } fto) fq = fq.Where(c => c.SourceDate <= fto);
            chunks = await fq
                .Where(c => EF.Functions.Like(c.Text.ToLower(), $"%{first.ToLower()}%"))
                .OrderByDescending(c => c.SourceDate).Take(limit).ToListAsync(ct);
        }
        var msgIds = chunks.Select(c => c.MessageId).Distinct().ToList();
        var msgs = await _db.Messages.AsNoTracking().Where(m => msgIds.Contains(m.Id))
            .Select(m => new { m.Id, m.SenderName, m.Subject })
            .ToDictionaryAsync(m => m.Id, ct);

        // Keyword hits have no relevance measure, so their score is 0 and their order is
        // newest-first.
        return chunks.Select(c => new SearchHit(
            c.Id, c.MessageId, c.Title, c.Text,
            msgs.GetValueOrDefault(c.MessageId)?.SenderName ?? "",
            c.SourceDate, 0, c.SourceType,
            msgs.GetValueOrDefault(c.MessageId)?.Subject ?? "")).ToList();
    }
}
