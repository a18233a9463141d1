namespace SolvaVia.Core.Models;

/// <summary>
/// Recommended default protocol constants for the Trust Engine.
/// </summary>
public static class TrustEngineDefaults
{
    /// <summary>
    /// Default lifetime of an authentication session: two minutes.
    /// </summary>
    public static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(2);
}
