namespace SolreVan.TrustedDeviceProtocol.Tokens;

/// <summary>
/// Fine-grained permission bits embedded into a trust token.
/// </summary>
[Flags]
public enum TrustTokenScope
{
    None = 0,

    Unlock = 1 << 0,

    Lock = 1 << 1,

    ViewStatus = 1 << 2,

    ViewDevices = 1 << 3,

    /// <summary>
    /// All is 15. A new scope bit is not included in All unless it is added here.
    /// </summary>
    All = Unlock | Lock | ViewStatus | ViewDevices
}
