/*
 * Stores a credential with its format version and creation time; CurrentFormatVersion is 1.
 */
using System;

namespace SolvaVia.Core.Models;

public sealed record CredentialRecord(
    int FormatVersion,
    SecureCredential Credential,
    DateTimeOffset CreatedAtUtc)
{
    public const int CurrentFormatVersion = 1;
}
