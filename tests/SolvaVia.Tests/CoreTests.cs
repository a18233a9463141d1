/*
 * Tests receipt verification by SignedEntitlement with a P-256 key made for each test instance.
 * SignReceipt serializes EntitlementClaims, signs the UTF-8 payload with SHA-256 in the 64-byte
 * r||s form, and wraps key id, base64 payload and base64 signature in an EntitlementEnvelope;
 * Configuration gives the verifier the matching public key as base64 SPKI. The tests vary the
 * clock and the receipt to check the resulting state and the refusals.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaVia.Core.Commercial;

namespace SolvaVia.Tests;

public sealed partial class CoreTests
{
    private const string InstallationId = "installation-1";
    private static readonly DateTimeOffset PaidThrough = new(2026, 12, 31, 0, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private CommercialEntitlementConfiguration Configuration =>
        CommercialEntitlementConfiguration.ForTest(Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Issued 30 days before PaidThrough and bound to the given installation.
    /// </summary>
    private string Receipt(string installationId = InstallationId, string keyId = "ENTITLEMENT_TEST_R1", Func<string, string>? tamper = null) =>
        SignReceipt(_key, installationId, PaidThrough.AddDays(-30), PaidThrough, keyId, tamper);

    internal static string SignReceipt(
        ECDsa key, string installationId, DateTimeOffset issuedAt, DateTimeOffset paidThrough,
        string keyId = "ENTITLEMENT_TEST_R1", Func<string, string>? tamper = null)
    {
        // The grace end written into the claims is paidThrough plus
        // SignedEntitlement.GraceDuration.
        var payload = JsonSerializer.Serialize(new EntitlementClaims(
            1, "SolvaVia", "TEST", "STRIPE_TEST", "account-1", installationId, issuedAt, issuedAt,
            paidThrough, "ACTIVE", paidThrough + SignedEntitlement.GraceDuration, "CONFIGURED", false), SignedEntitlement.Json);
        var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // tamper changes only the payload put in the envelope, after signing, so the signature no
        // longer covers it.
        var signedPayload = tamper?.Invoke(payload) ?? payload;
        return JsonSerializer.Serialize(new EntitlementEnvelope(
            keyId, Convert.ToBase64String(Encoding.UTF8.GetBytes(signedPayload)), Convert.ToBase64String(signature)), SignedEntitlement.Json);
    }

    [Fact]
    public void Receipt_StateFollowsTheLocalClock()
    {
        // Active one day before PaidThrough, Grace ten days after and Expired fifteen days after,
        // so GraceDuration has to end the grace between those two days.
        Assert.Equal(CommercialEntitlementState.Active, SignedEntitlement.Verify(Receipt(), Configuration, InstallationId, PaidThrough.AddDays(-1)).State);
        Assert.Equal(CommercialEntitlementState.Grace, SignedEntitlement.Verify(Receipt(), Configuration, InstallationId, PaidThrough.AddDays(10)).State);
        Assert.Equal(CommercialEntitlementState.Expired, SignedEntitlement.Verify(Receipt(), Configuration, InstallationId, PaidThrough.AddDays(15)).State);
    }

    [Fact]
    public void Receipt_TamperedForeignOrWronglyKeyedOnesAreRefused()
    {
        // Each receipt is otherwise valid at this time; a changed account, a different key id and
        // a receipt bound to another installation must each throw InvalidDataException.
        var now = PaidThrough.AddDays(-1);
        Assert.Throws<InvalidDataException>(() => SignedEntitlement.Verify(
            Receipt(tamper: payload => payload.Replace("account-1", "account-2")), Configuration, InstallationId, now));
        Assert.Throws<InvalidDataException>(() => SignedEntitlement.Verify(Receipt(keyId: "OTHER_KEY"), Configuration, InstallationId, now));
        Assert.Throws<InvalidDataException>(() => SignedEntitlement.Verify(Receipt(installationId: "installation-2"), Configuration, InstallationId, now));
    }
}
