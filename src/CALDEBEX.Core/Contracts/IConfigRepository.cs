namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Persists non-secret application configuration (UI state, update preferences) as protected,
/// per-user files on disk. Secrets must go through <see cref="ISecretStore"/> instead.
/// </summary>
public interface IConfigRepository
{
    /// <summary>
    /// Returns null when nothing is stored under the key; the key names the per-user file, so keep
    /// it stable across versions.
    /// </summary>
    Task<T?> LoadAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;
    /// <summary>
    /// Overwrites any value already saved under the same key.
    /// </summary>
    Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken = default) where T : class;
    /// <summary>
    /// Deleting a key that was never saved is expected to be harmless.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
