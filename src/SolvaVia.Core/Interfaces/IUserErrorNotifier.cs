/*
 * Shows a recoverable error message asynchronously; the call can be cancelled by token.
 */
namespace SolvaVia.Core.Interfaces;

public interface IUserErrorNotifier
{
    Task ShowRecoverableErrorAsync(string message, CancellationToken cancellationToken = default);
}
