/*
 * Lifecycle of an enrolled recovery medium: Active, the zero default, or Revoked.
 */
namespace SolvaVia.Core.Enums;

public enum RecoveryMediaStatus
{
    Active = 0,
    Revoked
}
