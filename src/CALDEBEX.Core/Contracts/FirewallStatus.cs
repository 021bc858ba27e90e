namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents the status of Windows Firewall rules and configuration.
/// </summary>
/// <param name="DomainEnabled">Whether the Domain firewall profile is enabled.</param>
/// <param name="PrivateEnabled">Whether the Private firewall profile is enabled.</param>
/// <param name="PublicEnabled">Whether the Public firewall profile is enabled.</param>
/// <param name="InboundRulesCount">Total number of inbound firewall rules.</param>
/// <param name="OutboundRulesCount">Total number of outbound firewall rules.</param>
public record FirewallStatus(
    bool DomainEnabled,
    bool PrivateEnabled,
    bool PublicEnabled,
    int InboundRulesCount,
    int OutboundRulesCount);
