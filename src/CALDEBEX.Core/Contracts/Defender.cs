/*
 * Immutable records that describe antivirus protection state and the outcome of a scan; the
 * nullable signature timestamp allows an unknown update time.
 */
using System;

namespace CALDEBEX.Core.Contracts;

public record DefenderStatus(
    bool AntivirusEnabled,
    bool RealTimeProtectionEnabled,
    bool AntispywareEnabled,
    string AntivirusSignatureVersion,
    DateTime? AntivirusSignatureLastUpdatedUtc,
    string EngineVersion,
    bool IsTamperProtected);

public record DefenderScanResult(
    bool Completed,
    string Summary,
    int ThreatsDetected);
