/*
 * Signal kinds carried by input engine signals: lock request, hook failure, interceptor stopped.
 */
namespace SolvaVia.Core.Enums
{
    public enum InputEngineSignalKind
    {
        TriggerLock = 0,
        HookFailure,
        InterceptorStopped,
    }
}
