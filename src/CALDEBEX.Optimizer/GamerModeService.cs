/*
 * Gamer mode is a flag that changes only after the power profile call completes. If that call
 * throws or is cancelled, IsActive keeps its old value.
 */
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Optimizer;

/// <summary>
/// Switches to the high-performance power profile while active and restores
/// the previous power profile when deactivated.
/// </summary>
public sealed class GamerModeService : IGamerModeService
{
    private readonly IProcessMonitor _processMonitor;
    private readonly IPowerProfileService _powerProfile;
    private bool _isActive;

    public GamerModeService(IProcessMonitor processMonitor, IPowerProfileService powerProfile)
    {
        _processMonitor = processMonitor;
        _powerProfile = powerProfile;
    }

    public bool IsActive => _isActive;

    public async Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        await _powerProfile.SetHighPerformanceAsync(cancellationToken);
        _isActive = true;
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        // The restore is requested even when gamer mode is not active. IsActive is not checked
        // first.
        await _powerProfile.RestorePreviousAsync(cancellationToken);
        _isActive = false;
    }
}
