namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents the status of Windows Update checks.
/// </summary>
/// <param name="Checked">Whether the check was performed.</param>
/// <param name="PendingCount">Number of pending updates detected.</param>
/// <param name="Summary">Human-readable summary of the update status.</param>
public record WindowsUpdatesReport(bool Checked, int PendingCount, string Summary);
