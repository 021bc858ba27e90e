namespace CALDEBEX.Core.Contracts;

/// <summary>
/// BytesFreed stays null when the command frees no space, and Data carries any extra payload.
/// </summary>
public record CommandResult(bool Success, string Message, long? BytesFreed = null, object? Data = null);
