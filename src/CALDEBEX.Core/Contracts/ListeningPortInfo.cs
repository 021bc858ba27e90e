namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents information about a listening port.
/// </summary>
/// <param name="Protocol">TCP or UDP.</param>
/// <param name="LocalAddress">The local address the port is bound to.</param>
/// <param name="LocalPort">The port number.</param>
/// <param name="ProcessId">The process ID listening on this port.</param>
/// <param name="ProcessName">The process name listening on this port.</param>
public record ListeningPortInfo(
    string Protocol,
    string LocalAddress,
    int LocalPort,
    int ProcessId,
    string ProcessName);
