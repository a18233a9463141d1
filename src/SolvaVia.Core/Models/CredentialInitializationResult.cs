/*
 * Outcome of creating the stored credential: a status and a message, where only the Created status
 * counts as success.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record CredentialInitializationResult(
    CredentialInitializationStatus Status,
    string Message)
{
    public bool IsSuccess => Status == CredentialInitializationStatus.Created;

    public static CredentialInitializationResult Create(
        CredentialInitializationStatus status,
        string message) => new(status, message);
}
