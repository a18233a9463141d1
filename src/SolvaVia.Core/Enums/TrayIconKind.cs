/*
 * Tray icon variant to show, with Active as the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrayIconKind
    {
        Active = 0,
        Suspended,
        Locking,
        Attention,
    }
}
