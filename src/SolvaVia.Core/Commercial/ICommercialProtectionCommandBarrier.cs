/*
 * Runs two kinds of work through one gate: starting new protection, which returns a bool, and
 * safety release, which returns its release result.
 */
namespace SolvaVia.Core.Commercial;

public interface ICommercialProtectionCommandBarrier
{
    Task<bool> RunNewProtectionStartAsync(
        Func<CancellationToken, Task> start,
        CancellationToken cancellationToken = default);

    Task<CommercialSafetyReleaseResult> RunSafetyReleaseAsync(
        Func<CancellationToken, Task<CommercialSafetyReleaseResult>> release,
        CancellationToken cancellationToken = default);
}
