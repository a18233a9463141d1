/*
 * Holds a key identifier, a payload and a signature as strings.
 */
namespace SolvaVia.Core.Commercial
{
    public sealed record EntitlementEnvelope(
        string KeyId,
        string Payload,
        string Signature);
}
