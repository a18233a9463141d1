namespace SolvaVia.Core.Enums
{
    /// <summary>
    /// Sandbox scenarios that deterministically exercise one outcome of the
    /// same coordinator and presentation-mode pipeline used in real protection.
    /// </summary>
    public enum ProtectionTestScenario
    {
        /// <summary>
        /// Ten scenarios numbered 0 to 9 in declared order.
        /// </summary>
        Password = 0,
        WindowsHello,
        HardwareSecurityKey,
        RecoveryMedia,
        TrustedDevice,
        NetworkUnavailable,
        VisibleMode,
        ConfidentialMode,
        SafeExit,
        SimulatedExpiration
    }
}
