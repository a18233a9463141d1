/*
 * Holds one fixed host name, exposed as a constant for the web relay's host header.
 */
namespace SolreVan.TrustedDeviceProtocol.Transport;

public static class WebRelaySecurity
{
    public const string HostHeader = "solrevan-web-relay.local";
}
