/*
 * Pre-lock check verdict, with Unknown kept apart from both Safe and Unsafe.
 */
namespace SolvaVia.Core.Enums
{
    public enum PreLockSafetyStatus
    {
        Safe = 0,
        Unsafe,
        Unknown,
    }
}
