/*
 * Runs a ProtectionTestScenario using a caller-supplied async validation delegate, which receives
 * the cancellation token and yields a bool.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IProtectionTestService
{
    Task<ProtectionTestResult> RunAsync(
        ProtectionTestScenario scenario,
        Func<CancellationToken, Task<bool>> isolatedValidation,
        CancellationToken cancellationToken = default);
}
