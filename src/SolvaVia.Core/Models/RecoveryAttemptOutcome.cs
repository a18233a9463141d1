/*
 * NotAttempted is 0, so default(RecoveryAttemptOutcome) means no attempt was made.
 */
namespace SolvaVia.Core.Models;

public enum RecoveryAttemptOutcome
{
    NotAttempted = 0,
    Recovered = 1,
    StillFailing = 2,
    BudgetExhausted = 3,
    ManualInterventionRequired = 4,
    Faulted = 5
}
