using CALDEBEX.Core.Models;

namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Append-only log of (model, prompt-summary, tokens, cost) per AI call, used by the AI backend to
/// track spend without leaking prompt content.
/// </summary>
public interface IAIUsageLogStore
{
    /// <summary>
    /// Appends one entry per AI call; entries are never edited or removed, so a correction means
    /// writing a new entry.
    /// </summary>
    Task SaveEntryAsync(AIUsageLogEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Most recent <paramref name="maxCount"/> entries, newest first.</summary>
    Task<IReadOnlyList<AIUsageLogEntry>> GetEntriesAsync(int maxCount = 50, CancellationToken cancellationToken = default);
}
