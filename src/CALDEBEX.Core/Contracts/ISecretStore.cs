namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Stores secrets (API keys, tokens) encrypted for the current user only. Secret values must
/// never be handed to logs or UI — only the <see cref="GetSecretAsync"/> caller that needs to
/// inject them into an HTTP request header should ever see plaintext.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Overwrites any existing secret under the key; never log the value.
    /// </summary>
    Task SaveSecretAsync(string key, string value, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the key is absent; keep the plaintext only as long as it is needed.
    /// </summary>
    Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks for a secret without exposing it, for UI status indicators.
    /// </summary>
    Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default);
}
