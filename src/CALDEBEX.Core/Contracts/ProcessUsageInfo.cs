/*
 * Immutable per-process usage sample with an Id, CPU percent, memory in bytes and a nullable Name.
 */
namespace CALDEBEX.Core.Contracts;

public record ProcessUsageInfo(int Id, string? Name, double CpuUsagePercent, long MemoryBytes);
