namespace SolvaVia.UI.Commercial;

/// <summary>Where the owner renews the licence (the vendor's account portal).</summary>
public sealed record CommercialPortalConfiguration(Uri PortalUri)
{
    /// <summary>
    /// Defaults to the same origin the account sync host uses.
    /// </summary>
    public static CommercialPortalConfiguration Default { get; } = new(new Uri(AccountSyncHost.AccountOrigin));
}
