namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Enumerates Run/RunOnce registry values and Startup-folder shortcuts, and disables
/// (removes from startup) individual ones. Explicitly does not compute a per-item "risk score",
/// the methodology not being defensible yet. Disabling is reversible and aims for a clear
/// before/after state.
/// </summary>
public interface IStartupItemsService
{
    /// <summary>
    /// Returns items from every StartupItemLocation, including Startup-folder shortcuts that cannot
    /// be disabled in place.
    /// </summary>
    Task<IReadOnlyList<StartupItemInfo>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes a Run/RunOnce registry value by its exact <see cref="StartupItemInfo.Name"/>.</summary>
    Task<bool> DisableRegistryItemAsync(StartupItemLocation location, string name, CancellationToken cancellationToken = default);

    /// <summary>Lists scheduled tasks.</summary>
    Task<IReadOnlyList<ScheduledTaskInfo>> ListScheduledTasksAsync(CancellationToken cancellationToken = default);
}
