/*
 * Contract that completes an unlock from an already verified trusted-device proof, returning
 * whether it succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolvaVia.Core.Models;

namespace SolvaVia.Desktop.Pairing.Hosting;

public interface ITrustedUnlockCompletion
{
    Task<bool> CompleteAsync(
        VerifiedTrustedDeviceProof proof,
        CancellationToken cancellationToken);

    Guid CurrentAuthenticationSessionId => Guid.Empty;

    /// <summary>
    /// By default, no session id counts as current.
    /// </summary>
    bool IsCurrentAuthenticationSession(Guid sessionId) => false;
}
