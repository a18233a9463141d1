/*
 * Wraps the webauthn.dll functions behind IWindowsWebAuthnNativeClient. Each ceremony runs inside
 * Task.Run and first gets a cancellation GUID, which it ties to the CancellationToken. It then
 * marshals the managed arguments into sequential structs whose pointers come from one NativeMemory
 * instance. After calling the native function, it copies the returned buffers into managed arrays
 * and frees the native result. All input memory for a call is released when the ceremony lambda
 * exits, after the native call and the copies. Negative HRESULTs become exceptions, with the two
 * cancel codes mapped to OperationCanceledException.
 */
using System.Runtime.InteropServices;

namespace SolvaVia.Infrastructure.HardwareSecurity;

/// <summary>
/// UsedTransport is 0 when the native attestation struct's version is below 3.
/// </summary>
internal sealed record WindowsWebAuthnRegistrationResponse(
    byte[] CredentialId,
    byte[] AttestationObject,
    uint UsedTransport);

/// <summary>
/// UserHandle is an empty array, never null, when the native side returns no user id.
/// </summary>
internal sealed record WindowsWebAuthnAssertionResponse(
    byte[] CredentialId,
    byte[] AuthenticatorData,
    byte[] Signature,
    byte[] UserHandle);

/// <summary>
/// Every byte array passed in or returned is a managed array; native pointers stay inside the
/// implementation.
/// </summary>
internal interface IWindowsWebAuthnNativeClient
{
    /// <summary>
    /// Each read calls the native export, so a missing DLL or export throws at the point of
    /// reading.
    /// </summary>
    uint ApiVersion { get; }

    Task<WindowsWebAuthnRegistrationResponse> MakeCredentialAsync(
        IntPtr windowHandle,
        string relyingPartyId,
        string relyingPartyName,
        byte[] userId,
        string userName,
        string userDisplayName,
        byte[] clientDataJson,
        byte[][] excludedCredentialIds,
        CancellationToken cancellationToken);

    Task<WindowsWebAuthnAssertionResponse> GetAssertionAsync(
        IntPtr windowHandle,
        string relyingPartyId,
        byte[] clientDataJson,
        byte[][] allowedCredentialIds,
        CancellationToken cancellationToken);
}

// Windows WebAuthn API (webauthn.dll, Windows 10 1903+), called through P/Invoke.
internal sealed class WindowsWebAuthnNativeClient : IWindowsWebAuthnNativeClient
{
    private const string Library = "webauthn.dll";
    /// <summary>
    /// Keep in step with the provider's ceremony timeout; this is the value placed in the native
    /// options.
    /// </summary>
    private const uint TimeoutMilliseconds = 60_000;
    private const uint AttachmentCrossPlatform = 2;
    private const uint UserVerificationPreferred = 2;
    private const uint AttestationConveyanceNone = 1;
    /// <summary>
    /// Listed before RS256, so the parameter list offers ES256 first.
    /// </summary>
    private const int CoseEs256 = -7;
    private const int CoseRs256 = -257;
    /// <summary>
    /// Either cancel code makes ThrowOnFailure throw OperationCanceledException instead of
    /// InvalidOperationException.
    /// </summary>
    private const int UserCancelled = unchecked((int)0x80090036);
    private const int Win32Cancelled = unchecked((int)0x800704C7);

    public uint ApiVersion => WebAuthNGetApiVersionNumber();

