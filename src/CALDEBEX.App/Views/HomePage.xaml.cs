/*
 * Drives a dashboard page that samples CPU, memory, 3D GPU engine and network load once a second
 * and shows the results as text, coloured progress bars and small history graphs. It also offers
 * quick-scan, quick-clean and AI-chat buttons. Loading the page creates and primes the performance
 * counters, takes a network baseline and starts a DispatcherTimer. Each tick reads every source,
 * appends to fixed-length histories, redraws the graphs and rewrites the labels. Unloading stops
 * the timer and disposes the counters, and a later load rebuilds everything from scratch. Every
 * reader falls back to zero on failure instead of throwing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics;
using CALDEBEX.App.Services;
using CALDEBEX.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views;

public partial class HomePage : Page
{
    /// <summary>
    /// Each history list keeps at most this many samples, so at one tick per second a graph spans
    /// about the last 36 seconds.
    /// </summary>
    private const int HistoryCapacity = 36;
    /// <summary>
    /// Created anew on every load; Unloaded only stops it, and the next Loaded replaces it with a
    /// fresh timer.
    /// </summary>
    private DispatcherTimer? _statsTimer;
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _availableMemoryCounter;
    private readonly List<PerformanceCounter> _gpuCounters = new();
    private NetworkInterface? _activeNetworkInterface;
    private bool _isDisposed;
    /// <summary>
    /// Zero means the total could not be read; ReadMemorySnapshot retries the WMI query on each
    /// tick while it stays zero.
    /// </summary>
    private ulong _totalPhysicalMemoryBytes;
    /// <summary>
    /// Cumulative IPv4 byte counts and sample time from the previous network read, used to turn
    /// running totals into per-second rates.
    /// </summary>
    private long _lastBytesReceived;
    private long _lastBytesSent;
    private DateTime _lastNetworkSampleUtc = DateTime.MinValue;
    /// <summary>
    /// Parallel rolling windows: the first three hold percentages, and the Ethernet one holds
    /// combined download plus upload Mbps.
    /// </summary>
    private readonly List<double> _cpuHistory = [];
    private readonly List<double> _memoryHistory = [];
    private readonly List<double> _gpuHistory = [];
    private readonly List<double> _ethernetHistory = [];
    
    public HomePage()
    {
        InitializeComponent();
        // The page can be loaded and unloaded more than once as the user navigates, so sampling is
        // set up and torn down in these handlers rather than in the constructor.
        Loaded += HomePage_Loaded;
        Unloaded += HomePage_Unloaded;
    }
    
    private void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Cleared so that ticks work again after a previous Unloaded set the flag.
        _isDisposed = false;

        // Runs before the timer starts, so the counters are primed and the network baseline exists
        // when the first sample is taken.
        InitializePerformanceSources();

        _statsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _statsTimer.Tick += UpdateStats;
        _statsTimer.Start();
        
        // Fills the cards at once instead of leaving them blank until the first tick a second
        // later.
        UpdateStats(null, EventArgs.Empty);
    }
    
    private void HomePage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Set before stopping the timer, so a tick already queued on the dispatcher returns early
        // instead of reading disposed counters.
        _isDisposed = true;
        _statsTimer?.Stop();
        DisposePerformanceSources();
    }
    
    private void UpdateStats(object? sender, EventArgs e)
    {
        // Guards against a tick that arrives after unload.
        if (_isDisposed)
        {
            return;
        }

        // Any exception, including a missing brush resource in ApplyUsageBrushes, ends this tick
        // silently. Labels already set keep their new values and the rest keep the old ones.
        try
        {
            var cpuUsage = ReadCpuUsage();
            var memorySnapshot = ReadMemorySnapshot();
            var gpuUsage = ReadGpuUsage();
            var networkSnapshot = ReadNetworkSnapshot();
            
            // Estimate freeable space
            var freeableGb = EstimateFreeableSpace() / (1024.0 * 1024.0 * 1024.0);
            // Download and upload rates are summed into a single value for the Ethernet headline
            // and graph; the per-direction values are shown separately in the detail text below.
            var ethernetTrafficMbps = networkSnapshot.DownloadMbps + networkSnapshot.UploadMbps;

            // Histories must be updated before the graphs are rendered, or each graph would lag
            // one sample behind the labels.
            UpdatePerformanceHistory(cpuUsage, memorySnapshot.UsagePercent, gpuUsage, ethernetTrafficMbps);
            UpdatePerformanceGraphs();
            
            // Summary cards
            CpuValue.Text = $"{cpuUsage:F0}%";
            // Progress bars are capped at 100, while the text still shows the raw value.
            CpuProgress.Value = Math.Min(cpuUsage, 100);
            ApplyUsageBrushes(CpuValue, CpuProgress, cpuUsage);
            
            // Below 1 GB the value switches to whole megabytes, so 0.5 GB reads as "512 MB".
            RamValue.Text = memorySnapshot.UsedMemoryGb >= 1
                ? $"{memorySnapshot.UsedMemoryGb:F1} GB"
                : $"{memorySnapshot.UsedMemoryGb * 1024:F0} MB";
            StorageValue.Text = $"{freeableGb:F1} GB";

            // Performance panel
            PerfCpuValue.Text = $"{cpuUsage:F0}%";
            // Any language code other than "en" or "zh" falls through to the Spanish text.
            PerfCpuDetail.Text = LocalizationService.CurrentLanguage switch
            {
                "en" => "Current total load on the system processor.",
                "zh" => "Xitong chuli qi de zongti zhan yonglü.",
                _ => "Carga total actual del procesador del sistema."
            };
            PerfCpuProgress.Value = Math.Min(cpuUsage, 100);
            ApplyUsageBrushes(PerfCpuValue, PerfCpuProgress, cpuUsage);

            // A zero total means physical memory could not be read, so a placeholder and an error
            // detail are shown instead of a misleading 0.0 GB.
            PerfMemoryValue.Text = memorySnapshot.TotalGb > 0
                ? $"{memorySnapshot.UsedMemoryGb:F1} GB"
                : "--";
            PerfMemoryDetail.Text = memorySnapshot.TotalGb > 0
                ? LocalizationService.CurrentLanguage switch
                {
                    "en" => $"{memorySnapshot.UsagePercent:F0}% of {memorySnapshot.TotalGb:F1} GB in use right now.",
                    "zh" => $"Muqian shiyong {memorySnapshot.UsagePercent:F0}% / {memorySnapshot.TotalGb:F1} GB.",
                    _ => $"{memorySnapshot.UsagePercent:F0}% de {memorySnapshot.TotalGb:F1} GB usados ahora mismo."
                }
                : LocalizationService.CurrentLanguage switch
                {
                    "en" => "Could not read physical memory.",
                    "zh" => "Wufa duqu wuli neicun.",
                    _ => "No se pudo leer la memoria física del sistema."
                };
            PerfMemoryProgress.Value = Math.Min(memorySnapshot.UsagePercent, 100);
            ApplyUsageBrushes(PerfMemoryValue, PerfMemoryProgress, memorySnapshot.UsagePercent);

            PerfGpuValue.Text = $"{gpuUsage:F0}%";
            // The detail text depends on whether any 3D engine counters were created, not on the
            // value read, so a real 0% still shows the normal text.
            PerfGpuDetail.Text = _gpuCounters.Count > 0
                ? LocalizationService.CurrentLanguage switch
                {
                    "en" => "Real-time usage of the 3D graphics engine.",
                    "zh" => "3D tuxing yinqing shishi shiyong.",
                    _ => "Uso del motor gráfico 3D del sistema en tiempo real."
                }
                : LocalizationService.CurrentLanguage switch
                {
                    "en" => "GPU counter not available on this machine.",
                    "zh" => "Zheitai dianno meiyou GPU jishu qi.",
                    _ => "El contador de GPU no está disponible en este equipo."
                };
            PerfGpuProgress.Value = Math.Min(gpuUsage, 100);
            ApplyUsageBrushes(PerfGpuValue, PerfGpuProgress, gpuUsage);
            
            PerfEthernetValue.Text = FormatNetworkRate(ethernetTrafficMbps);
            // Adapter name and the download and upload rates share one line, each rate scaled by
            // FormatNetworkRate.
            PerfEthernetDetail.Text = $"{networkSnapshot.AdapterName} | ↓ {FormatNetworkRate(networkSnapshot.DownloadMbps)} | ↑ {FormatNetworkRate(networkSnapshot.UploadMbps)}";
            // UsagePercent is already capped at 100 by ReadNetworkSnapshot; the Min here keeps the
            // bar in range either way.
            PerfEthernetProgress.Value = Math.Min(networkSnapshot.UsagePercent, 100);
            ApplyUsageBrushes(PerfEthernetValue, PerfEthernetProgress, networkSnapshot.UsagePercent);
        }
        catch
        {
            // Silently fail on transient performance counter exceptions
        }
    }

    /// <summary>
    /// Adds the sizes of files directly inside the user temp folder that were last accessed more
    /// than seven days ago, then adds a fixed 500 MB. For example, two old files of 100 MB each
    /// give 700 MB. It enumerates the folder again on every tick, on the UI thread.
    /// </summary>
    private long EstimateFreeableSpace()
    {
        long total = 0;
        try 
        {
            // 1. User Temp Folder
            string tempPath = System.IO.Path.GetTempPath();
            if (System.IO.Directory.Exists(tempPath))
            {
                var files = System.IO.Directory.GetFiles(tempPath, "*", System.IO.SearchOption.TopDirectoryOnly);
                foreach(var file in files)
                {
                    // Per-file try, so one file that cannot be read is skipped without ending the
                    // scan.
                    try
                    {
                        var fi = new System.IO.FileInfo(file);
                        // LastAccessTime is local time, so it is compared with DateTime.Now rather
                        // than UtcNow.
                        if (fi.LastAccessTime < DateTime.Now.AddDays(-7)) 
                        {
                            total += fi.Length;
                        }
                    }
                    catch {}
                }
            }
            
            // Add some base known system cache
            total += 500L * 1024 * 1024; // 500MB typical baseline recoverable cache
            
        }
        catch {}
        // If the folder enumeration itself throws, control skips the 500 MB addition and the
        // result is 0.
        return total;
    }

    /// <summary>
    /// Histories are cleared first so that a reloaded page starts its graphs empty instead of
    /// continuing old data.
    /// </summary>
    private void InitializePerformanceSources()
    {
        ResetPerformanceHistory();
        InitializeCpuCounter();
        InitializeMemoryCounter();
        InitializeGpuCounters();
        InitializeNetworkBaseline();
        _totalPhysicalMemoryBytes = TryReadTotalPhysicalMemoryBytes();
    }

    /// <summary>
    /// Leaves the history lists alone; they are cleared on the next load. The network interface is
    /// only dropped, because it holds no counter to dispose.
    /// </summary>
    private void DisposePerformanceSources()
    {
        _cpuCounter?.Dispose();
        _cpuCounter = null;

        _availableMemoryCounter?.Dispose();
        _availableMemoryCounter = null;

        foreach (var counter in _gpuCounters)
        {
            counter.Dispose();
        }
        _gpuCounters.Clear();

        _activeNetworkInterface = null;
    }

    private void InitializeCpuCounter()
    {
        try
        {
            _cpuCounter?.Dispose();
            // Uses the "_Total" instance, which covers all processors, so the value is overall
            // load from 0 to 100.
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // A rate counter's first NextValue returns 0, so this priming call makes the first
            // timed read a real sample over roughly one second.
            _cpuCounter.NextValue();
        }
        catch
        {
            // A null counter makes ReadCpuUsage report 0 from then on.
            _cpuCounter = null;
        }
    }

    private void InitializeMemoryCounter()
    {
        try
        {
            _availableMemoryCounter?.Dispose();
            // Reports free memory in megabytes; ReadMemorySnapshot converts it to bytes and
            // subtracts it from the WMI total.
            _availableMemoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            _availableMemoryCounter.NextValue();
        }
        catch
        {
            _availableMemoryCounter = null;
        }
    }

    private void InitializeGpuCounters()
    {
        foreach (var counter in _gpuCounters)
        {
            counter.Dispose();
        }
        _gpuCounters.Clear();

        try
        {
            // Takes one counter per "GPU Engine" instance whose name contains "engtype_3D",
            // ignoring case, and drops duplicate names. ReadGpuUsage later sums these counters.
            var category = new PerformanceCounterCategory("GPU Engine");
            var instanceNames = category.GetInstanceNames()
                .Where(name => name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var instanceName in instanceNames)
            {
                var counter = new PerformanceCounter(
                    "GPU Engine",
                    "Utilization Percentage",
                    instanceName);
                // Added to the list before priming, so the catch below also disposes a counter
                // whose first NextValue throws.
                _gpuCounters.Add(counter);
                counter.NextValue();
            }
        }
        catch
        {
            // On any failure the list is emptied, which ReadGpuUsage and the GPU detail text both
            // treat as "no GPU counter available". The counters already made are disposed first.
            foreach (var counter in _gpuCounters)
            {
                counter.Dispose();
            }
            _gpuCounters.Clear();
        }
    }

    /// <summary>
    /// Records the chosen adapter's cumulative byte counts and the time, so the first
    /// ReadNetworkSnapshot has something to subtract from.
    /// </summary>
    private void InitializeNetworkBaseline()
    {
        try
        {
            _activeNetworkInterface = SelectPreferredNetworkInterface();
            if (_activeNetworkInterface == null)
            {
                // With no adapter the field stays null, and the next ReadNetworkSnapshot treats
                // whatever it finds as a new adapter and reports zeros for that tick.
                return;
            }

            var stats = _activeNetworkInterface.GetIPv4Statistics();
            _lastBytesReceived = stats.BytesReceived;
            _lastBytesSent = stats.BytesSent;
            _lastNetworkSampleUtc = DateTime.UtcNow;
        }
        catch
        {
            _activeNetworkInterface = null;
        }
    }

    private float ReadCpuUsage()
    {
        try
        {
            // A missing counter and a failing read both give 0.
            return _cpuCounter?.NextValue() ?? 0f;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Used memory is total physical bytes minus available bytes. For example, with 16 GiB total
    /// and 4096 MB available, used is 12 GiB and usage is 75%.
    /// </summary>
    private (double UsedMemoryGb, double TotalGb, double UsagePercent) ReadMemorySnapshot()
    {
        try
        {
            // Retries the WMI read while it has never succeeded, so a slow first query does not
            // leave the card showing "--" for good.
            if (_totalPhysicalMemoryBytes == 0)
            {
                _totalPhysicalMemoryBytes = TryReadTotalPhysicalMemoryBytes();
            }

            var totalBytes = _totalPhysicalMemoryBytes;
            // Negative counter values are clamped to zero before the megabytes are scaled to
            // bytes.
            var availableBytes = (ulong)(Math.Max(_availableMemoryCounter?.NextValue() ?? 0f, 0f) * 1024d * 1024d);
            // Guards the unsigned subtraction: if available memory is not below the total, used
            // memory is reported as 0 instead of wrapping to a huge number.
            var usedBytes = totalBytes > availableBytes ? totalBytes - availableBytes : 0UL;
            var usedGb = usedBytes / (1024d * 1024d * 1024d);
            var totalGb = totalBytes / (1024d * 1024d * 1024d);
            var usagePercent = totalBytes > 0 ? (usedBytes * 100d) / totalBytes : 0;

            return (usedGb, totalGb, usagePercent);
        }
        catch
        {
            return (0, 0, 0);
        }
    }

    /// <summary>
    /// Win32_OperatingSystem reports TotalVisibleMemorySize in kilobytes, hence the multiplication
    /// by 1024. The value is accepted either as a boxed ulong or as text that parses as one. The
    /// first usable row wins, and any failure or missing value yields 0.
    /// </summary>
    private static ulong TryReadTotalPhysicalMemoryBytes()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementObject item in searcher.Get())
            {
                if (item["TotalVisibleMemorySize"] is ulong totalKb)
                {
                    return totalKb * 1024UL;
                }

                if (ulong.TryParse(item["TotalVisibleMemorySize"]?.ToString(), out var fallbackTotalKb))
                {
                    return fallbackTotalKb * 1024UL;
                }
            }
        }
        catch
        {
        }

        return 0UL;
    }

    /// <summary>
    /// Sums all 3D engine counters and clamps the total to 0–100. For example, instances at 30 and
    /// 45 give 75, while 70 and 50 give 100. A counter that throws adds nothing for that tick.
    /// </summary>
    private double ReadGpuUsage()
    {
        if (_gpuCounters.Count == 0)
        {
            return 0;
        }

        var total = 0.0;
        foreach (var counter in _gpuCounters)
        {
            try
            {
                total += counter.NextValue();
            }
            catch
            {
            }
        }

        return Math.Clamp(total, 0, 100);
    }

    /// <summary>
    /// Picks the preferred adapter again on every tick. When the choice differs from the last one,
    /// it rebases the counters and reports zeros for that tick. Otherwise it converts the byte
    /// deltas since the last tick into megabit rates and a link-usage percentage.
    /// </summary>
    private (double DownloadMbps, double UploadMbps, double UsagePercent, string AdapterName) ReadNetworkSnapshot()
    {
        try
        {
            var networkInterface = SelectPreferredNetworkInterface();
            if (networkInterface == null)
            {
                _activeNetworkInterface = null;
                return (0, 0, 0, "Sin interfaz activa");
            }

            var adapterName = GetCompactAdapterName(networkInterface);
            var stats = networkInterface.GetIPv4Statistics();
            var now = DateTime.UtcNow;

            // Comparing by Id, rather than by object, detects a real adapter switch even though
            // each call returns new NetworkInterface objects.
            if (_activeNetworkInterface == null || _activeNetworkInterface.Id != networkInterface.Id)
            {
                _activeNetworkInterface = networkInterface;
                _lastBytesReceived = stats.BytesReceived;
                _lastBytesSent = stats.BytesSent;
                _lastNetworkSampleUtc = now;
                return (0, 0, 0, adapterName);
            }

            // Elapsed time has a floor of half a second, so an extra read right after a tick, such
            // as the refresh after a quick clean, cannot divide by a tiny interval and report a
            // spike.
            var elapsedSeconds = Math.Max((now - _lastNetworkSampleUtc).TotalSeconds, 0.5);
            // Deltas that would be negative, for example after the adapter's counters reset, are
            // treated as no traffic.
            var deltaReceived = Math.Max(0L, stats.BytesReceived - _lastBytesReceived);
            var deltaSent = Math.Max(0L, stats.BytesSent - _lastBytesSent);

            _lastBytesReceived = stats.BytesReceived;
            _lastBytesSent = stats.BytesSent;
            _lastNetworkSampleUtc = now;

            // Bytes are converted to megabits per second; 1,250,000 bytes received over 1 second
            // gives 10 Mbps.
            var downloadMbps = (deltaReceived * 8d) / 1_000_000d / elapsedSeconds;
            var uploadMbps = (deltaSent * 8d) / 1_000_000d / elapsedSeconds;
            var totalBitsPerSecond = ((deltaReceived + deltaSent) * 8d) / elapsedSeconds;
            // Speed is in bits per second, so 10 Mbps of traffic on a 1 Gbps link is 1%. When no
            // speed is reported, combined Mbps is used as the percentage, capped at 100.
            var usagePercent = networkInterface.Speed > 0
                ? Math.Min((totalBitsPerSecond / networkInterface.Speed) * 100d, 100d)
                : Math.Min((downloadMbps + uploadMbps), 100d);

            return (downloadMbps, uploadMbps, usagePercent, adapterName);
        }
        catch
        {
            return (0, 0, 0, "Sin tráfico disponible");
        }
    }

    /// <summary>
    /// Keeps adapters that are up and are neither loopback nor tunnel. Ethernet types sort first
    /// (true before false when descending), then the highest reported speed. Returns null when none
    /// qualify.
    /// </summary>
    private static NetworkInterface? SelectPreferredNetworkInterface()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface =>
                networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .ToList()
            .OrderByDescending(IsEthernetLike)
            .ThenByDescending(networkInterface => networkInterface.Speed)
            .FirstOrDefault();
    }

    private static bool IsEthernetLike(NetworkInterface networkInterface)
    {
        return networkInterface.NetworkInterfaceType is
            NetworkInterfaceType.Ethernet or
            NetworkInterfaceType.Ethernet3Megabit or
            NetworkInterfaceType.FastEthernetT or
            NetworkInterfaceType.FastEthernetFx or
            NetworkInterfaceType.GigabitEthernet;
    }

    /// <summary>
    /// Uses the adapter name, falls back to its description, and then to "Ethernet". Anything
    /// longer than 28 characters is cut to 28 and followed by "...".
    /// </summary>
    private static string GetCompactAdapterName(NetworkInterface networkInterface)
    {
        var name = string.IsNullOrWhiteSpace(networkInterface.Name)
            ? networkInterface.Description
            : networkInterface.Name;

        if (string.IsNullOrWhiteSpace(name))
        {
            return "Ethernet";
        }

        return name.Length <= 28 ? name : $"{name[..28]}...";
    }

    /// <summary>
    /// Chooses the unit by size: 1500 gives "1.5 Gbps", 12.34 gives "12.3 Mbps" and 0.25 gives "250
    /// Kbps".
    /// </summary>
    private static string FormatNetworkRate(double megabitsPerSecond)
    {
        if (megabitsPerSecond >= 1000)
        {
            return $"{megabitsPerSecond / 1000:F1} Gbps";
        }

        if (megabitsPerSecond >= 1)
        {
            return $"{megabitsPerSecond:F1} Mbps";
        }

        return $"{megabitsPerSecond * 1000:F0} Kbps";
    }

    private void ResetPerformanceHistory()
    {
        _cpuHistory.Clear();
        _memoryHistory.Clear();
        _gpuHistory.Clear();
        _ethernetHistory.Clear();
    }

    private void UpdatePerformanceHistory(double cpuUsage, double memoryUsage, double gpuUsage, double ethernetTrafficMbps)
    {
        AppendHistoryValue(_cpuHistory, cpuUsage);
        AppendHistoryValue(_memoryHistory, memoryUsage);
        AppendHistoryValue(_gpuHistory, gpuUsage);
        AppendHistoryValue(_ethernetHistory, ethernetTrafficMbps);
    }

    private void UpdatePerformanceGraphs()
    {
        RenderMetricGraph(PerfCpuLine, PerfCpuArea, _cpuHistory);
        RenderMetricGraph(PerfMemoryLine, PerfMemoryArea, _memoryHistory);
        RenderMetricGraph(PerfGpuLine, PerfGpuArea, _gpuHistory);
        RenderMetricGraph(PerfEthernetLine, PerfEthernetArea, _ethernetHistory, scaleToRecentMax: true);
    }

    /// <summary>
    /// NaN, infinities and negatives are stored as 0, so graph scaling never sees a non-finite
    /// value. Once the list exceeds HistoryCapacity, the oldest sample is removed, keeping at most
    /// 36.
    /// </summary>
    private static void AppendHistoryValue(List<double> history, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            value = 0;
        }

        history.Add(Math.Max(0, value));
        if (history.Count > HistoryCapacity)
        {
            history.RemoveAt(0);
        }
    }

    /// <summary>
    /// The area polygon is built from the same points as the line, so the fill always sits exactly
    /// under the stroke.
    /// </summary>
    private static void RenderMetricGraph(Polyline line, Polygon area, IReadOnlyList<double> history, bool scaleToRecentMax = false)
    {
        var linePoints = BuildGraphLinePoints(history, scaleToRecentMax);
        line.Points = linePoints;
        area.Points = BuildGraphAreaPoints(linePoints);
    }

    /// <summary>
    /// Maps samples into a 100-wide, 52-high box with y pointing down, so 0 sits on the bottom edge
    /// (y = 52) and the scale maximum on the top (y = 0). For example, 50% on a 100 scale gives y =
    /// 26. With no samples it returns a flat line along the bottom.
    /// </summary>
    private static PointCollection BuildGraphLinePoints(IReadOnlyList<double> history, bool scaleToRecentMax)
    {
        if (history.Count == 0)
        {
            return new PointCollection
            {
                new Point(0, 52),
                new Point(100, 52)
            };
        }

        // The Ethernet graph scales to the largest value in its window, with a floor of 0.2 Mbps,
        // so near-idle noise is not stretched to full height. The percentage graphs use a fixed
        // 100.
        var scaleMax = scaleToRecentMax
            ? Math.Max(history.Max(), 0.2)
            : 100d;

        // A single sample cannot use the spacing formula below, which divides by Count - 1, so it
        // is drawn as a flat line across the full width.
        if (history.Count == 1)
        {
            var flatY = 52d - Math.Clamp(history[0] / scaleMax, 0d, 1d) * 52d;
            return new PointCollection
            {
                new Point(0, flatY),
                new Point(100, flatY)
            };
        }

        var points = new PointCollection(history.Count);
        for (var index = 0; index < history.Count; index++)
        {
            // Spreads samples evenly from 0 to 100. With 36 samples, each step is 100/35, about
            // 2.86.
            var x = (index * 100d) / (history.Count - 1d);
            var normalized = Math.Clamp(history[index] / scaleMax, 0d, 1d);
            var y = 52d - (normalized * 52d);
            points.Add(new Point(x, y));
        }

        return points;
    }

    /// <summary>
    /// Closes the fill by dropping vertical edges to the baseline at the first and last x, so the
    /// polygon is bottom-left, the line points, then bottom-right.
    /// </summary>
    private static PointCollection BuildGraphAreaPoints(PointCollection linePoints)
    {
        if (linePoints.Count == 0)
        {
            return new PointCollection
            {
                new Point(0, 52),
                new Point(100, 52),
                new Point(100, 52)
            };
        }

        var areaPoints = new PointCollection(linePoints.Count + 2);
        areaPoints.Add(new Point(linePoints[0].X, 52));
        foreach (var point in linePoints)
        {
            areaPoints.Add(point);
        }
        areaPoints.Add(new Point(linePoints[^1].X, 52));

        return areaPoints;
    }
    
    /// <summary>
    /// Above 80 uses the error brush and above 50 the warning brush, so exactly 80 is a warning and
    /// exactly 50 is normal. Below that, the text and bar get different normal brushes.
    /// FindResource throws if a key is missing.
    /// </summary>
    private void ApplyUsageBrushes(TextBlock valueTextBlock, ProgressBar progressBar, double usage)
    {
        if (usage > 80)
        {
            valueTextBlock.Foreground = (Brush)FindResource("ErrorBrush");
            progressBar.Foreground = (Brush)FindResource("ErrorBrush");
        }
        else if (usage > 50)
        {
            valueTextBlock.Foreground = (Brush)FindResource("WarningBrush");
            progressBar.Foreground = (Brush)FindResource("WarningBrush");
        }
        else
        {
            valueTextBlock.Foreground = (Brush)FindResource("PrimaryTextBrush");
            progressBar.Foreground = (Brush)FindResource("AccentBrush");
        }
    }
    
    /// <summary>
    /// Hides each card and shrinks it to 90%, then starts the "CardEntrance" storyboard after a
    /// delay of 100 ms times the card's index in its parent Grid. The card at index 2 therefore
    /// starts at 200 ms. A card that is not a Border directly inside a Grid is left untouched.
    /// </summary>
    private void StatCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border card)
        {
            return;
        }

        if (card.Parent is not Grid parentGrid)
        {
            return;
        }

        var childIndex = parentGrid.Children.IndexOf(card);
        
        // Stagger the animation based on the parent grid index
        card.Opacity = 0;
        card.RenderTransform = new ScaleTransform(0.9, 0.9);
        
        var delay = TimeSpan.FromMilliseconds(childIndex * 100);
        
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (s, args) =>
        {
            // Stopped on the first tick so the storyboard runs once, not every interval.
            timer.Stop();
            var storyboard = (Storyboard)FindResource("CardEntrance");
            storyboard.Begin(card);
        };
        timer.Start();
    }
    
    /// <summary>
    /// Plays the press animation, then scans the user profile through the resolved IThreatScanner
    /// inside OperationRunner. The outcome is reported as cancelled, threat count or no threats. A
    /// null result ends silently, and any exception is shown in an error box.
    /// </summary>
    private async void QuickScan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        await AnimateButtonClickAsync(button);

        try
        {
            // GetService returns null when the scanner is not registered, which is handled with a
            // message instead of an exception.
            var scanner = App.ServiceProvider.GetService<IThreatScanner>();
            if (scanner == null)
            {
                MessageBox.Show(LocalizationService.T("msg.av.unavailable"), LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var operation = await OperationRunner.RunAsync(
                OperationRunner.ResolveOwner(this),
                LocalizationService.T("msg.scan.quick"),
                LocalizationService.CurrentLanguage switch
                {
                    "en" => "CALDEBEX is scanning critical system areas and applying detection heuristics.",
                    "zh" => "CALDEBEX zhengzai saomiao guanjian xitong quyu bing yingyong jiance qifashi.",
                    _ => "CALDEBEX está analizando áreas críticas del sistema y aplicando heurísticas de detección."
                },
                async progress =>
                {
                    var targetPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                    // The scan runs under Task.Run with the token supplied by RunTrackedAsync. The
                    // status steps passed alongside it carry the labels and numbers that the
                    // runner works with.
                    return await progress.RunTrackedAsync(
                        ct => Task.Run(async () => await scanner.ScanAsync(targetPath, ct), ct),
                        new OperationStatusStep("Preparando motor de análisis", 10),
                        new OperationStatusStep("Revisando rutas críticas del usuario", 35),
                        new OperationStatusStep("Aplicando heurísticas de amenazas", 70),
                        new OperationStatusStep("Compilando resultados del escaneo", 92));
                });

            if (operation.WasCancelled)
            {
                MessageBox.Show(LocalizationService.T("msg.scan.cancelled"), LocalizationService.T("msg.info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = operation.Value;
            if (result == null)
            {
                return;
            }

            if (result.ThreatsFound)
            {
                MessageBox.Show($"{result.Threats.Count} -> {LocalizationService.T("msg.warning")}", LocalizationService.T("msg.scan.quick"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(LocalizationService.T("av.status.noThreats"), LocalizationService.T("msg.scan.quick"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlike QuickScan, this continues even when the sender is not a Button, just without the
    /// press animation. It runs temp cleanup and then cache cleanup, merges both results, reports
    /// the freed size and refreshes the stats.
    /// </summary>
    private async void QuickClean_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            await AnimateButtonClickAsync(button);
        }

        try
        {
            var optimizer = App.ServiceProvider.GetService<ISystemOptimizer>();
            if (optimizer == null)
            {
                MessageBox.Show(LocalizationService.T("msg.opt.unavailable"), LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var operation = await OperationRunner.RunAsync(
                OperationRunner.ResolveOwner(this),
                "Limpieza rápida",
                "CALDEBEX está liberando espacio temporal y limpiando cachés sin bloquear la aplicación.",
                async progress =>
                {
                    await progress.ReportAsync("Preparando la limpieza rápida", 8);
                    await progress.DelayAsync(TimeSpan.FromMilliseconds(250));

                    // The two cleanups are awaited one after the other, so cache cleaning starts
                    // only once temp cleaning has finished.
                    var tempResult = await progress.RunTrackedAsync(
                        ct => Task.Run(async () => await optimizer.CleanTempFilesAsync(ct), ct),
                        new OperationStatusStep("Buscando archivos temporales antiguos", 28),
                        new OperationStatusStep("Eliminando temporales prescindibles", 48));

                    var cacheResult = await progress.RunTrackedAsync(
                        ct => Task.Run(async () => await optimizer.CleanCacheAsync(ct), ct),
                        new OperationStatusStep("Analizando cachés del sistema", 68),
                        new OperationStatusStep("Liberando espacio de cachés", 88));

                    // Bytes and item counts from both passes are summed into a single result for
                    // the summary dialog.
                    return new OptimizationResult(
                        tempResult.BytesFreed + cacheResult.BytesFreed,
                        tempResult.ItemsDeleted + cacheResult.ItemsDeleted,
                        new[] { "Limpieza de temporales", "Limpieza de caché" });
                });

            if (operation.WasCancelled)
            {
                MessageBox.Show(LocalizationService.T("msg.clean.cancelled"), LocalizationService.T("msg.info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = operation.Value;
            if (result == null)
            {
                return;
            }

            // BytesFreed is divided by 1024 × 1024 and formatted with no decimals, so the dialog
            // shows whole megabytes.
            MessageBox.Show(
                $"{result.BytesFreed / (1024 * 1024):N0} MB · {result.ItemsCleaned}",
                LocalizationService.T("home.btn.quickClean"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Runs one sample straight away, so the cards reflect the cleanup without waiting for
            // the next tick.
            UpdateStats(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LocalizationService.T("msg.error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AIOptimize_Click(object sender, RoutedEventArgs e)
    {
        // AI Auto-Optimize: navigate to AI chat page
        if (NavigationService != null)
        {
            // Only navigates when the page is hosted somewhere that supplies a NavigationService;
            // otherwise the click does nothing.
            NavigationService.Navigate(new Uri("Views/ChatAIPage.xaml", UriKind.Relative));
        }
    }
    
    /// <summary>
    /// Shrinks the button to 95% around its centre for 100 ms, then resets it to the identity
    /// transform. Callers await it before their real work, so the press is visible before any
    /// dialog opens.
    /// </summary>
    private static async Task AnimateButtonClickAsync(Button button)
    {
        var transform = new ScaleTransform(0.95, 0.95);
        button.RenderTransform = transform;
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        
        await Task.Delay(100);
        button.RenderTransform = Transform.Identity;
    }
}
