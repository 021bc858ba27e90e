/*
 * Keeps a capped AI usage log as one document stored under a fixed key in the config repository. A
 * save replaces any entry with the same Id or adds the new one, then sorts newest first and trims
 * to 200 entries. A read returns the newest entries up to a requested count. The semaphore
 * serializes the load-modify-save sequence within this instance.
 */
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Models;

namespace CALDEBEX.Security;

public sealed class JsonAIUsageLogStore : IAIUsageLogStore
{
    private const string StorageKey = "ai_usage_log";
    private const int MaxStoredEntries = 200;

    private readonly IConfigRepository _configRepository;
    private readonly SemaphoreSlim _sync = new(1, 1);

    public JsonAIUsageLogStore(IConfigRepository configRepository)
    {
        _configRepository = configRepository;
    }

    public async Task SaveEntryAsync(
        AIUsageLogEntry entry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await _sync.WaitAsync(cancellationToken);

        try
        {
            AIUsageLogDocument document =
                await _configRepository.LoadAsync<AIUsageLogDocument>(StorageKey, cancellationToken)
                ?? new AIUsageLogDocument();

            int existingIndex = document.Entries.FindIndex(existing => existing.Id == entry.Id);
            if (existingIndex >= 0)
            {
                // Replacing in place keeps one entry per Id.
                document.Entries[existingIndex] = entry;
            }
            else
            {
                document.Entries.Insert(0, entry);
            }

            // The trim keeps the 200 newest by RequestedAtUtc, so a new entry older than all 200
            // stored ones is dropped at once.
            document.Entries = document.Entries
                .OrderByDescending(item => item.RequestedAtUtc)
                .Take(MaxStoredEntries)
                .ToList();

            await _configRepository.SaveAsync(StorageKey, document, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<IReadOnlyList<AIUsageLogEntry>> GetEntriesAsync(
        int maxCount = 50,
        CancellationToken cancellationToken = default)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            // Counts of zero or below are raised to 1, so a non-empty log always returns at least
            // one entry.
            int safeCount = Math.Max(1, maxCount);
            AIUsageLogDocument? document =
                await _configRepository.LoadAsync<AIUsageLogDocument>(StorageKey, cancellationToken);

            // No stored document yields an empty list.
            return document?.Entries
                .OrderByDescending(item => item.RequestedAtUtc)
                .Take(safeCount)
                .ToList()
                   ?? new List<AIUsageLogEntry>();
        }
        finally
        {
            _sync.Release();
        }
    }
}
