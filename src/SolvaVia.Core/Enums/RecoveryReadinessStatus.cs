namespace SolvaVia.Core.Enums;

/// <summary>
/// User-facing readiness value for the complete active recovery-media
/// configuration. Readiness is factual: a current successful read/write probe
/// and password test are distinct from the persisted enrollment record.
/// </summary>
public enum RecoveryReadinessStatus
{
    /// <summary>
    /// Ready is zero, so a default value reads as Ready.
    /// </summary>
    Ready = 0,
    Attention,
    ActionRequired,
    NotVerified
}
