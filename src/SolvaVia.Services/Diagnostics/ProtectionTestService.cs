/*
 * Runs the caller's validation delegate and wraps its outcome in a ProtectionTestResult stamped
 * with the injected clock's time. A true result maps to a pass code, false to a fail code.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Diagnostics;

/// <summary>
/// Runs a self-test scenario through the isolated validation that the caller passes;
/// it never locks the owner's session.
/// </summary>
public sealed class ProtectionTestService : IProtectionTestService
{
    private readonly IClock _clock;

    public ProtectionTestService(IClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public async Task<ProtectionTestResult> RunAsync(
        ProtectionTestScenario scenario,
        Func<CancellationToken, Task<bool>> isolatedValidation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(isolatedValidation);
        bool succeeded;
        string message;
        try
        {
            succeeded = await isolatedValidation(cancellationToken).ConfigureAwait(false);
            message = succeeded ? "PROTECTION_TEST_PASSED" : "PROTECTION_TEST_FAILED";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A thrown exception counts as a failed test, with the exception type name as the
            // message. Cancellation is not caught and propagates to the caller.
            succeeded = false;
            message = exception.GetType().Name;
        }

        // The scenario is only echoed into the result; it plays no part in choosing what runs.
        return new ProtectionTestResult(scenario, succeeded, _clock.UtcNow, message);
    }
}
