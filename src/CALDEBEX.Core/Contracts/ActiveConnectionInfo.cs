/*
 * Immutable value record: local and remote address-port pairs, state text and owning process.
 */
namespace CALDEBEX.Core.Contracts;

public record ActiveConnectionInfo(
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    string State,
    int ProcessId,
    string ProcessName);
