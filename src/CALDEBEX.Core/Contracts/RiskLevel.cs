namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Risk scale, ascending by severity; a stricter risk gate than <c>ToolRiskLevel</c> — do not
/// alter these values; policy decisions that compare levels depend on this ordering being
/// preserved exactly.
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
