using System.Text;
using SolreVan.TrustedDeviceProtocol.Pairing;

namespace SolvaVia.Desktop.Pairing.Presentation;

// The URL fragment is never sent to the server, never added to access logs,
// referrers or DNS queries, and never stored with the server.
public static class WebCompanionUrlBuilder
{
    public static string Create(Uri publicBaseUri, PairingChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(publicBaseUri);
        ArgumentNullException.ThrowIfNull(challenge);
        if (!string.Equals(publicBaseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The Web Companion requires an HTTPS public origin.", nameof(publicBaseUri));
        }

        // The leading slash drops any path in the base, so a base ending in /app/ still yields
        // /companion/ at the origin root.
        var companion = new Uri(publicBaseUri, "/companion/");
        // Base64url without '=' padding keeps the fragment free of percent-encoding. A 5-byte
        // payload gives 8 characters, or 7 after trimming.
        var fragment = Convert.ToBase64String(Encoding.UTF8.GetBytes(challenge.ToQrPayload()))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return companion.AbsoluteUri + "#" + fragment;
    }
}
