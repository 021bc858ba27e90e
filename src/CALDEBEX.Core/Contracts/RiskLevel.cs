namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Sprint 0 risk scale, ascending by severity. Used by later sprint bandadas as the stricter
/// risk gate than <c>ToolRiskLevel</c> (MVP policy) — do not alter these values; every downstream
/// bandada's policy decisions depend on this ordering being preserved exactly.
/// </summary>
public enum RiskLevel
{
    /// <summary>
    /// Critical is the highest; appending beyond it keeps every existing value the same.
    /// </summary>
    Low,
    Medium,
    High,
    Critical,
}
