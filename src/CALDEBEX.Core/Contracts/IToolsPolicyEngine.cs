namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Whitelist-based decision gate over the tools catalog (the IA proposes, the human
/// decides). Operations not in the catalog are rejected outright; catalog operations are then
/// filtered by risk level, per-operation parameter validation, and admin-rights requirements.
/// Every validation — allowed or rejected — must be logged via <see cref="LogActionAsync"/> for
/// the audit trail.
/// </summary>
public interface IToolsPolicyEngine
{
    /// <summary>
    /// Validates that <paramref name="operation"/> exists in the tools catalog and, if so, that
    /// <paramref name="parameters"/> pass its per-operation validator and risk policy.
    /// </summary>
    Task<PolicyResult> ValidateAsync(
        string operation,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default);

    /// <summary>Appends an audit record for an operation that was validated (allowed or not) and, if allowed, run.</summary>
    Task LogActionAsync(
        string operation,
        IReadOnlyDictionary<string, object> parameters,
        bool success,
        CancellationToken cancellationToken = default);

    /// <summary>Read-only view of the catalog the policy engine enforces — useful for tests and the AI prompt context.</summary>
    IReadOnlyDictionary<string, ToolPolicy> GetCatalog();
}
