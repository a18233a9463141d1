/*
 * Enrols a simulated FIDO2 key through the real Windows WebAuthn provider and unlocks with it. It
 * checks that the stored signature counter follows the key, and that a reused counter, suspension
 * or revocation blocks the unlock. The provider is wrapped so the platform always reports as
 * available. Its native client is replaced by Authenticator, which builds attestation and
 * assertion data from its own P-256 key. Each test instance gets its own temporary root for the
 * trusted-device store and logs, and Dispose deletes it.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Infrastructure.HardwareSecurity;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Services.HardwareSecurity;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.Unlock;

namespace SolvaVia.Tests;

public sealed partial class InfrastructureTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets a fresh directory, which
    /// Dispose removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-infrastructure-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task SecurityKey_EnrolsAndUnlocks_UntilReplayedSuspendedOrRevoked()
    {
        var authenticator = new Authenticator();
        var devices = new TrustedDeviceService(new JsonTrustedDeviceRepository(_root));
        await devices.InitializeAsync();
        await using var logger = new ApplicationLogger(new DiagnosticSettings(Path.Combine(_root, "Logs")));
        var keys = new HardwareSecurityKeyService(
            devices,
            [new WindowsPlatform(new WindowsWebAuthnHardwareSecurityKeyProvider(() => IntPtr.Zero, authenticator))],
            logger);
        var unlock = new HardwareSecurityKeyAuthenticationProvider(keys, devices);
        // Each unlock builds a new session and request with an empty secret span, and disposes the
        // request after the attempt; only the key assertion can decide the result.
        async Task<UnlockResultStatus> UnlockAsync()
        {
            using var request = UnlockRequest.Create(
                UnlockSession.Create(DateTimeOffset.UtcNow, AuthenticationProviderType.YubiKey), ReadOnlySpan<char>.Empty);
            return (await unlock.AuthenticateAsync(request)).Status;
        }

        var key = await keys.EnrollAsync("Clé bleue");
        Assert.Equal(UnlockResultStatus.Success, await UnlockAsync());
        // The first assertion raised the authenticator counter from 0 to 1, and the service stored
        // that 1.
        Assert.Equal(1u, devices.Devices.Single().Fido2SignatureCounter);

        // Resetting the counter makes the next assertion report 1 again, no higher than the stored
        // 1, and the test expects that to fail as a replay.
        authenticator.Counter = 0;
        Assert.Equal(UnlockResultStatus.Failure, await UnlockAsync());

        await keys.SuspendAsync(key.DeviceId);
        // A suspended key must not unlock, while reactivating it restores unlocking with the same
        // credential.
        Assert.NotEqual(UnlockResultStatus.Success, await UnlockAsync());
        await keys.ReactivateAsync(key.DeviceId);
        Assert.Equal(UnlockResultStatus.Success, await UnlockAsync());
        await keys.RevokeAsync(key.DeviceId);
        Assert.NotEqual(UnlockResultStatus.Success, await UnlockAsync());
    }

    // Windows reports the WebAuthn platform; the ceremonies are the real provider's.
    internal sealed class WindowsPlatform(IHardwareSecurityKeyProvider provider) : IHardwareSecurityKeyProvider
    {
        public string ProviderName => provider.ProviderName;

        /// <summary>
        /// Availability is a constant FIDO2-capable answer, so the service selects this provider on
        /// any machine the tests run on.
        /// </summary>
        public Task<HardwareSecurityKeyPlatformAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new HardwareSecurityKeyPlatformAvailability(true, HardwareSecurityKeyCapability.Fido2, string.Empty));

        public Task<HardwareSecurityKeyEnrollmentResult> EnrollAsync(
            HardwareSecurityKeyEnrollmentRequest request, CancellationToken cancellationToken = default) =>
            provider.EnrollAsync(request, cancellationToken);

        public Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
            HardwareSecurityKeyAssertionRequest request, CancellationToken cancellationToken = default) =>
            provider.VerifyAsync(request, cancellationToken);
    }

    // A FIDO2 USB key behind webauthn.dll: ES256 credential, "none" attestation, signature counter.
    internal sealed class Authenticator : IWindowsWebAuthnNativeClient
    {
        /// <summary>
        /// One P-256 key per instance signs every assertion, and its public point is what enrolment
        /// registers.
        /// </summary>
        private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly byte[] _credentialId = RandomNumberGenerator.GetBytes(16);

        public uint Counter { get; set; }

        // When set, the key waits for the owner's touch before it answers an assertion.
        public TaskCompletionSource? Touch { get; set; }

        public uint ApiVersion => 4;

        public Task<WindowsWebAuthnRegistrationResponse> MakeCredentialAsync(
            IntPtr windowHandle, string relyingPartyId, string relyingPartyName, byte[] userId, string userName,
            string userDisplayName, byte[] clientDataJson, byte[][] excludedCredentialIds, CancellationToken cancellationToken)
        {
            // The public key is written as a COSE EC2 map: key type 2, algorithm -7 (ES256), curve
            // 1, then the X and Y coordinates. Ctap2Canonical conformance requires integer keys in
            // canonical order, which is the order written here.
            var point = _key.ExportParameters(false).Q;
            var publicKey = new CborWriter(CborConformanceMode.Ctap2Canonical);
            publicKey.WriteStartMap(5);
            publicKey.WriteInt32(1);
            publicKey.WriteInt32(2);
            publicKey.WriteInt32(3);
            publicKey.WriteInt32(-7);
            publicKey.WriteInt32(-1);
            publicKey.WriteInt32(1);
            publicKey.WriteInt32(-2);
            publicKey.WriteByteString(point.X);
            publicKey.WriteInt32(-3);
            publicKey.WriteByteString(point.Y);
            publicKey.WriteEndMap();
            // Attested credential data: a 16-byte all-zero authenticator id, a two-byte big-endian
            // credential-id length (0 then 16), the credential id, then the COSE key.
            byte[] credentialData = [.. new byte[16], 0, (byte)_credentialId.Length, .. _credentialId, .. publicKey.Encode()];

            var attestation = new CborWriter(CborConformanceMode.Ctap2Canonical);
            attestation.WriteStartMap(3);
            attestation.WriteTextString("fmt");
            attestation.WriteTextString("none");
            attestation.WriteTextString("attStmt");
            attestation.WriteStartMap(0);
            attestation.WriteEndMap();
            attestation.WriteTextString("authData");
            // The registration flags differ from the assertion flags by the bit announcing
            // attested credential data, which is appended right after the 37-byte authenticator
            // data.
            attestation.WriteByteString([.. AuthenticatorData(relyingPartyId, 0x41), .. credentialData]);
            attestation.WriteEndMap();
            return Task.FromResult(new WindowsWebAuthnRegistrationResponse(_credentialId, attestation.Encode(), 1));
        }

        public async Task<WindowsWebAuthnAssertionResponse> GetAssertionAsync(
            IntPtr windowHandle, string relyingPartyId, byte[] clientDataJson, byte[][] allowedCredentialIds,
            CancellationToken cancellationToken)
        {
            if (Touch is not null) await Touch.Task;
            // The counter rises before the authenticator data is built, so the first assertion
            // after enrolment carries 1.
            Counter++;
            var authenticatorData = AuthenticatorData(relyingPartyId, 0x01);
            // The signed message is the authenticator data followed by the SHA-256 of the client
            // data JSON, as WebAuthn verifiers rebuild it, DER-encoded as WebAuthn expects for
            // ES256.
            var signature = _key.SignData(
                [.. authenticatorData, .. SHA256.HashData(clientDataJson)],
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
            // A non-discoverable credential: webauthn.dll reports no user handle (cbUserId 0).
            return new WindowsWebAuthnAssertionResponse(_credentialId, authenticatorData, signature, []);
        }

        /// <summary>
        /// Layout: 32-byte SHA-256 of the relying-party id, one flags byte, then the counter as
        /// four big-endian bytes. For example, a counter of 1 ends the data with 00 00 00 01, for
        /// 37 bytes in all.
        /// </summary>
        private byte[] AuthenticatorData(string relyingPartyId, byte flags) =>
        [
            .. SHA256.HashData(Encoding.UTF8.GetBytes(relyingPartyId)),
            flags,
            (byte)(Counter >> 24), (byte)(Counter >> 16), (byte)(Counter >> 8), (byte)Counter
        ];
    }
}
