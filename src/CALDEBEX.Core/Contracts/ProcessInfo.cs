/*
 * Immutable record holding a process id, name, long memory count and double CPU figure.
 */
namespace CALDEBEX.Core.Contracts;

public record ProcessInfo(int Id, string Name, long MemoryBytes, double CpuUsage);
