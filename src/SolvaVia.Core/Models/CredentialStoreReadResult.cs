/*
 * Reports a credential-store read through four factory methods. Success carries a record, Missing
 * carries nothing, and Corrupted and Unavailable carry a diagnostic code in place of a record.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record CredentialStoreReadResult(
    CredentialStoreReadStatus Status,
    CredentialRecord? Record,
    string? DiagnosticCode)
{
    public static CredentialStoreReadResult Success(CredentialRecord record)
        => new(CredentialStoreReadStatus.Success, record, null);

    public static CredentialStoreReadResult Missing()
        => new(CredentialStoreReadStatus.Missing, null, null);

    public static CredentialStoreReadResult Corrupted(string code)
        => new(CredentialStoreReadStatus.Corrupted, null, code);

    public static CredentialStoreReadResult Unavailable(string code)
        => new(CredentialStoreReadStatus.Unavailable, null, code);
}
