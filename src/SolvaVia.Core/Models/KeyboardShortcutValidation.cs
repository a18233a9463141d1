/*
 * Checks a keyboard shortcut against a fixed sequence of rules. The first rule that fails sets a
 * French message in the out parameter and returns false. On success, the message is null and the
 * method returns true.
 */
using System;

namespace SolvaVia.Core.Models;

public static class KeyboardShortcutValidation
{
    /// <summary>
    /// The checks run in this order: null record, blank key, no modifier, then reserved
    /// combinations. A blank or null key is rejected before the reserved test, so the Trim call
    /// there never sees null.
    /// </summary>
    public static bool IsValid(
        KeyboardShortcut shortcut, out string failureReason)
    {
        if (shortcut is null)
        {
            failureReason = "Aucun raccourci n'a été saisi.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(shortcut.Key))
        {
            failureReason = "Aucune touche n'a été saisie.";
            return false;
        }

        if (!shortcut.Ctrl && !shortcut.Alt && !shortcut.Shift)
        {
            failureReason = "Ajoutez au moins une touche Ctrl, Alt ou Maj à votre raccourci.";
            return false;
        }

        // Windows s'approprie ces combinaisons :
        //   Ctrl+Alt+Del  → écran de sécurité Ctrl+Alt+Suppr : jamais reçu.
        //   Alt+Tab       → changement de fenêtre : jamais reçu.
        if (IsReservedCombination(shortcut))
        {
            failureReason = "Cette combinaison est réservée par Windows. "
                          + "Essayez une autre combinaison.";
            return false;
        }

        failureReason = null;
        return true;
    }

    /// <summary>
    /// Matches exact modifier sets only, so Ctrl+Alt+Shift+Delete and Ctrl+Alt+Tab both pass. The
    /// key is trimmed and compared case-insensitively, so " tab " with Alt alone is still rejected.
    /// </summary>
    private static bool IsReservedCombination(KeyboardShortcut shortcut)
    {
        var key = shortcut.Key.Trim();

        if (shortcut.Ctrl && shortcut.Alt && !shortcut.Shift &&
            string.Equals(key, "Delete", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (shortcut.Alt && !shortcut.Ctrl && !shortcut.Shift &&
            string.Equals(key, "Tab", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
