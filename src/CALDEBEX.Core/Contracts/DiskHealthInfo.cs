/*
 * Immutable disk health record: a non-nullable PredictFailure flag plus three nullable text
 * fields.
 */
namespace CALDEBEX.Core.Contracts;

public record DiskHealthInfo(string? Model, string? Status, bool PredictFailure, string? Reason);
