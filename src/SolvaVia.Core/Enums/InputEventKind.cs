/*
 * User-level mouse, keyboard and touchpad input categories, with MouseMove as the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum InputEventKind
    {
        MouseMove = 0,
        MouseLeftClick,
        MouseRightClick,
        MouseMiddleClick,
        MouseWheel,
        KeyPress,
        KeyboardShortcut,
        TouchpadGesture
    }
}
