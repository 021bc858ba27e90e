using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Storage;

namespace CALDEBEX.Tools.Windows;

/// <summary>
/// CPU, memory, disks, temperatures, battery and top processes. The WMI probes are Windows-only
/// and give an empty or not-present result instead of throwing.
/// </summary>
public sealed class SystemHealthService : ISystemHealthService
{
    public async Task<SystemHealthSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var cpu = OperatingSystem.IsWindows()
            ? await WindowsCpuUsageAsync(cancellationToken)
            : Math.Min(100, (await ProcessMonitorService.SampleAsync(TimeSpan.FromSeconds(1), cancellationToken)).Sum(p => p.CpuUsage));

        long total, available;
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            GlobalMemoryStatusEx(ref status);
            (total, available) = ((long)status.ullTotalPhys, (long)status.ullAvailPhys);
        }
        else
        {
            var gc = GC.GetGCMemoryInfo();
            (total, available) = (gc.TotalAvailableMemoryBytes, gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes);
        }

        return new SystemHealthSnapshot(
            Math.Round(cpu, 1),
            total,
            available,
            total > 0 ? Math.Round(100.0 * (total - available) / total, 1) : 0,
            TimeSpan.FromMilliseconds(Environment.TickCount64),
            RuntimeInformation.OSDescription,
            Environment.MachineName,
            Environment.ProcessorCount);
    }

    public Task<IReadOnlyList<DiskSpaceInfo>> GetDiskSpaceAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<DiskSpaceInfo>>(() => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new DiskSpaceInfo(
                d.Name,
                d.VolumeLabel,
                d.TotalSize,
                d.TotalFreeSpace,
                d.TotalSize > 0 ? Math.Round(100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize, 1) : 0,
                d.DriveType.ToString()))
            .ToList(), cancellationToken);

    /// <summary>Win32_DiskDrive for model and status; MSStorageDriver_FailurePredictStatus (SMART, needs admin) for the failure verdict.</summary>
    public Task<IReadOnlyList<DiskHealthInfo>> GetDiskHealthAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => OperatingSystem.IsWindows() ? ReadDiskHealth() : [], cancellationToken);

    /// <summary>MSAcpi_ThermalZoneTemperature reports tenths of a Kelvin; converted to Celsius.</summary>
    public Task<IReadOnlyList<TemperatureReading>> GetTemperaturesAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => OperatingSystem.IsWindows() ? ReadTemperatures() : [], cancellationToken);

    public Task<BatteryInfo> GetBatteryAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var none = new BatteryInfo(0, false, null, "No se detectó batería");
            if (!OperatingSystem.IsWindows())
            {
                return none;
            }

            try
            {
                var battery = Query(@"root\CIMV2", "SELECT EstimatedChargeRemaining, BatteryStatus, EstimatedRunTime, Status FROM Win32_Battery").FirstOrDefault();
                if (battery is null)
                {
                    return none;
                }

                // BatteryStatus 6-9 are the charging states; EstimatedRunTime 71582788 means "on AC".
                var status = Convert.ToInt32(battery["BatteryStatus"] ?? 0);
                var minutes = battery["EstimatedRunTime"] is { } run ? Convert.ToInt64(run) : 0;
                return new BatteryInfo(
                    Convert.ToDouble(battery["EstimatedChargeRemaining"] ?? 0),
                    status is >= 6 and <= 9,
                    minutes is > 0 and < 71582788 ? TimeSpan.FromMinutes(minutes) : null,
                    battery["Status"]?.ToString());
            }
            catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
            {
                return none;
            }
        }, cancellationToken);

    /// <summary>Runs <c>powercfg /batteryreport /xml</c> into LocalAppData\CALDEBEX\reports and returns the report's path.</summary>
    [SupportedOSPlatform("windows")]
    public async Task<string> GenerateBatteryReportAsync(CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(CALDEBEXStoragePaths.LegacyLocalAppDataDirectory, "reports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"battery-report-{DateTime.Now:yyyyMMdd-HHmmss}.xml");
        var (exitCode, output) = await ProcessRunner.RunAsync("powercfg", $"/batteryreport /xml /output \"{path}\"", cancellationToken);
        if (exitCode != 0 || !File.Exists(path))
        {
            throw new InvalidOperationException($"powercfg no pudo generar el informe de batería (código {exitCode}): {output.Trim()}");
        }

        return path;
    }

    public async Task<IReadOnlyList<ProcessUsageInfo>> GetTopCpuProcessesAsync(int top, CancellationToken cancellationToken = default) =>
        (await ProcessMonitorService.SampleAsync(TimeSpan.FromSeconds(1), cancellationToken))
            .OrderByDescending(p => p.CpuUsage)
            .Take(top)
            .Select(p => new ProcessUsageInfo(p.Id, p.Name, p.CpuUsage, p.MemoryBytes))
            .ToList();

    public async Task<IReadOnlyList<ProcessUsageInfo>> GetTopRamProcessesAsync(int top, CancellationToken cancellationToken = default) =>
        (await ProcessMonitorService.SampleAsync(TimeSpan.FromMilliseconds(500), cancellationToken))
            .OrderByDescending(p => p.MemoryBytes)
            .Take(top)
            .Select(p => new ProcessUsageInfo(p.Id, p.Name, p.CpuUsage, p.MemoryBytes))
            .ToList();

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<DiskHealthInfo> ReadDiskHealth()
    {
        try
        {
            var predictions = Query(@"root\WMI", "SELECT InstanceName, PredictFailure, Reason FROM MSStorageDriver_FailurePredictStatus")
                .Select(o => (Instance: o["InstanceName"]?.ToString() ?? "", Predict: o["PredictFailure"] is true, Reason: o["Reason"]?.ToString()))
                .ToList();
            return Query(@"root\CIMV2", "SELECT Model, Status, PNPDeviceID FROM Win32_DiskDrive")
                .Select(o =>
                {
                    // The SMART instance name is the drive's PNP device id plus a suffix.
                    var pnp = o["PNPDeviceID"]?.ToString() ?? "";
                    var smart = predictions.FirstOrDefault(p => pnp.Length > 0 && p.Instance.StartsWith(pnp, StringComparison.OrdinalIgnoreCase));
                    return new DiskHealthInfo(o["Model"]?.ToString(), o["Status"]?.ToString(), smart.Predict, smart.Reason);
                })
                .ToList();
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<TemperatureReading> ReadTemperatures()
    {
        try
        {
            return Query(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")
                .Select(o => new TemperatureReading(o["InstanceName"]?.ToString(), Math.Round(Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15, 1)))
                .ToList();
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<ManagementBaseObject> Query(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>Share of non-idle time across all cores over one second, from GetSystemTimes.</summary>
    [SupportedOSPlatform("windows")]
    private static async Task<double> WindowsCpuUsageAsync(CancellationToken cancellationToken)
    {
        GetSystemTimes(out var idle1, out var kernel1, out var user1);
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        GetSystemTimes(out var idle2, out var kernel2, out var user2);
        // Kernel time includes idle time.
        double total = (kernel2 - kernel1) + (user2 - user1);
        return total > 0 ? Math.Clamp(100.0 * (total - (idle2 - idle1)) / total, 0, 100) : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);
}
