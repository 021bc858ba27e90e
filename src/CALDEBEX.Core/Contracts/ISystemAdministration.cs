namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Provides Windows service management operations.
/// </summary>
public interface IServiceManager
{
    /// <summary>
    /// Returns only services currently running; ListAllServicesAsync covers every service
    /// regardless of state.
    /// </summary>
    Task<IReadOnlyList<WindowsServiceInfo>> ListRunningServicesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<WindowsServiceInfo>> ListAllServicesAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable result, so a service name with no match can yield null rather than an exception.
    /// </summary>
    Task<WindowsServiceInfo?> GetServiceStatusAsync(string serviceName, CancellationToken ct = default);
    Task<bool> StartServiceAsync(string serviceName, CancellationToken ct = default);
    Task<bool> StopServiceAsync(string serviceName, CancellationToken ct = default);
    Task<bool> RestartServiceAsync(string serviceName, CancellationToken ct = default);
}

/// <summary>
/// Provides startup item and scheduled task management operations.
/// </summary>
public interface IStartupManager
{
    Task<IReadOnlyList<StartupItemInfo>> ListStartupItemsAsync(CancellationToken ct = default);
    /// <summary>
    /// A null filter is the default and is taken to mean no filtering.
    /// </summary>
    Task<IReadOnlyList<ScheduledTaskInfo>> ListScheduledTasksAsync(string? filter = null, CancellationToken ct = default);
    /// <summary>
    /// The enable flag sets the target state directly, so calling twice with the same value is not
    /// a flip.
    /// </summary>
    Task<bool> ToggleStartupItemAsync(string name, bool enable, CancellationToken ct = default);
    Task<bool> ToggleScheduledTaskAsync(string taskName, bool enable, CancellationToken ct = default);
}

/// <summary>
/// Provides system health monitoring (CPU, memory, uptime).
/// </summary>
public interface ISystemHealthMonitor
{
    Task<SystemHealthSnapshot> GetSnapshotAsync(CancellationToken ct = default);
    /// <summary>
    /// Synchronous counterpart of GetSnapshotAsync, taking no cancellation token.
    /// </summary>
    SystemHealthSnapshot GetSnapshot();
}

/// <summary>
/// Provides disk space monitoring across all drives.
/// </summary>
public interface IDiskMonitor
{
    IReadOnlyList<DiskSpaceInfo> GetAllDrives();
}
