namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents a network connection.
/// </summary>
/// <param name="LocalAddress">Local IP address.</param>
/// <param name="LocalPort">Local port number.</param>
/// <param name="RemoteAddress">Remote IP address.</param>
/// <param name="RemotePort">Remote port number.</param>
/// <param name="State">Connection state (Listening, Established, etc.).</param>
/// <param name="ProcessId">PID of the process owning this connection.</param>
public record NetworkConnection(
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    string State,
    int ProcessId);
