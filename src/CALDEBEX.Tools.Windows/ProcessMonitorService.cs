using System.ComponentModel;
using System.Diagnostics;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>Lists running processes with memory and CPU, kills one by PID and changes its priority.</summary>
public sealed class ProcessMonitorService : IProcessMonitor
{
    public async Task<IReadOnlyList<ProcessInfo>> GetRunningProcessesAsync(CancellationToken cancellationToken = default) =>
        await SampleAsync(TimeSpan.FromMilliseconds(500), cancellationToken);

    public Task<bool> KillProcessAsync(int processId, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                process.Kill();
                return process.WaitForExit(5000);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return false;
            }
        }, cancellationToken);

    public Task<bool> SetProcessPriorityAsync(int processId, ProcessPriority priority, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                process.PriorityClass = priority switch
                {
                    ProcessPriority.Idle => ProcessPriorityClass.Idle,
                    ProcessPriority.BelowNormal => ProcessPriorityClass.BelowNormal,
                    ProcessPriority.AboveNormal => ProcessPriorityClass.AboveNormal,
                    ProcessPriority.High => ProcessPriorityClass.High,
                    ProcessPriority.Realtime => ProcessPriorityClass.RealTime,
                    _ => ProcessPriorityClass.Normal,
                };
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return false;
            }
        }, cancellationToken);

    /// <summary>
    /// Every process with its working set and its CPU share over <paramref name="window"/> (percent
    /// of all cores). Processes whose times can't be read show 0 CPU; ones that exit are left out.
    /// </summary>
    internal static async Task<IReadOnlyList<ProcessInfo>> SampleAsync(TimeSpan window, CancellationToken cancellationToken)
    {
        var before = new Dictionary<int, TimeSpan>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    before[process.Id] = process.TotalProcessorTime;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                }
            }
        }

        var clock = Stopwatch.StartNew();
        await Task.Delay(window, cancellationToken);
        var cpuCapacityMs = clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount;

        var result = new List<ProcessInfo>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    double cpu = 0;
                    try
                    {
                        if (before.TryGetValue(process.Id, out var start))
                        {
                            cpu = Math.Max(0, Math.Round((process.TotalProcessorTime - start).TotalMilliseconds / cpuCapacityMs * 100, 1));
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception or NotSupportedException)
                    {
                    }

                    result.Add(new ProcessInfo(process.Id, process.ProcessName, process.WorkingSet64, cpu));
                }
                catch (InvalidOperationException)
                {
                    // The process exited while it was being read.
                }
            }
        }

        return result;
    }
}
