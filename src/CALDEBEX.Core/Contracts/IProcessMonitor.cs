namespace CALDEBEX.Core.Contracts;

/// <summary>Enumerates running processes and kills/re-prioritizes one by PID — the process-control backend for the dashboard.</summary>
public interface IProcessMonitor
{
    /// <summary>
    /// A process can exit between listing and acting, so a PID from this list may be stale.
    /// </summary>
    Task<IReadOnlyList<ProcessInfo>> GetRunningProcessesAsync(CancellationToken cancellationToken = default);
    Task<bool> KillProcessAsync(int processId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Realtime can starve the system; treat it as a high-risk request.
    /// </summary>
    Task<bool> SetProcessPriorityAsync(int processId, ProcessPriority priority, CancellationToken cancellationToken = default);
}
