namespace CALDEBEX.Core.Contracts;

// ── Windows Services ───────────────────────────────────────────

/// <summary>
/// Represents information about a Windows service.
/// </summary>
public record WindowsServiceInfo(
    string Name,
    string DisplayName,
    string Status,
    string StartMode,
    bool CanStop);

// ── Startup Items & Scheduled Tasks ────────────────────────────

/// <summary>
/// Represents a system startup entry.
/// </summary>
public record StartupItemInfo(
    StartupItemLocation Location,
    string Name,
    string Command,
    bool Enabled);

/// <summary>
/// Represents information about a scheduled task.
/// </summary>
public record ScheduledTaskInfo(
    string Name,
    string Path,
    string State,
    string? NextRunTime,
    string? LastRunTime);

// ── System Health ──────────────────────────────────────────────

/// <summary>
/// A snapshot of current system health metrics.
/// </summary>
public record SystemHealthSnapshot(
    double CpuUsagePercent,
    long TotalMemoryBytes,
    long AvailableMemoryBytes,
    double MemoryUsagePercent,
    TimeSpan Uptime,
    string OsVersion,
    string MachineName,
    int ProcessorCount);

// ── Disk Space ─────────────────────────────────────────────────

/// <summary>
/// Represents disk drive information.
/// </summary>
public record DiskSpaceInfo(
    string Drive,
    string VolumeLabel,
    long TotalBytes,
    long FreeBytes,
    double UsagePercent,
    string DriveType);
