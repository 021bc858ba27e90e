namespace CALDEBEX.Core.Contracts;

/// <summary>Switches the Windows power plan — used by <see cref="IGamerModeService"/>.</summary>
public interface IPowerProfileService
{
    /// <summary>
    /// Must record the current plan first so that RestorePreviousAsync can go back to it.
    /// </summary>
    Task SetHighPerformanceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only meaningful after SetHighPerformanceAsync has recorded a plan.
    /// </summary>
    Task RestorePreviousAsync(CancellationToken cancellationToken = default);
}
