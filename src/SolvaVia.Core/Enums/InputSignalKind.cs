/*
 * Raw input transitions, keeping key down and up apart from system key down and up; Unknown is the
 * zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum InputSignalKind
    {
        Unknown = 0,
        MouseMove,
        MouseButtonDown,
        MouseButtonUp,
        MouseWheel,
        KeyboardKeyDown,
        KeyboardKeyUp,
        SystemKeyDown,
        SystemKeyUp,
    }
}
