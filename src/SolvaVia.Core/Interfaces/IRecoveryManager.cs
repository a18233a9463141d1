/*
 * Both async methods take a source string and return an ApplicationRecoveryState; only
 * RecoverAsync also takes the Exception, and LastState is read without awaiting.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryManager
{
    ApplicationRecoveryState LastState { get; }

    Task<ApplicationRecoveryState> RecoverAsync(
        string source,
        Exception exception,
        CancellationToken cancellationToken = default);

    Task<ApplicationRecoveryState> VerifyAsync(
        string source,
        CancellationToken cancellationToken = default);
}
