/*
 * NotNeeded is 0, so an unassigned RecoveryDisposition defaults to NotNeeded.
 */
namespace SolvaVia.Core.Models;

public enum RecoveryDisposition
{
    NotNeeded = 0,
    Allowed = 1,
    ManualOnly = 2
}
