/*
 * Tunnel that keeps a configuration error and fails every start request with it, while reporting a
 * stable origin as configured and doing nothing on disposal.
 */
namespace SolvaVia.UI.Pairing;

sealed class FaultedWebCompanionTunnel : IWebCompanionTunnel, IAsyncDisposable
{
    private readonly Exception _configurationError;

    public FaultedWebCompanionTunnel(Exception configurationError)
    {
        _configurationError = configurationError;
    }

    public bool IsStableOriginConfigured => true;

    public Task<Uri> EnsureStartedAsync(Uri originUri, CancellationToken cancellationToken = default) =>
        Task.FromException<Uri>(_configurationError);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
