using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CALDEBEX.Core.Contracts;

namespace CALDEBEX.Tools.Windows;

/// <summary>Listening TCP/UDP ports and established TCP connections, with the owning process, from the system's connection table.</summary>
public sealed class PortScannerService : IPortScannerService
{
    [SupportedOSPlatform("windows")]
    public Task<IReadOnlyList<ListeningPortInfo>> GetListeningTcpPortsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<ListeningPortInfo>>(() =>
        {
            var names = IpHelper.ProcessNames();
            return IpHelper.TcpRows(IpHelper.TcpTableOwnerPidListener)
                .Select(r => new ListeningPortInfo("TCP", r.LocalAddress, r.LocalPort, r.ProcessId, IpHelper.NameOf(names, r.ProcessId)))
                .ToList();
        }, cancellationToken);

    [SupportedOSPlatform("windows")]
    public Task<IReadOnlyList<ListeningPortInfo>> GetListeningUdpPortsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<ListeningPortInfo>>(() =>
        {
            var names = IpHelper.ProcessNames();
            return IpHelper.UdpRows()
                .Select(r => new ListeningPortInfo("UDP", r.LocalAddress, r.LocalPort, r.ProcessId, IpHelper.NameOf(names, r.ProcessId)))
                .ToList();
        }, cancellationToken);

    [SupportedOSPlatform("windows")]
    public Task<IReadOnlyList<ActiveConnectionInfo>> GetActiveTcpConnectionsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<ActiveConnectionInfo>>(() =>
        {
            var names = IpHelper.ProcessNames();
            return IpHelper.TcpRows(IpHelper.TcpTableOwnerPidConnections)
                .Where(r => r.State == nameof(TcpState.Established))
                .Select(r => new ActiveConnectionInfo(r.LocalAddress, r.LocalPort, r.RemoteAddress, r.RemotePort, r.State, r.ProcessId, IpHelper.NameOf(names, r.ProcessId)))
                .ToList();
        }, cancellationToken);
}

/// <summary>Reads the IPv4 and IPv6 TCP/UDP tables with owning PIDs through iphlpapi's GetExtendedTcpTable / GetExtendedUdpTable.</summary>
[SupportedOSPlatform("windows")]
internal static class IpHelper
{
    internal readonly record struct Row(string LocalAddress, int LocalPort, string RemoteAddress, int RemotePort, string State, int ProcessId);

    public const int TcpTableOwnerPidListener = 3;
    public const int TcpTableOwnerPidConnections = 4;
    public const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const uint ErrorInsufficientBuffer = 122;

    public static IEnumerable<Row> TcpRows(int tableClass)
    {
        // MIB_TCPROW_OWNER_PID: state, local addr, local port, remote addr, remote port, pid (24 bytes).
        foreach (var (buffer, offset) in Rows(true, AfInet, tableClass, 24))
        {
            yield return new Row(
                new IPAddress(buffer.AsSpan(offset + 4, 4)).ToString(), Port(buffer, offset + 8),
                new IPAddress(buffer.AsSpan(offset + 12, 4)).ToString(), Port(buffer, offset + 16),
                ((TcpState)BitConverter.ToInt32(buffer, offset)).ToString(), BitConverter.ToInt32(buffer, offset + 20));
        }

        // MIB_TCP6ROW_OWNER_PID: local addr[16], scope, port, remote addr[16], scope, port, state, pid (56 bytes).
        foreach (var (buffer, offset) in Rows(true, AfInet6, tableClass, 56))
        {
            yield return new Row(
                new IPAddress(buffer.AsSpan(offset, 16)).ToString(), Port(buffer, offset + 20),
                new IPAddress(buffer.AsSpan(offset + 24, 16)).ToString(), Port(buffer, offset + 44),
                ((TcpState)BitConverter.ToInt32(buffer, offset + 48)).ToString(), BitConverter.ToInt32(buffer, offset + 52));
        }
    }

    public static IEnumerable<Row> UdpRows()
    {
        // MIB_UDPROW_OWNER_PID: local addr, local port, pid (12 bytes).
        foreach (var (buffer, offset) in Rows(false, AfInet, UdpTableOwnerPid, 12))
        {
            yield return new Row(new IPAddress(buffer.AsSpan(offset, 4)).ToString(), Port(buffer, offset + 4), "", 0, "", BitConverter.ToInt32(buffer, offset + 8));
        }

        // MIB_UDP6ROW_OWNER_PID: local addr[16], scope, port, pid (28 bytes).
        foreach (var (buffer, offset) in Rows(false, AfInet6, UdpTableOwnerPid, 28))
        {
            yield return new Row(new IPAddress(buffer.AsSpan(offset, 16)).ToString(), Port(buffer, offset + 20), "", 0, "", BitConverter.ToInt32(buffer, offset + 24));
        }
    }

    public static Dictionary<int, string> ProcessNames()
    {
        var names = new Dictionary<int, string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    names[process.Id] = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        return names;
    }

    public static string NameOf(Dictionary<int, string> names, int processId) =>
        names.TryGetValue(processId, out var name) ? name : "";

    /// <summary>The table as one buffer, yielded as (buffer, offset) per row; the row count is the table's first DWORD.</summary>
    private static IEnumerable<(byte[] Buffer, int Offset)> Rows(bool tcp, int family, int tableClass, int rowSize)
    {
        var size = 0;
        byte[]? buffer = null;
        uint result;
        do
        {
            buffer = size > 0 ? new byte[size] : null;
            result = tcp
                ? GetExtendedTcpTable(buffer, ref size, false, family, tableClass, 0)
                : GetExtendedUdpTable(buffer, ref size, false, family, tableClass, 0);
        }
        while (result == ErrorInsufficientBuffer);

        if (result != 0 || buffer is null)
        {
            yield break;
        }

        var count = BitConverter.ToInt32(buffer, 0);
        for (var i = 0; i < count; i++)
        {
            yield return (buffer, 4 + i * rowSize);
        }
    }

    // The port sits in network byte order in the low 16 bits of its DWORD.
    private static int Port(byte[] buffer, int offset) => (buffer[offset] << 8) | buffer[offset + 1];

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(byte[]? pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(byte[]? pUdpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);
}
