/*
 * A single synchronous check that takes no input and returns a PreLockSafetyResult.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IPreLockSafetyCheck
{
    PreLockSafetyResult Evaluate();
}
