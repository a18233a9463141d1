/*
 * Looks up a possibly null RecoveryMediaBinding for a drive letter, asynchronously.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryMediaBindingProvider
{
    Task<RecoveryMediaBinding?> GetBindingAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);
}
