/*
 * Lists the outcomes of checking a trust token: valid, bad signature, expired or revoked.
 */
namespace SolreVan.TrustedDeviceProtocol.Tokens;

public enum TrustTokenValidationResult
{
    Valid = 0,

    InvalidSignature = 1,

    Expired = 2,

    Revoked = 3
}