    public Task<WindowsWebAuthnRegistrationResponse> MakeCredentialAsync(
        IntPtr windowHandle,
        string relyingPartyId,
        string relyingPartyName,
        byte[] userId,
        string userName,
        string userDisplayName,
        byte[] clientDataJson,
        byte[][] excludedCredentialIds,
        CancellationToken cancellationToken)
    {
        // RunAsync supplies the pointer to the unmanaged cancellation GUID that goes into the
        // options.
        return RunAsync(cancellationId =>
        {
            // Every pointer in the structs below belongs to this allocator and is freed when the
            // lambda exits, after the native call has returned and its output has been copied.
            using var memory = new NativeMemory();
            var relyingParty = new RpEntityInformation
            {
                Version = 1,
                Id = memory.String(relyingPartyId),
                Name = memory.String(relyingPartyName)
            };
            var user = new UserEntityInformation
            {
                Version = 1,
                IdLength = (uint)userId.Length,
                Id = memory.Bytes(userId),
                Name = memory.String(userName),
                DisplayName = memory.String(userDisplayName)
            };
            // One string pointer serves both algorithm entries and every excluded-credential
            // entry.
            var publicKeyType = memory.String("public-key");
            var parameters = memory.Array(new[]
            {
                new CoseCredentialParameter { Version = 1, CredentialType = publicKeyType, Algorithm = CoseEs256 },
                new CoseCredentialParameter { Version = 1, CredentialType = publicKeyType, Algorithm = CoseRs256 }
            });
            // Count must equal the two entries written just above.
            var credentialParameters = new CountedArray { Count = 2, Items = parameters };
            var clientData = CreateClientData(memory, clientDataJson);
            // Fields not set here, such as Extensions, RequireResidentKey and Flags, stay zero.
            var options = new MakeCredentialOptions
            {
                Version = 2,
                TimeoutMilliseconds = TimeoutMilliseconds,
                CredentialList = CreateCredentials(memory, excludedCredentialIds, publicKeyType),
                AuthenticatorAttachment = AttachmentCrossPlatform,
                UserVerificationRequirement = UserVerificationPreferred,
                AttestationConveyancePreference = AttestationConveyanceNone,
                CancellationId = cancellationId
            };
            // ThrowOnFailure runs before the try, so a failed call never reaches the free; on
            // success the pointer belongs to webauthn.dll and must go back through
            // WebAuthNFreeCredentialAttestation.
            ThrowOnFailure(WebAuthNAuthenticatorMakeCredential(
                windowHandle,
                ref relyingParty,
                ref user,
                ref credentialParameters,
                ref clientData,
                ref options,
                out var attestationPointer));
            try
            {
                // Everything needed is copied into managed arrays before the finally frees the
                // native struct.
                var attestation = Marshal.PtrToStructure<CredentialAttestation>(attestationPointer);
                return new WindowsWebAuthnRegistrationResponse(
                    Copy(attestation.CredentialId, attestation.CredentialIdLength),
                    Copy(attestation.AttestationObject, attestation.AttestationObjectLength),
                    attestation.Version >= 3 ? attestation.UsedTransport : 0);
            }
            finally
            {
                WebAuthNFreeCredentialAttestation(attestationPointer);
            }
        }, cancellationToken);
    }

