namespace CALDEBEX.Core.Contracts;

/// <summary>Toggles gamer mode: high performance power plan + disables auto-sleep while games possibly run.</summary>
public interface IGamerModeService
{
    /// <summary>
    /// Activation switches the power plan through IPowerProfileService.
    /// </summary>
    Task ActivateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Deactivation should restore the previous plan, not impose a fixed one.
    /// </summary>
    Task DeactivateAsync(CancellationToken cancellationToken = default);
    bool IsActive { get; }
}
