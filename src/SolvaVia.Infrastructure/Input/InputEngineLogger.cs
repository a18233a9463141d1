using System.Diagnostics;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Input;

/// <summary>
/// Writes the input engine's entries to the application log without waiting for the write.
/// </summary>
public sealed class InputEngineLogger : IInputEngineLogger
{
    private readonly IApplicationEventLogger _logger;

    public InputEngineLogger(IApplicationEventLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool TryLog(InputEngineLogEntry entry)
    {
        try
        {
            // The write is fire-and-forget. True means only that the write was started. A later
            // failure never reaches the caller and shows up only as a trace warning from the
            // faulted continuation.
            _ = _logger.WriteAsync(new ApplicationEvent(
                entry.Timestamp,
                ApplicationEventLevel.Information,
                entry.EventName,
                "InputEngine",
                string.IsNullOrWhiteSpace(entry.Detail) ? entry.EventName : entry.Detail)).ContinueWith(
                    static task => Trace.TraceWarning("Input engine log failed: {0}", task.Exception!.GetBaseException().GetType().Name),
                    TaskContinuationOptions.OnlyOnFaulted);
            return true;
        }
        catch (Exception exception)
        {
            // Only an exception thrown before WriteAsync hands back its task lands here, and only
            // then does TryLog return false.
            Trace.TraceWarning("Input engine log refused: {0}", exception.GetType().Name);
            return false;
        }
    }
}
