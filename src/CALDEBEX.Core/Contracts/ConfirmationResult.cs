namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Represents the user's confirmation response before applying hardening.
/// </summary>
/// <param name="Approved">Whether the user approved the action.</param>
/// <param name="CreateRestorePoint">Whether to create a System Restore Point before hardening.</param>
public record ConfirmationResult(bool Approved, bool CreateRestorePoint);
