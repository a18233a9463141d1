/*
 * Distinct ids 1 to 3 as consts, which are compiled into every caller.
 */
namespace SolvaVia.Core.Models;

public static class KeyboardShortcutIds
{
    public const int Protection = 1;
    public const int ChangePassword = 2;
    public const int OpenSettings = 3;
}
