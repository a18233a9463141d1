namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Browser-visible error envelope for the web channel routes.
/// </summary>
internal sealed record WebChannelError(string ErrorCode);
