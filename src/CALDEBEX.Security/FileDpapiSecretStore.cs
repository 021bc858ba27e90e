/*
 * Keeps secrets in a single indented JSON file as DPAPI-protected Base64 strings keyed by name. A
 * semaphore makes each load, change and save run one at a time within this instance. When a key is
 * missing from the file, the optional Credential Manager store is consulted, and a secret found
 * there is written into the file and returned. Saves and deletes also remove the key from that
 * store, ignoring failures. Every write goes to a temporary file that then replaces the real one.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Storage;

namespace CALDEBEX.Security;

[SupportedOSPlatform("windows")]
public sealed class FileDpapiSecretStore : ISecretStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _secretFilePath;
    private readonly CredentialManagerSecretStore? _legacySecretStore;
    /// <summary>
    /// Guards only this instance; another instance or process using the same file is not
    /// coordinated.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    public FileDpapiSecretStore(CredentialManagerSecretStore? legacySecretStore = null)
    {
        _legacySecretStore = legacySecretStore;
        _secretFilePath = CALDEBEXStoragePaths.SecretFilePath;

        Directory.CreateDirectory(Path.GetDirectoryName(_secretFilePath)!);
    }

    public async Task SaveSecretAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        await _sync.WaitAsync(cancellationToken);

        try
        {
            // A missing file starts a fresh document, while malformed JSON throws out of the
            // method with the semaphore still released by the finally.
            SecretFileDocument document = await LoadDocumentAsync(cancellationToken) ?? new SecretFileDocument();
            // Assigning by key overwrites any earlier value; keys match with the dictionary's
            // default case-sensitive comparison.
            document.Secrets[key] = DpapiHelper.ProtectString(value);
            document.UpdatedAtUtc = DateTime.UtcNow;
            await SaveDocumentAsync(document, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }

        // Runs after the file is saved and the semaphore released, so a failure or cancellation
        // here cannot undo the new file entry.
        if (_legacySecretStore is not null)
        {
            try
            {
                await _legacySecretStore.DeleteSecretAsync(key, cancellationToken);
            }
            catch
            {
            }
        }
    }

    public async Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        await _sync.WaitAsync(cancellationToken);

        try
        {
            SecretFileDocument? document = await LoadDocumentAsync(cancellationToken);

            if (document is not null &&
                document.Secrets.TryGetValue(key, out string? protectedValue))
            {
                try
                {
                    return DpapiHelper.UnprotectString(protectedValue);
                }
                catch
                {
                    // A value that exists but cannot be unprotected, such as one written by
                    // another user, returns null without consulting the legacy store.
                    return null;
                }
            }
        }
        finally
        {
            _sync.Release();
        }

        // Reached only when the file or key is absent. It runs after the release because migration
        // calls SaveSecretAsync, which waits on the same non-reentrant semaphore and would
        // otherwise block forever.
        return await MigrateFromLegacyStoreAsync(key, cancellationToken);
    }

    public async Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        await _sync.WaitAsync(cancellationToken);

        try
        {
            SecretFileDocument? document = await LoadDocumentAsync(cancellationToken);

            // A key absent from the file, or no file at all, leaves the file as it is.
            if (document is not null && document.Secrets.Remove(key))
            {
                document.UpdatedAtUtc = DateTime.UtcNow;

                // Removing the last secret deletes the file instead of writing an empty document.
                if (document.Secrets.Count == 0)
                {
                    if (File.Exists(_secretFilePath))
                    {
                        File.Delete(_secretFilePath);
                    }
                }
                else
                {
                    await SaveDocumentAsync(document, cancellationToken);
                }
            }
        }
        finally
        {
            _sync.Release();
        }

        if (_legacySecretStore is not null)
        {
            try
            {
                await _legacySecretStore.DeleteSecretAsync(key, cancellationToken);
            }
            catch
            {
            }
        }
    }

    public async Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        // A whitespace-only stored value counts as absent.
        return !string.IsNullOrWhiteSpace(await GetSecretAsync(key, cancellationToken));
    }

    private async Task<string?> MigrateFromLegacyStoreAsync(string key, CancellationToken cancellationToken)
    {
        if (_legacySecretStore is null)
        {
            return null;
        }

        try
        {
            string? legacySecret = await _legacySecretStore.GetSecretAsync(key, cancellationToken);
            // Empty or whitespace-only legacy values are not migrated.
            if (string.IsNullOrWhiteSpace(legacySecret))
            {
                return null;
            }

            // Saving also deletes the legacy entry, so the secret is moved, not copied.
            await SaveSecretAsync(key, legacySecret, cancellationToken);
            return legacySecret;
        }
        catch
        {
            // Any failure, including cancellation or a failed save, becomes null.
            return null;
        }
    }

    private async Task<SecretFileDocument?> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_secretFilePath))
        {
            return null;
        }

        await using FileStream stream = File.OpenRead(_secretFilePath);
        return await JsonSerializer.DeserializeAsync<SecretFileDocument>(stream, JsonOptions, cancellationToken);
    }

    private async Task SaveDocumentAsync(SecretFileDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_secretFilePath)!);

        // The temporary file sits beside the target, and Move with overwrite then replaces the
        // target in one step.
        string tempPath = _secretFilePath + ".tmp";
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                document,
                JsonOptions,
                cancellationToken);
        }

        File.Move(tempPath, _secretFilePath, true);
    }

    private sealed class SecretFileDocument
    {
        /// <summary>
        /// The default applies only to newly created documents; loaded documents keep their stored
        /// value.
        /// </summary>
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public Dictionary<string, string> Secrets { get; set; } = new();
    }
}
