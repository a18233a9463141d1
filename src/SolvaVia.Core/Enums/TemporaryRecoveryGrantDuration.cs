namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// Fixed durations offered for a temporary recovery grant.  The numeric
    /// value is the duration in hours, which lets the core store and revoke a
    /// grant without depending on any user-facing formatting.  There is
    /// deliberately no Maximum members: the caller chooses among a small,
    /// fixed set of durations, nothing more.
    /// </summary>
    public enum TemporaryRecoveryGrantDuration
    {
        /// <summary>
        /// The value is hours: OneHour is 1 hour and TwentyFourHours is 24 hours.
        /// </summary>
        OneHour = 1,
        TwoHours = 2,
        EightHours = 8,
        TwentyFourHours = 24,
        /// <summary>
        /// Zero means no expiry, not zero hours, so check for UntilRevoked before converting to a
        /// TimeSpan. Zero is also the default.
        /// </summary>
        UntilRevoked = 0,
    }
}
