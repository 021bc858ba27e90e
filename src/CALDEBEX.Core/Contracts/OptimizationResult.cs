/*
 * Immutable cleanup summary pairing freed byte and item counts with a read-only list of action
 * descriptions.
 */
namespace CALDEBEX.Core.Contracts;

public record OptimizationResult(long BytesFreed, int ItemsCleaned, IReadOnlyList<string> ActionsPerformed);
