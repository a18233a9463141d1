namespace SolreVan.TrustedDeviceProtocol.DeviceIdentity;

/// <summary>
/// User-selected duration for a trusted device token.
/// </summary>
public enum TrustDuration
{
    /// <summary>
    /// Explicit values keep each duration's number fixed when members are reordered or added.
    /// </summary>
    SingleSession = 0,

    Minutes5 = 1,

    Minutes15 = 2,

    Minutes30 = 3,

    Hour1 = 4,

    Hours4 = 5,

    Hours12 = 6,

    Hours24 = 7,

    Hours72 = 8,

    Permanent = 9
}

public static class TrustDurationExtensions
{
    /// <summary>
    /// Returns the token lifetime, or <c>null</c> when the grant never expires
    /// on its own. <see cref="TrustDuration.SingleSession"/> returns
    /// <c>null</c> as well: it expires when the session ends, which is handled
    /// by the caller rather than by a clock.
    /// </summary>
    public static TimeSpan? ToTimeSpan(this TrustDuration duration) => duration switch
    {
        TrustDuration.SingleSession => null,
        TrustDuration.Minutes5 => TimeSpan.FromMinutes(5),
        TrustDuration.Minutes15 => TimeSpan.FromMinutes(15),
        TrustDuration.Minutes30 => TimeSpan.FromMinutes(30),
        TrustDuration.Hour1 => TimeSpan.FromHours(1),
        TrustDuration.Hours4 => TimeSpan.FromHours(4),
        TrustDuration.Hours12 => TimeSpan.FromHours(12),
        TrustDuration.Hours24 => TimeSpan.FromHours(24),
        TrustDuration.Hours72 => TimeSpan.FromHours(72),
        TrustDuration.Permanent => null,
        _ => throw new ArgumentOutOfRangeException(nameof(duration))
    };

    public static bool IsPermanent(this TrustDuration duration) =>
        duration is TrustDuration.Permanent;

    public static bool IsSingleSession(this TrustDuration duration) =>
        duration is TrustDuration.SingleSession;
}
