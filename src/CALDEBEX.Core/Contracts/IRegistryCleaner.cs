namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Detects and removes obsolete per-user uninstall-entry registry issues.
/// <para>
/// Like the file-system scanners' Clean methods, <see cref="CleanAsync"/> removes whatever the
/// given issues' keys currently point at; <see cref="RegistrySafety.IsCleanable"/> re-checks each
/// key against the hardcoded allowlist at the actual deletion point regardless of how the issues
/// were obtained.
/// </para>
/// </summary>
public interface IRegistryCleaner
{
    /// <summary>Enumerates <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall</c> subkeys whose <c>InstallLocation</c> no longer exists on disk. Read-only — never modifies the registry. Throws <see cref="UnauthorizedAccessException"/> if HKCU can't be read at all.</summary>
    Task<IReadOnlyList<RegistryIssue>> AnalyzeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the registry subkeys <paramref name="issues"/> refer to and returns how many were
    /// actually removed. Refuses anything <see cref="RegistrySafety.IsCleanable"/> judges not in
    /// the app-specific uninstall allowlist. Throws <see cref="UnauthorizedAccessException"/> if the
    /// current user lacks permission to delete a target registry subkey.
    /// </summary>
    Task<int> CleanAsync(IReadOnlyList<RegistryIssue> issues, CancellationToken cancellationToken = default);
}
