/*
 * Stored lifecycle of a temporary recovery grant: Active, the zero default, or Revoked.
 */
namespace SolvaVia.Core.Enums
{
    public enum TemporaryRecoveryGrantStatus
    {
        Active = 0,
        Revoked,
    }
}
