/*
 * Holds inactivity-protection settings that are checked once, in the constructor. It rejects a
 * negative timeout, a zero timeout while protection is enabled, and a polling interval outside the
 * static bounds. Every constructed instance therefore satisfies these checks.
 */
namespace SolvaVia.Core.Models;

public sealed record InactivitySettings
{
    public static readonly TimeSpan MinimumPollingInterval = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan MaximumPollingInterval = TimeSpan.FromMinutes(1);

    public InactivitySettings(TimeSpan timeout, TimeSpan pollingInterval, bool isEnabled)
    {
        if (timeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                "Le delai d'inactivite ne peut pas etre negatif.");
        }

        // A zero timeout is accepted only when protection is disabled. For example, (Zero, 500 ms,
        // false) is valid, but (Zero, 500 ms, true) throws.
        if (isEnabled && timeout == TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                "Le delai d'inactivite doit etre superieur a zero lorsque la protection est active.");
        }

        // Both bounds are inclusive: 250 ms and exactly one minute pass, while 249 ms or 61 s
        // throw.
        if (pollingInterval < MinimumPollingInterval || pollingInterval > MaximumPollingInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pollingInterval),
                $"L'intervalle doit etre compris entre {MinimumPollingInterval.TotalMilliseconds:0} ms " +
                $"et {MaximumPollingInterval.TotalSeconds:0} s.");
        }

        Timeout = timeout;
        PollingInterval = pollingInterval;
        IsEnabled = isEnabled;
    }

    public TimeSpan Timeout { get; }

    public TimeSpan PollingInterval { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// The defaults of two minutes and 500 ms pass every check above.
    /// </summary>
    public static InactivitySettings CreateDefault() =>
        new(
            timeout: TimeSpan.FromMinutes(2),
            pollingInterval: TimeSpan.FromMilliseconds(500),
            isEnabled: true);
}
