namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Abstraction over "ask the owner on the Desktop App to approve this pairing request".
/// </summary>
public interface IOwnerApprovalPrompt
{
    /// <summary>
    /// Unlike ResolveAsync, the token has no default, so every caller must pass one.
    /// </summary>
    Task<OwnerApprovalDecision> RequestApprovalAsync(
        PairingApprovalRequest request,
        CancellationToken cancellationToken);
}
