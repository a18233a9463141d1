/*
 * Password credential contract for status, first-time setup from a password and its confirmation,
 * verification, and deletion. Deletion requires the current password and returns a verification
 * result. Passwords travel as ReadOnlyMemory<char> rather than string.
 */
using System;
using System.Threading;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ICredentialEngine
{
    Task<CredentialStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<CredentialInitializationResult> InitializeAsync(ReadOnlyMemory<char> password, ReadOnlyMemory<char> confirmation, CancellationToken cancellationToken = default);
    Task<CredentialVerificationResult> VerifyAsync(ReadOnlyMemory<char> password, CancellationToken cancellationToken = default);
    Task<CredentialVerificationResult> DeleteAsync(ReadOnlyMemory<char> currentPassword, CancellationToken cancellationToken = default);
}
