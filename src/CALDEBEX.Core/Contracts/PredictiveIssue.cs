/*
 * Immutable record of a categorized finding with a RiskLevel severity and recommendation text.
 */
namespace CALDEBEX.Core.Contracts;

public record PredictiveIssue(
    string Category,
    string Description,
    RiskLevel Level,
    string Recommendation);
