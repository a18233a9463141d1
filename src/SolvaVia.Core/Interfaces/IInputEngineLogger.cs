/*
 * Logging contract for input engine entries; TryLog returns a bool telling whether the entry was
 * accepted.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    public interface IInputEngineLogger
    {
        bool TryLog(InputEngineLogEntry entry);
    }
}
