namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Snapshot of system health — disk, CPU, RAM, temperatures, battery, top processes. Every probe
/// is best-effort and independent: failures degrade to a clear note in that field rather than
/// throwing, since Windows exposes these through several different APIs with uneven availability.
/// </summary>
public interface ISystemHealthService
{
    /// <summary>Point-in-time sample across CPU/RAM/disks — takes ~1s for a CPU reading.</summary>
    Task<SystemHealthSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>Free space per fixed drive; faster than a full <see cref="GetSnapshotAsync"/> when only storage is needed.</summary>
    Task<IReadOnlyList<DiskSpaceInfo>> GetDiskSpaceAsync(CancellationToken cancellationToken = default);

    /// <summary>Per-physical-disk health via Get-PhysicalDisk / Get-StorageReliabilityCounter; ReliabilityCounterAvailable=false where the storage subsystem doesn't expose it (NVMe often doesn't) — that's what HealthStatus/OperationalStatus are for in that case.</summary>
    Task<IReadOnlyList<DiskHealthInfo>> GetDiskHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads thermal zones via WMI MSAcpi_ThermalZoneTemperature — best-effort: most consumer
    /// hardware doesn't expose this to the OS at all, and an empty result is common and expected,
    /// not an error. The WMI class reports in tenths of a Kelvin, converted to Celsius here.
    /// </summary>
    Task<IReadOnlyList<TemperatureReading>> GetTemperaturesAsync(CancellationToken cancellationToken = default);

    /// <summary>Battery charge percentage and charging flag. Returns a not-present result (not an exception) on desktops with no battery.</summary>
    Task<BatteryInfo> GetBatteryAsync(CancellationToken cancellationToken = default);

    /// <summary><c>powercfg /batteryreport /xml</c> — a system-wide report of battery health, design vs full-charge capacity and cycle-count history, saved under <c>&lt;AppData&gt;\CALDEBEX\reports\</c>.</summary>
    Task<string> GenerateBatteryReportAsync(CancellationToken cancellationToken = default);

    /// <summary>Highest-CPU processes, descending, capped at <paramref name="top"/>.</summary>
    Task<IReadOnlyList<ProcessUsageInfo>> GetTopCpuProcessesAsync(int top, CancellationToken cancellationToken = default);

    /// <summary>Highest working-set processes, descending, capped at <paramref name="top"/>.</summary>
    Task<IReadOnlyList<ProcessUsageInfo>> GetTopRamProcessesAsync(int top, CancellationToken cancellationToken = default);
}
