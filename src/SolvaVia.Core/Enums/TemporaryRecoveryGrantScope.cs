namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// The single operation a temporary recovery grant authorizes.  A grant is
    /// credential-equivalent for that one operation only and must never be
    /// treated as authorization to change settings, manage devices, open a
    /// shell, or perform any other action.
    /// </summary>
    public enum TemporaryRecoveryGrantScope
    {
        /// <summary>
        /// Numbering starts at 1, so default(TemporaryRecoveryGrantScope) is 0 and matches no
        /// member.
        /// </summary>
        RecoveryUnlock = 1,
    }
}
