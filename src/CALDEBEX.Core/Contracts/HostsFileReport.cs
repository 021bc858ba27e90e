using System.Collections.Generic;

namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents the analysis of the Windows hosts file.
/// </summary>
/// <param name="TotalEntries">Total number of entries in the hosts file.</param>
/// <param name="SuspiciousEntries">Number of suspicious entries.</param>
/// <param name="SuspiciousLines">The suspicious lines.</param>
public record HostsFileReport(
    int TotalEntries,
    int SuspiciousEntries,
    IReadOnlyList<string> SuspiciousLines);
