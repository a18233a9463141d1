/*
 * Lists the outcomes and progress states that an account sync host can report.
 */
using SolvaVia.Core;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Commercial;

public enum AccountSyncHostStatus
{
    Idle,
    Binding,
    Syncing,
    EntitlementDelivered,
    SessionRefused,
    SyncRefused,
    ResponseInvalid,
    SessionRequired,
    Unavailable,
    UnexpectedResult,
    Busy,
    Cancelled,
    TimedOut
}
