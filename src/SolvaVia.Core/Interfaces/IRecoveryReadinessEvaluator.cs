/*
 * Synchronously maps a RecoveryReadinessInput to a RecoveryReadinessReport.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryReadinessEvaluator
{
    RecoveryReadinessReport Evaluate(RecoveryReadinessInput input);
}
