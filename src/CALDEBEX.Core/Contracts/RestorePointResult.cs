/*
 * Immutable outcome record: success flag plus message; equality compares both values.
 */
namespace CALDEBEX.Core.Contracts;

public record RestorePointResult(
    bool Success,
    string Message);
