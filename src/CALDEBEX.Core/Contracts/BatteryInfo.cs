/*
 * Immutable battery snapshot; EstimatedRemaining and HealthSummary are nullable, the other two
 * fields are not.
 */
namespace CALDEBEX.Core.Contracts;

public record BatteryInfo(double ChargePercent, bool IsCharging, TimeSpan? EstimatedRemaining, string? HealthSummary);
