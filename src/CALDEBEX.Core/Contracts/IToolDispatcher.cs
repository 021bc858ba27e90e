namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Maps an AI backend's tool-call name (e.g. a Claude Code <c>tool_use</c> block) to a concrete
/// CALDEBEX service method. Every dispatched call is re-checked against
/// <see cref="IToolsPolicyEngine.ValidateAsync"/> here, even when a confirmation dialog already ran.
/// </summary>
public interface IToolDispatcher
{
    /// <summary>Every catalog tool's name, description, and JSON Schema.</summary>
    IReadOnlyList<ToolDescriptor> GetToolDescriptors();

    /// <summary>
    /// Validates <paramref name="toolName"/>+<paramref name="parameters"/> against
    /// <see cref="IToolsPolicyEngine"/> (defense in depth — called even though every caller already
    /// passed the GUI's confirmation dialog), then invokes the matching service, logs the action,
    /// and returns a <see cref="CommandResult"/>. A policy rejection or unrecognized tool name
    /// comes back as <see cref="CommandResult.Success"/>=false rather than a thrown exception.
    /// </summary>
    Task<CommandResult> DispatchAsync(
        string toolName,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default);
}
