/*
 * Immutable scan outcome; nothing in the record ties the ThreatsFound flag to whether Threats is
 * empty.
 */
namespace CALDEBEX.Core.Contracts;

public record ScanResult(bool ThreatsFound, IReadOnlyList<ThreatInfo> Threats);
