namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// Every way validating a temporary recovery grant can end.  Anything other
    /// than <see cref="Success"/> is a rejection and must be handled as such;
    /// the specific value is recorded for diagnostics but must never be shown
    /// to the user, who must not learn whether a grant exists, was revoked, or
    /// expired.
    /// </summary>
    public enum TemporaryRecoveryGrantValidationOutcome
    {
        /// <summary>
        /// Success is zero and the default, so a result left unset reads as Success; the twelve
        /// rejections run from 1 to 12.
        /// </summary>
        Success = 0,
        MissingGrant,
        MalformedGrant,
        UnknownGrant,
        Revoked,
        Expired,
        NotYetValid,
        WrongInstallation,
        WrongMedia,
        InvalidScope,
        AuthenticationFailed,
        ClockRollback,
        MediaBindingUnavailable,
    }
}