    public Task<WindowsWebAuthnAssertionResponse> GetAssertionAsync(
        IntPtr windowHandle,
        string relyingPartyId,
        byte[] clientDataJson,
        byte[][] allowedCredentialIds,
        CancellationToken cancellationToken)
    {
        return RunAsync(cancellationId =>
        {
            using var memory = new NativeMemory();
            var clientData = CreateClientData(memory, clientDataJson);
            // Fields not set here, including Extensions, Flags and the two U2F pointers, stay
            // zero.
            var options = new GetAssertionOptions
            {
                Version = 3,
                TimeoutMilliseconds = TimeoutMilliseconds,
                CredentialList = CreateCredentials(memory, allowedCredentialIds, memory.String("public-key")),
                AuthenticatorAttachment = AttachmentCrossPlatform,
                UserVerificationRequirement = UserVerificationPreferred,
                CancellationId = cancellationId
            };
            // CharSet.Unicode marshals relyingPartyId as a UTF-16 string for this call.
            ThrowOnFailure(WebAuthNAuthenticatorGetAssertion(
                windowHandle,
                relyingPartyId,
                ref clientData,
                ref options,
                out var assertionPointer));
            try
            {
                // The credential id is read from the nested Credential struct; all four buffers
                // are copied before WebAuthNFreeAssertion runs.
                var assertion = Marshal.PtrToStructure<Assertion>(assertionPointer);
                return new WindowsWebAuthnAssertionResponse(
                    Copy(assertion.Credential.Id, assertion.Credential.IdLength),
                    Copy(assertion.AuthenticatorData, assertion.AuthenticatorDataLength),
                    Copy(assertion.Signature, assertion.SignatureLength),
                    Copy(assertion.UserId, assertion.UserIdLength));
            }
            finally
            {
                WebAuthNFreeAssertion(assertionPointer);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Checks the token before scheduling and passes it to Task.Run, so an already-cancelled token
    /// never starts a ceremony. Cancelling later calls WebAuthNCancelCurrentOperation with the
    /// ceremony's GUID to stop the pending native call.
    /// </summary>
    private static Task<T> RunAsync<T>(
        Func<IntPtr, T> ceremony,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            // Allocated before the try, so the finally frees it even when getting the GUID fails.
            var cancellationIdPointer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
            try
            {
                ThrowOnFailure(WebAuthNGetCancellationId(out var cancellationId));
                Marshal.StructureToPtr(cancellationId, cancellationIdPointer, false);
                // The callback uses the captured managed copy of the GUID; the registration is
                // disposed when the ceremony returns or throws.
                using var registration = cancellationToken.Register(
                    () => WebAuthNCancelCurrentOperation(ref cancellationId));
                try
                {
                    return ceremony(cancellationIdPointer);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // ThrowOnFailure's bare exception is rethrown bound to the token when the
                    // token was cancelled, so the task ends as canceled for that token. A user
                    // dismissal without token cancellation propagates unchanged.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(cancellationIdPointer);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The JSON bytes are copied into unmanaged memory, and the hash algorithm name goes as a
    /// UTF-16 string; both are freed with the ceremony's allocator.
    /// </summary>
    private static ClientData CreateClientData(NativeMemory memory, byte[] clientDataJson)
    {
        return new ClientData
        {
            Version = 1,
            ClientDataJsonLength = (uint)clientDataJson.Length,
            ClientDataJson = memory.Bytes(clientDataJson),
            HashAlgorithmId = memory.String("SHA-256")
        };
    }

    /// <summary>
    /// An empty id list gives Count 0 and a null Items pointer instead of a zero-length array
    /// allocation.
    /// </summary>
    private static CountedArray CreateCredentials(
        NativeMemory memory,
        byte[][] credentialIds,
        IntPtr publicKeyType)
    {
        var credentials = credentialIds
            .Select(id => new Credential
            {
                Version = 1,
                IdLength = (uint)id.Length,
                Id = memory.Bytes(id),
                CredentialType = publicKeyType
            })
            .ToArray();
        return new CountedArray
        {
            Count = (uint)credentials.Length,
            Items = credentials.Length == 0 ? IntPtr.Zero : memory.Array(credentials)
        };
    }

    /// <summary>
    /// Any non-negative HRESULT counts as success.
    /// </summary>
    private static void ThrowOnFailure(int result)
    {
        if (result >= 0)
        {
            return;
        }
        if (result is UserCancelled or Win32Cancelled)
        {
            throw new OperationCanceledException();
        }
        // Empty message: the provider then shows its own user text; the HRESULT stays in the inner exception.
        throw new InvalidOperationException(string.Empty, Marshal.GetExceptionForHR(result));
    }

    /// <summary>
    /// A zero length returns an empty array without reading source, so a null source with zero
    /// length is fine.
    /// </summary>
    private static byte[] Copy(IntPtr source, uint length)
    {
        var buffer = new byte[length];
        if (length > 0)
        {
            Marshal.Copy(source, buffer, 0, (int)length);
        }
        return buffer;
    }

    [DllImport(Library)]
    private static extern uint WebAuthNGetApiVersionNumber();

    [DllImport(Library)]
    private static extern int WebAuthNGetCancellationId(out Guid cancellationId);

    [DllImport(Library)]
    private static extern int WebAuthNCancelCurrentOperation(ref Guid cancellationId);

    [DllImport(Library)]
    private static extern int WebAuthNAuthenticatorMakeCredential(
        IntPtr windowHandle,
        ref RpEntityInformation relyingParty,
        ref UserEntityInformation user,
        ref CountedArray parameters,
        ref ClientData clientData,
        ref MakeCredentialOptions options,
        out IntPtr attestation);

    [DllImport(Library, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorGetAssertion(
        IntPtr windowHandle,
        string relyingPartyId,
        ref ClientData clientData,
        ref GetAssertionOptions options,
        out IntPtr assertion);

    [DllImport(Library)]
    private static extern void WebAuthNFreeCredentialAttestation(IntPtr attestation);

    [DllImport(Library)]
    private static extern void WebAuthNFreeAssertion(IntPtr assertion);

    /// <summary>
    /// Tracks every HGlobal block it hands out and frees them all together on Dispose; there is no
    /// per-block free.
    /// </summary>
    private sealed class NativeMemory : IDisposable
    {
        private readonly List<IntPtr> _allocations = new();

        public IntPtr String(string value) => Track(Marshal.StringToHGlobalUni(value));

        public IntPtr Bytes(byte[] value)
        {
            // At least one byte is allocated, so an empty array still gets a non-zero pointer;
            // copying zero bytes does nothing.
            var pointer = Track(Marshal.AllocHGlobal(Math.Max(1, value.Length)));
            Marshal.Copy(value, 0, pointer, value.Length);
            return pointer;
        }

        /// <summary>
        /// Writes the structs back to back at a stride of Marshal.SizeOf; for example two
        /// CoseCredentialParameter values in a 64-bit process take 2 × 24 bytes.
        /// </summary>
        public IntPtr Array<T>(T[] items) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var pointer = Track(Marshal.AllocHGlobal(size * items.Length));
            for (var index = 0; index < items.Length; index++)
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(items[index], pointer + (index * size), false);
            }
            return pointer;
        }

        public void Dispose()
        {
            foreach (var allocation in _allocations)
            {
                Marshal.FreeHGlobal(allocation);
            }
            // Clearing the list makes a second Dispose a no-op instead of a double free.
            _allocations.Clear();
        }

        private IntPtr Track(IntPtr pointer)
        {
            _allocations.Add(pointer);
            return pointer;
        }
    }

    /// <summary>
    /// Field order and types follow the native struct, since it is passed by reference; Icon is
    /// left zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RpEntityInformation
    {
        public uint Version;
        public IntPtr Id;
        public IntPtr Name;
        public IntPtr Icon;
    }

    /// <summary>
    /// IdLength must match the byte count behind Id; Icon stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UserEntityInformation
    {
        public uint Version;
        public uint IdLength;
        public IntPtr Id;
        public IntPtr Name;
        public IntPtr Icon;
        public IntPtr DisplayName;
    }

    /// <summary>
    /// Written into one contiguous block by NativeMemory.Array, so its size sets the stride between
    /// entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CoseCredentialParameter
    {
        public uint Version;
        public IntPtr CredentialType;
        public int Algorithm;
    }

    /// <summary>
    /// ClientDataJsonLength must equal the byte count of the buffer ClientDataJson points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClientData
    {
        public uint Version;
        public uint ClientDataJsonLength;
        public IntPtr ClientDataJson;
        public IntPtr HashAlgorithmId;
    }

    /// <summary>
    /// Used both for allow and exclude lists and, nested by value, inside Assertion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public uint Version;
        public uint IdLength;
        public IntPtr Id;
        public IntPtr CredentialType;
    }

    [StructLayout(LayoutKind.Sequential)]
    // WEBAUTHN_CREDENTIALS, WEBAUTHN_EXTENSIONS and WEBAUTHN_COSE_CREDENTIAL_PARAMETERS share this layout.
    private struct CountedArray
    {
        public uint Count;
        public IntPtr Items;
    }

    /// <summary>
    /// Zero-valued fields that are not set by MakeCredentialAsync are still sent, so every field
    /// must stay in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MakeCredentialOptions
    {
        public uint Version;
        public uint TimeoutMilliseconds;
        public CountedArray CredentialList;
        public CountedArray Extensions;
        public uint AuthenticatorAttachment;
        public int RequireResidentKey;
        public uint UserVerificationRequirement;
        public uint AttestationConveyancePreference;
        public uint Flags;
        public IntPtr CancellationId;
    }

    /// <summary>
    /// The U2F pointers stay zero; CancellationId points at the GUID block owned by RunAsync.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GetAssertionOptions
    {
        public uint Version;
        public uint TimeoutMilliseconds;
        public CountedArray CredentialList;
        public CountedArray Extensions;
        public uint AuthenticatorAttachment;
        public uint UserVerificationRequirement;
        public uint Flags;
        public IntPtr U2fAppId;
        public IntPtr U2fAppIdUsed;
        public IntPtr CancellationId;
    }

    /// <summary>
    /// Only read from native memory; UsedTransport is read only when Version is 3 or more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CredentialAttestation
    {
        public uint Version;
        public IntPtr FormatType;
        public uint AuthenticatorDataLength;
        public IntPtr AuthenticatorData;
        public uint AttestationLength;
        public IntPtr Attestation;
        public uint AttestationDecodeType;
        public IntPtr AttestationDecode;
        public uint AttestationObjectLength;
        public IntPtr AttestationObject;
        public uint CredentialIdLength;
        public IntPtr CredentialId;
        public CountedArray Extensions;
        public uint UsedTransport;
    }

    /// <summary>
    /// Credential is embedded by value, so its Id and IdLength are read straight from this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Assertion
    {
        public uint Version;
        public uint AuthenticatorDataLength;
        public IntPtr AuthenticatorData;
        public uint SignatureLength;
        public IntPtr Signature;
        public Credential Credential;
        public uint UserIdLength;
        public IntPtr UserId;
    }
}
