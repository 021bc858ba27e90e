namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Asks the user (modal dialog) to confirm a destructive operation before it runs — second
/// layer of the rule that the IA may propose and the human decides. Shows what would execute, its
/// risk level, whether it needs admin rights, and the parameters involved.
/// </summary>
public interface IOperationConfirmationService
{
    /// <summary>Blocks (async) until the user confirms or declines — never returns quietly.</summary>
    Task<ConfirmationResult> RequestConfirmationAsync(
        string operation,
        ToolRiskLevel risk,
        bool requiresAdmin,
        IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken = default);
}
