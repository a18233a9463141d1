/*
 * Runs the desktop side of one pairing attempt and reports failures as PairingException. A session
 * is started from an issued challenge and the desktop ephemeral key behind it. ProcessResponse
 * checks, in order, that the session is not consumed, the challenge is not expired, the pairing id
 * matches and the proof is valid. It then derives session keys from the ephemeral exchange and the
 * challenge nonce, marks itself consumed and returns a PendingPairing. The companion reaches the
 * same keys in CompanionPairingHandshake.Begin.
 */
using System.Security.Cryptography;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolreVan.TrustedDeviceProtocol.Pairing;

public sealed class PairingException : Exception
{
    public PairingException(string message) : base(message) { }
}

/// <summary>
/// Desktop-side state for a single pairing attempt. Each <see cref="PairingSession"/>
/// may process at most one response; replays and expired challenges are rejected.
/// </summary>
public sealed class PairingSession : IDisposable
{
    /// <summary>
    /// The session owns this key: Dispose disposes it.
    /// </summary>
    private readonly EphemeralKeyExchange _desktopEphemeral;
    /// <summary>
    /// Set only after key derivation succeeds, so a response that fails any check leaves the
    /// session able to accept another response.
    /// </summary>
    private bool _consumed;

    public PairingChallenge Challenge { get; }

    private PairingSession(PairingChallenge challenge, EphemeralKeyExchange desktopEphemeral)
    {
        Challenge = challenge;
        _desktopEphemeral = desktopEphemeral;
    }

    public static PairingSession Start(PairingChallenge challenge, EphemeralKeyExchange desktopEphemeral) =>
        new(challenge, desktopEphemeral);

    /// <summary>Verifies the companion proof and derives session keys.</summary>
    public PendingPairing ProcessResponse(PairingResponse response, DateTimeOffset now)
    {
        if (_consumed)
        {
            throw new PairingException("This pairing challenge has already been consumed.");
        }

        if (Challenge.IsExpired(now))
        {
            throw new PairingException("Pairing challenge has expired.");
        }

        if (response.PairingId != Challenge.PairingId)
        {
            throw new PairingException("Pairing response does not match the issued challenge.");
        }

        // The proof is checked against the nonce this desktop issued, not one taken from the
        // response.
        if (!response.VerifyProofOfPossession(Challenge.NonceBase64))
        {
            throw new PairingException("Proof-of-possession signature is invalid.");
        }

        var sharedSecret = _desktopEphemeral.DeriveSharedSecret(response.CompanionEphemeralPublicKeyBase64);
        var nonce = Convert.FromBase64String(Challenge.NonceBase64);
        // Same inputs as the companion uses in CompanionPairingHandshake.Begin, so both ends
        // derive matching keys.
        var session = SessionKeyMaterial.Derive(sharedSecret, nonce);

        _consumed = true;

        return new PendingPairing
        {
            PairingId = Challenge.PairingId,
            DeviceId = response.DeviceId,
            DisplayName = response.DisplayName,
            Platform = response.Platform,
            CompanionPublicKeyBase64 = response.CompanionIdentityPublicKeyBase64,
            SessionKeys = session,
            VerifiedAt = now,
            StrongBiometricAvailable = response.StrongBiometricAvailable
        };
    }

    public void Dispose() => _desktopEphemeral.Dispose();
}

/// <summary>Result of a verified pairing, ready to be persisted by the desktop.</summary>
public sealed class PendingPairing
{
    public required Guid PairingId { get; init; }
    public required Guid DeviceId { get; init; }
    public required string DisplayName { get; init; }
    public required DevicePlatform Platform { get; init; }
    public required string CompanionPublicKeyBase64 { get; init; }
    public required SessionKeyMaterial SessionKeys { get; init; }
    public required DateTimeOffset VerifiedAt { get; init; }
    public bool StrongBiometricAvailable { get; init; }
}
