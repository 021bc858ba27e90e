namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Risk classification for the tools policy engine. Distinct from the stricter
/// <c>RiskLevel</c>; the two are not reconciled. The enum's underlying integer values are stable (Info=0 .. Destructive=4), so
/// audit logs, tests, and the future GUI slider can depend on them.
/// </summary>
public enum ToolRiskLevel
{
    /// <summary>
    /// Read-only, no side effects; the lowest tier.
    /// </summary>
    Info,
    Low,
    Medium,
    High,
    /// <summary>
    /// Irreversible; the top tier of the user's risk ceiling. Appending is safe, but reordering
    /// shifts the integers that audit logs store.
    /// </summary>
    Destructive,
}

/// <summary>
/// The outcome of validating one tool-call against the catalog and a user-selected risk ceiling.
/// Construction-only (<c>Reason</c> is null when <see cref="Allowed"/> is true).
/// </summary>
public record PolicyResult(
    bool Allowed,
    string? Reason = null,
    bool RequiresConfirmation = false,
    ToolRiskLevel Risk = ToolRiskLevel.Info);

/// <summary>
/// One entry in the tools catalog — the whitelist itself. Operations not present in the catalog
/// are rejected outright regardless of slider setting.
/// <para>
/// <see cref="ParamValidator"/> is a delegate (equality is therefore reference-based), so two
/// <see cref="ToolPolicy"/> instances compare equal only if they share the same risk/flags AND the
/// same delegate reference. The default catalog uses <c>static</c> validator methods whose values
/// are compiler-cached singletons, making structural equality work in practice; custom validators
/// passed by the caller do not participate in equality beyond reference identity.
/// </para>
/// </summary>
public sealed record ToolPolicy(
    string Operation,
    ToolRiskLevel Risk,
    bool RequiresConfirmation,
    bool RequiresAdmin,
    Func<IReadOnlyDictionary<string, object>, string?>? ParamValidator = null);
