/*
 * Reports whether recovery media creation succeeded, with a message; Success attaches the created
 * record and Failure leaves it null.
 */
namespace SolvaVia.Core.Models;

public sealed record RecoveryMediaCreationResult(
    bool Succeeded,
    string Message,
    RecoveryMediaRecord? Record = null)
{
    public static RecoveryMediaCreationResult Success(RecoveryMediaRecord record, string message)
        => new(true, message, record);

    public static RecoveryMediaCreationResult Failure(string message)
        => new(false, message);
}
