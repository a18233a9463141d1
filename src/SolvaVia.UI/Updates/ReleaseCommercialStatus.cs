/*
 * Holds a process-wide supplier of the commercial status text. Configure replaces it atomically
 * and rejects null. Read falls back to fixed text when nothing is configured or the supplier
 * returns null.
 */
namespace SolvaVia.UI.Updates;

internal static class ReleaseCommercialStatus
{
    private static Func<string>? _status;

    internal static void Configure(Func<string> status)
    {
        ArgumentNullException.ThrowIfNull(status);
        Interlocked.Exchange(ref _status, status);
    }

    public static string Read() => Volatile.Read(ref _status)?.Invoke()
        ?? "Account · UNKNOWN — configuration commerciale indisponible.\n" +
           "Grâce: 14 jours. Aucune expiration ni désactivation déclenchée.\n" +
           "Account / Stripe / Entitlement ne sont pas autorité de déverrouillage.";
}
