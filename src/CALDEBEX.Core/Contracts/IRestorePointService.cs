/*
 * Creates a restore point under the caller's description and returns its outcome.
 */
namespace CALDEBEX.Core.Contracts;

public interface IRestorePointService
{
    Task<RestorePointResult> CreateAsync(string description, CancellationToken cancellationToken = default);
}
