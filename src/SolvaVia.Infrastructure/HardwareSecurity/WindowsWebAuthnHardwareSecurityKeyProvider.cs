/*
 * Implements the hardware security key provider on top of the Windows WebAuthn native client, with
 * Fido2NetLib doing the verification. Availability is read from the native API version. Enrollment
 * and verification each build Fido2NetLib options and write a client-data JSON locally. They pass
 * that JSON to the native ceremony, then hand the raw native result back to Fido2NetLib to check.
 * The same client-data bytes go to the authenticator and to the verifier, so the challenge and
 * origin Fido2NetLib checks are the ones the key signed over. Failures with an expected exception
 * type come back as result records with French user messages rather than exceptions.
 */
using System.Collections.Generic;
using System.Text.Json;
using Fido2NetLib;
using Fido2NetLib.Objects;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.HardwareSecurity;

public sealed class WindowsWebAuthnHardwareSecurityKeyProvider
    : IHardwareSecurityKeyProvider
{
    /// <summary>
    /// Used for the Fido2NetLib options and the relying party configuration; the native client has
    /// its own equal constant, so changing one does not change the other.
    /// </summary>
    private const uint CeremonyTimeoutMilliseconds = 60_000;
    /// <summary>
    /// Both ceremonies compare the request's relying party id to this value ordinally, so an id
    /// that differs only in case, such as 'SolvaVia.local', is rejected.
    /// </summary>
    private const string TrustedRelyingPartyId = "solvavia.local";
    /// <summary>
    /// Invoked once per ceremony, right before the native call, so the handle is read when the
    /// prompt is about to open rather than at construction.
    /// </summary>
    private readonly Func<IntPtr> _windowHandleProvider;
    private readonly IWindowsWebAuthnNativeClient _nativeClient;

    /// <summary>
    /// Supplies IntPtr.Zero as the window handle for every ceremony.
    /// </summary>
    public WindowsWebAuthnHardwareSecurityKeyProvider()
        : this(
            static () => IntPtr.Zero,
            new WindowsWebAuthnNativeClient())
    {
    }

    public WindowsWebAuthnHardwareSecurityKeyProvider(
        Func<IntPtr> windowHandleProvider)
        : this(
            windowHandleProvider,
            new WindowsWebAuthnNativeClient())
    {
    }

    /// <summary>
    /// Lets code inside the assembly substitute the native client; a null for either argument
    /// throws ArgumentNullException.
    /// </summary>
    internal WindowsWebAuthnHardwareSecurityKeyProvider(
        Func<IntPtr> windowHandleProvider,
        IWindowsWebAuthnNativeClient nativeClient)
    {
        _windowHandleProvider = windowHandleProvider
            ?? throw new ArgumentNullException(nameof(windowHandleProvider));
        _nativeClient = nativeClient
            ?? throw new ArgumentNullException(nameof(nativeClient));
    }

    public string ProviderName => "Windows WebAuthn";

    public Task<HardwareSecurityKeyPlatformAvailability> GetAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        // The token is checked only here; everything after it completes synchronously.
        cancellationToken.ThrowIfCancellationRequested();

        // Non-Windows systems get the unsupported result without loading webauthn.dll.
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(
                new HardwareSecurityKeyPlatformAvailability(
                    IsSupported: false,
                    Capabilities: HardwareSecurityKeyCapability.None,
                    Message:
                        "Les clés de sécurité nécessitent Windows 10 1903 ou une version plus récente."));
        }

        try
        {
            // Reading the version calls into webauthn.dll; a missing DLL or export throws, and the
            // catch below turns that into the same unsupported result as a non-Windows system. A
            // version of 4 or more reports FIDO2 over USB and NFC; for example 3 gives IsSupported
            // false and no capabilities.
            var apiVersion = _nativeClient.ApiVersion;
            return Task.FromResult(
                apiVersion >= 4
                    ? new HardwareSecurityKeyPlatformAvailability(
                        IsSupported: true,
                        Capabilities:
                            HardwareSecurityKeyCapability.Fido2
                            | HardwareSecurityKeyCapability.Usb
                            | HardwareSecurityKeyCapability.Nfc,
                        Message: "Windows est prêt à utiliser une clé de sécurité FIDO2.")
                    : new HardwareSecurityKeyPlatformAvailability(
                        IsSupported: false,
                        Capabilities: HardwareSecurityKeyCapability.None,
                        Message:
                            "Cette version de Windows ne fournit pas les cérémonies de clé de sécurité requises."));
        }
        catch (Exception exception)
            when (exception is DllNotFoundException or
                EntryPointNotFoundException)
        {
            return Task.FromResult(
                new HardwareSecurityKeyPlatformAvailability(
                    IsSupported: false,
                    Capabilities: HardwareSecurityKeyCapability.None,
                    Message:
                        "Les clés de sécurité nécessitent Windows 10 1903 ou une version plus récente."));
        }
    }

    public async Task<HardwareSecurityKeyEnrollmentResult> EnrollAsync(
        HardwareSecurityKeyEnrollmentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Invalid requests return a failure result instead of throwing, before any decoding or
        // native prompt; a 15-byte challenge is rejected, and 16 bytes passes.
        if (!string.Equals(
                request.RelyingPartyId,
                TrustedRelyingPartyId,
                StringComparison.Ordinal)
            || request.Challenge.Length < 16)
        {
            return new HardwareSecurityKeyEnrollmentResult(
                Succeeded: false,
                Descriptor: null,
                Message: "La demande de clé de sécurité est invalide.",
                IsCanceled: false);
        }

        try
        {
            // Bad base64 here or in the exclusion list throws FormatException, which the filtered
            // catch below turns into a failure result; a null exclusion list becomes empty.
            var userHandle = Convert.FromBase64String(request.UserHandleBase64);
            var exclusions = (request.ExcludedCredentialIdsBase64 ?? Array.Empty<string>())
                .Select(Convert.FromBase64String)
                .ToArray();
            // A new Fido2 instance is built per call, so its allowed origin always follows the
            // request's relying party id.
            var relyingParty = CreateRelyingParty(
                request.RelyingPartyId,
                request.RelyingPartyName);
            // Cross-platform attachment, preferred user verification and no attestation are the
            // same settings the native client sends, so the options Fido2NetLib checks against
            // describe the ceremony that actually runs.
            var options = relyingParty.RequestNewCredential(
                new RequestNewCredentialParams
                {
                    User = new Fido2User
                    {
                        Id = userHandle,
                        Name = request.UserName,
                        DisplayName = request.UserDisplayName
                    },
                    ExcludeCredentials = exclusions
                        .Select(static id => new PublicKeyCredentialDescriptor(id))
                        .ToArray(),
                    AuthenticatorSelection = new AuthenticatorSelection
                    {
                        AuthenticatorAttachment =
                            AuthenticatorAttachment.CrossPlatform,
                        ResidentKey = ResidentKeyRequirement.Discouraged,
                        UserVerification = UserVerificationRequirement.Preferred
                    },
                    AttestationPreference = AttestationConveyancePreference.None,
                    PubKeyCredParams = PubKeyCredParam.Defaults
                });
            // Replaces the generated challenge with the caller's, so the challenge Fido2NetLib
            // expects equals the one written into the client data below; without it the challenge
            // comparison would fail.
            options.Challenge = request.Challenge;
            options.Timeout = CeremonyTimeoutMilliseconds;

            // These exact bytes go both to the native call and into the attestation response, so
            // the client data hashed during the ceremony is the one Fido2NetLib parses.
            var clientDataJson = CreateClientData(
                "webauthn.create",
                request.Challenge,
                request.RelyingPartyId);
            // Cancellation, from the token or from the native cancel codes, surfaces as
            // OperationCanceledException and lands in the first catch.
            var native = await _nativeClient.MakeCredentialAsync(
                    _windowHandleProvider(),
                    request.RelyingPartyId,
                    request.RelyingPartyName,
                    userHandle,
                    request.UserName,
                    request.UserDisplayName,
                    clientDataJson,
                    exclusions,
                    cancellationToken)
                .ConfigureAwait(false);
            // Id is the base64url form of the raw id; for example bytes FB FF become '-_8' rather
            // than '+/8='.
            var response = new AuthenticatorAttestationRawResponse
            {
                Id = Base64UrlEncode(native.CredentialId),
                RawId = native.CredentialId,
                Type = PublicKeyCredentialType.PublicKey,
                Response = new AuthenticatorAttestationRawResponse.AttestationResponse
                {
                    AttestationObject = native.AttestationObject,
                    ClientDataJson = clientDataJson,
                    Transports = MapTransports(native.UsedTransport)
                },
                ClientExtensionResults = new AuthenticationExtensionsClientOutputs()
            };
            // Verifies the attestation against the original options. The uniqueness callback
            // reports the credential id as unique only when it equals none of the excluded ids,
            // each compared with FixedTimeEquals.
            var credential = await relyingParty.MakeNewCredentialAsync(
                    new MakeNewCredentialParams
                    {
                        AttestationResponse = response,
                        OriginalOptions = options,
                        IsCredentialIdUniqueToUserCallback = (parameters, _) =>
                            Task.FromResult(!exclusions.Any(excluded =>
                                System.Security.Cryptography.CryptographicOperations
                                    .FixedTimeEquals(
                                        excluded,
                                        parameters.CredentialId)))
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // Stores standard base64, not base64url, values; the capabilities come from the
            // transport bits the native side reported.
            var descriptor = new HardwareSecurityKeyDescriptor(
                Convert.ToBase64String(credential.Id),
                Convert.ToBase64String(credential.PublicKey),
                "Clé de sécurité FIDO2",
                MapCapabilities(native.UsedTransport),
                Convert.ToBase64String(credential.User.Id),
                credential.SignCount);
            return new HardwareSecurityKeyEnrollmentResult(
                Succeeded: true,
                Descriptor: descriptor,
                Message: "Clé ajoutée.",
                IsCanceled: false);
        }
        catch (OperationCanceledException)
        {
            // Token cancellation and the native user-cancel codes both end here with IsCanceled
            // true.
            return new HardwareSecurityKeyEnrollmentResult(
                Succeeded: false,
                Descriptor: null,
                Message: "Ajout de la clé annulé.",
                IsCanceled: true);
        }
        catch (Exception exception)
            when (exception is FormatException
                or ArgumentException
                or InvalidOperationException
                or Fido2VerificationException)
        {
            // Only the four filtered exception types become failure results; any other exception
            // propagates to the caller. HumanizeFailure decides between the exception's message
            // and the fallback text.
            return new HardwareSecurityKeyEnrollmentResult(
                Succeeded: false,
                Descriptor: null,
                Message: HumanizeFailure(
                    exception,
                    "Impossible d'ajouter cette clé."),
                IsCanceled: false);
        }
    }

    public async Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
        HardwareSecurityKeyAssertionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Same gate as enrollment: the fixed relying party id and a challenge of at least 16
        // bytes.
        if (!string.Equals(
                request.RelyingPartyId,
                TrustedRelyingPartyId,
                StringComparison.Ordinal)
            || request.Challenge.Length < 16)
        {
            return new HardwareSecurityKeyAssertionResult(
                Succeeded: false,
                Message: "La demande de vérification est invalide.",
                CredentialIdBase64: null,
                SignatureCounter: 0,
                IsCanceled: false);
        }
        // With no registered credential the call returns before any decoding or native prompt.
        if (request.Credentials.Count == 0)
        {
            return new HardwareSecurityKeyAssertionResult(
                Succeeded: false,
                Message: "Aucune clé autorisée n'est enregistrée.",
                CredentialIdBase64: null,
                SignatureCounter: 0,
                IsCanceled: false);
        }

        try
        {
            // Decodes every stored credential up front; one malformed base64 field aborts the
            // whole verification with FormatException.
            var decoded = request.Credentials
                .Select(credential => new DecodedCredential(
                    credential,
                    Convert.FromBase64String(credential.CredentialIdBase64),
                    Convert.FromBase64String(credential.PublicKeyBase64),
                    Convert.FromBase64String(credential.UserHandleBase64)))
                .ToArray();
            // The relying party name is fixed here; the allowed origin is built from the id alone.
            var relyingParty = CreateRelyingParty(
                request.RelyingPartyId,
                "SolvaVia");
            // The allow list holds only the stored credential ids, the same list later passed to
            // the native call.
            var options = relyingParty.GetAssertionOptions(
                new GetAssertionOptionsParams
                {
                    AllowedCredentials = decoded
                        .Select(item => new PublicKeyCredentialDescriptor(
                            item.CredentialId))
                        .ToArray(),
                    UserVerification = UserVerificationRequirement.Preferred
                });
            // The caller's challenge replaces the generated one, as in enrollment, so it matches
            // the client data below.
            options.Challenge = request.Challenge;
            options.Timeout = CeremonyTimeoutMilliseconds;

            var clientDataJson = CreateClientData(
                "webauthn.get",
                request.Challenge,
                request.RelyingPartyId);
            // The native response names the credential that signed; it is matched against the
            // stored list next.
            var native = await _nativeClient.GetAssertionAsync(
                    _windowHandleProvider(),
                    request.RelyingPartyId,
                    clientDataJson,
                    decoded.Select(static item => item.CredentialId).ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);
            // FixedTimeEquals returns false for arrays of different length, so an id absent from
            // the list gives null and the not-authorized result.
            var stored = decoded.FirstOrDefault(item =>
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    item.CredentialId,
                    native.CredentialId));
            if (stored is null)
            {
                return new HardwareSecurityKeyAssertionResult(
                    Succeeded: false,
                    Message: "Cette clé n'est pas autorisée.",
                    CredentialIdBase64: null,
                    SignatureCounter: 0,
                    IsCanceled: false);
            }
            // An empty native user handle is passed as null, treating it as absent rather than as
            // a zero-length handle.
            var response = new AuthenticatorAssertionRawResponse
            {
                Id = Base64UrlEncode(native.CredentialId),
                RawId = native.CredentialId,
                Type = PublicKeyCredentialType.PublicKey,
                Response = new AuthenticatorAssertionRawResponse.AssertionResponse
                {
                    AuthenticatorData = native.AuthenticatorData,
                    Signature = native.Signature,
                    ClientDataJson = clientDataJson,
                    UserHandle = native.UserHandle.Length == 0 ? null : native.UserHandle
                },
                ClientExtensionResults = new AuthenticationExtensionsClientOutputs()
            };
            // Checks the signature with the stored public key and counter. The ownership callback
            // accepts only when the credential id equals the stored id and the user handle is
            // empty or equals the stored handle.
            var result = await relyingParty.MakeAssertionAsync(
                    new MakeAssertionParams
                    {
                        AssertionResponse = response,
                        OriginalOptions = options,
                        StoredPublicKey = stored.PublicKey,
                        StoredSignatureCounter = stored.Source.SignatureCounter,
                        IsUserHandleOwnerOfCredentialIdCallback = (parameters, _) =>
                            Task.FromResult(
                                System.Security.Cryptography.CryptographicOperations
                                    .FixedTimeEquals(
                                        parameters.CredentialId,
                                        stored.CredentialId)
                                && (parameters.UserHandle.Length == 0
                                    || System.Security.Cryptography
                                        .CryptographicOperations
                                        .FixedTimeEquals(
                                            parameters.UserHandle,
                                            stored.UserHandle)))
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // A further comparison of the verified credential id with the matched stored one
            // before success is reported.
            if (!System.Security.Cryptography.CryptographicOperations
                    .FixedTimeEquals(result.CredentialId, stored.CredentialId))
            {
                return new HardwareSecurityKeyAssertionResult(
                    Succeeded: false,
                    Message: "Cette clé n'est pas autorisée.",
                    CredentialIdBase64: null,
                    SignatureCounter: 0,
                    IsCanceled: false);
            }

            // Returns the caller's own base64 id string for the matched record, together with the
            // signature counter from Fido2NetLib.
            return new HardwareSecurityKeyAssertionResult(
                Succeeded: true,
                Message: "Clé reconnue.",
                CredentialIdBase64: stored.Source.CredentialIdBase64,
                SignatureCounter: result.SignCount,
                IsCanceled: false);
        }
        catch (OperationCanceledException)
        {
            return new HardwareSecurityKeyAssertionResult(
                Succeeded: false,
                Message: "Vérification annulée.",
                CredentialIdBase64: null,
                SignatureCounter: 0,
                IsCanceled: true);
        }
        catch (Exception exception)
            when (exception is FormatException
                or ArgumentException
                or InvalidOperationException
                or Fido2VerificationException)
        {
            return new HardwareSecurityKeyAssertionResult(
                Succeeded: false,
                Message: HumanizeFailure(
                    exception,
                    "Cette clé n'est pas autorisée."),
                CredentialIdBase64: null,
                SignatureCounter: 0,
                IsCanceled: false);
        }
    }

    private static Fido2 CreateRelyingParty(
        string relyingPartyId,
        string relyingPartyName)
    {
        return new Fido2(
            new Fido2Configuration
            {
                ServerDomain = relyingPartyId,
                ServerName = relyingPartyName,
                Origins = new HashSet<string>(StringComparer.Ordinal)
                {
                    "https://" + relyingPartyId
                },
                Timeout = CeremonyTimeoutMilliseconds
            });
    }

    private static byte[] CreateClientData(
        string type,
        byte[] challenge,
        string relyingPartyId)
    {
        var clientData = new Dictionary<string, string>
        {
            ["type"] = type,
            ["challenge"] = Base64UrlEncode(challenge),
            ["origin"] = "https://" + relyingPartyId
        };
        return JsonSerializer.SerializeToUtf8Bytes(clientData);
    }

    /// <summary>
    /// Standard base64 with the padding removed and '+' and '/' replaced; for example bytes FB FF
    /// give '+/8=' and then '-_8'.
    /// </summary>
    private static string Base64UrlEncode(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Maps transport bits to Fido2NetLib transports: 0x1 is Usb, 0x2 is Nfc and 0x4 is Ble, and
    /// other bits are ignored. For example 0x3 yields Usb and Nfc, and 0 yields an empty array.
    /// </summary>
    private static AuthenticatorTransport[] MapTransports(uint usedTransport)
    {
        var transports = new List<AuthenticatorTransport>();
        if ((usedTransport & 0x00000001) != 0)
        {
            transports.Add(AuthenticatorTransport.Usb);
        }
        if ((usedTransport & 0x00000002) != 0)
        {
            transports.Add(AuthenticatorTransport.Nfc);
        }
        if ((usedTransport & 0x00000004) != 0)
        {
            transports.Add(AuthenticatorTransport.Ble);
        }
        return transports.ToArray();
    }

    /// <summary>
    /// Uses the same bits as MapTransports but always includes Fido2; for example 0x5 gives Fido2,
    /// Usb and Ble, and 0 gives Fido2 alone.
    /// </summary>
    private static HardwareSecurityKeyCapability MapCapabilities(
        uint usedTransport)
    {
        var capabilities = HardwareSecurityKeyCapability.Fido2;
        if ((usedTransport & 0x00000001) != 0)
        {
            capabilities |= HardwareSecurityKeyCapability.Usb;
        }
        if ((usedTransport & 0x00000002) != 0)
        {
            capabilities |= HardwareSecurityKeyCapability.Nfc;
        }
        if ((usedTransport & 0x00000004) != 0)
        {
            capabilities |= HardwareSecurityKeyCapability.Ble;
        }
        return capabilities;
    }

    /// <summary>
    /// Only an InvalidOperationException with a non-blank message is shown as is; the empty-message
    /// exceptions from ThrowOnFailure and every other type fall back to the given text.
    /// </summary>
    private static string HumanizeFailure(Exception exception, string fallback)
    {
        return exception is InvalidOperationException
               && !string.IsNullOrWhiteSpace(exception.Message)
            ? exception.Message
            : fallback;
    }

    /// <summary>
    /// Keeps the request's record next to its decoded bytes so that a match can hand back the
    /// original record and its counter.
    /// </summary>
    private sealed record DecodedCredential(
        HardwareSecurityKeyCredential Source,
        byte[] CredentialId,
        byte[] PublicKey,
        byte[] UserHandle);
}
