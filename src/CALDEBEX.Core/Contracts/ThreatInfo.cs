/*
 * Immutable description of one threat: three nullable text fields and a RiskLevel.
 */
namespace CALDEBEX.Core.Contracts;

public record ThreatInfo(string? Path, string? Type, string? Description, RiskLevel Level);
