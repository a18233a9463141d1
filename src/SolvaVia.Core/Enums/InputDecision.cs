/*
 * What Evaluate decides for one input: forward it, suppress it, or trigger a lock.
 */
namespace SolvaVia.Core.Enums
{
    public enum InputDecision
    {
        Forward = 0,
        Suppress,
        TriggerLock,
    }
}
