namespace CALDEBEX.Core.Contracts;

/// <summary>Cleans CALDEBEX's own AI caches: debug logs, conversation history, temp test files.</summary>
public interface IAICacheCleaner
{
    /// <summary>Returns a preview of what would be cleaned — sizes and last-modified dates — without deleting.</summary>
    Task<CleanupPreview> PreviewAsync(CancellationToken cancellationToken = default);

    /// <summary>Cleans debug logs, conversation history, and orphan temp test files.</summary>
    Task<CleanupResult> CleanAsync(CancellationToken cancellationToken = default);
}
