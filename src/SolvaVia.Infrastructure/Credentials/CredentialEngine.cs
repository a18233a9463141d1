using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;

namespace SolvaVia.Infrastructure.Credentials;

/// <summary>
/// The owner's local password: a PBKDF2-SHA256 verifier with a random salt in the configured file,
/// the policy's length rules and a temporary block after the policy's free failed attempts.
/// The callers own the password's chars and wipe them; the derived bytes are wiped here.
/// </summary>
public sealed class CredentialEngine : ICredentialEngine
{
    private const string HashAlgorithm = "PBKDF2-SHA256";
    private const int SaltSize = 32;
    private const int HashSize = 32;

    private readonly CredentialConfiguration _configuration;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// The failure count and block exist only in this instance; a new engine starts unblocked.
    /// </summary>
    private int _failedAttempts;
    private DateTimeOffset _blockedUntilUtc;

    public CredentialEngine(CredentialConfiguration configuration, TimeProvider? timeProvider = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<CredentialStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var read = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // The record is examined only after the three failure states, so a non-null Record is
        // expected at that point.
        return read.Status switch
        {
            CredentialStoreReadStatus.Missing => CredentialStatus.NotInitialized,
            CredentialStoreReadStatus.Corrupted => CredentialStatus.Corrupted,
            CredentialStoreReadStatus.Unavailable => CredentialStatus.StoreUnavailable,
            _ when !IsSupported(read.Record!) => CredentialStatus.UnsupportedVersion,
            _ => CredentialStatus.Ready
        };
    }

    public async Task<CredentialInitializationResult> InitializeAsync(
        ReadOnlyMemory<char> password,
        ReadOnlyMemory<char> confirmation,
        CancellationToken cancellationToken = default)
    {
        // One lock serialises initialise, verify and delete, so the failure counter and the file
        // see one operation at a time; GetStatusAsync only reads and does not take it.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An existing, corrupted or unreadable store is never overwritten by initialisation.
            var read = await LoadAsync(cancellationToken).ConfigureAwait(false);
            switch (read.Status)
            {
                case CredentialStoreReadStatus.Success:
                    return Initialization(CredentialInitializationStatus.AlreadyInitialized, "Credential_AlreadyInitialized");
                case CredentialStoreReadStatus.Corrupted:
                    return Initialization(CredentialInitializationStatus.StoreCorrupted, "Credential_StoreCorrupted");
                case CredentialStoreReadStatus.Unavailable:
                    return Initialization(CredentialInitializationStatus.StoreUnavailable, "Credential_StoreUnavailable");
            }

            // Compares the UTF-16 bytes in fixed time for equal lengths; different lengths return
            // false at once.
            if (!CryptographicOperations.FixedTimeEquals(
                    MemoryMarshal.AsBytes(password.Span),
                    MemoryMarshal.AsBytes(confirmation.Span)))
            {
                return Initialization(CredentialInitializationStatus.ConfirmationMismatch, "Credential_ConfirmationMismatch");
            }

            // Null means the password is acceptable; otherwise the policy's message is returned as
            // it is.
            var policyMessage = _configuration.Policy.ValidatePassword(password.Span);
            if (policyMessage is not null)
            {
                return CredentialInitializationResult.Create(CredentialInitializationStatus.PolicyRejected, policyMessage);
            }

            // The iteration count is stored in the record, and verification uses the stored count,
            // so a later policy change affects only new credentials.
            var iterations = _configuration.Policy.Pbkdf2Iterations;
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            // PBKDF2 is CPU-bound, so it runs on the thread pool; the token only prevents it from
            // starting.
            var hash = await Task.Run(() => Derive(password, salt, iterations), cancellationToken).ConfigureAwait(false);
            var record = new CredentialRecord(
                CredentialRecord.CurrentFormatVersion,
                new SecureCredential(HashAlgorithm, Convert.ToBase64String(salt), Convert.ToBase64String(hash), iterations),
                _timeProvider.GetUtcNow());
            // Only the raw byte array is wiped; the record keeps its Base64 form.
            CryptographicOperations.ZeroMemory(hash);
            try
            {
                await AtomicJsonFile.WriteAsync(_configuration.FilePath, record, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Initialization(CredentialInitializationStatus.StoreUnavailable, "Credential_StoreUnavailable");
            }

            // A new credential starts with no failures and no block.
            ResetFailures();
            return Initialization(CredentialInitializationStatus.Created, "Credential_Created");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<CredentialVerificationResult> VerifyAsync(
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await VerifyCoreAsync(password, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<CredentialVerificationResult> DeleteAsync(
        ReadOnlyMemory<char> currentPassword,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var verification = await VerifyCoreAsync(currentPassword, cancellationToken).ConfigureAwait(false);
            if (!verification.IsSuccess)
            {
                return verification;
            }

            try
            {
                File.Delete(_configuration.FilePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Verification(CredentialVerificationStatus.StoreUnavailable, "Credential_StoreUnavailable");
            }

            return Verification(CredentialVerificationStatus.Success, "Credential_Deleted");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task<CredentialVerificationResult> VerifyCoreAsync(
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        // Checked before the file is read, so an attempt during a block costs no derivation and is
        // not counted as a failure.
        if (now < _blockedUntilUtc)
        {
            return Blocked(_blockedUntilUtc - now);
        }

        var read = await LoadAsync(cancellationToken).ConfigureAwait(false);
        switch (read.Status)
        {
            case CredentialStoreReadStatus.Missing:
                return Verification(CredentialVerificationStatus.NotInitialized, "Credential_NotInitialized");
            case CredentialStoreReadStatus.Corrupted:
                return Verification(CredentialVerificationStatus.StoreCorrupted, "Credential_StoreCorrupted");
            case CredentialStoreReadStatus.Unavailable:
                return Verification(CredentialVerificationStatus.StoreUnavailable, "Credential_StoreUnavailable");
        }

        var credential = read.Record!.Credential;
        if (!IsSupported(read.Record))
        {
            return Verification(CredentialVerificationStatus.UnsupportedVersion, "Credential_UnsupportedVersion");
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(credential.Salt);
            expected = Convert.FromBase64String(credential.Hash);
        }
        catch (FormatException)
        {
            // Bad Base64 is reported as corruption, not as a wrong password, and leaves the
            // failure count untouched.
            return Verification(CredentialVerificationStatus.StoreCorrupted, "Credential_StoreCorrupted");
        }

        var actual = await Task.Run(() => Derive(password, salt, credential.Iterations), cancellationToken).ConfigureAwait(false);
        var matches = CryptographicOperations.FixedTimeEquals(actual, expected);
        CryptographicOperations.ZeroMemory(actual);
        if (matches)
        {
            ResetFailures();
            return Verification(CredentialVerificationStatus.Success, "Credential_Verified");
        }

        // The count is only reset by a success, so after a block expires every further failure
        // blocks again for longer.
        _failedAttempts++;
        var policy = _configuration.Policy;
        if (_failedAttempts < policy.FreeAttempts)
        {
            return Verification(CredentialVerificationStatus.InvalidPassword, "Credential_InvalidPassword");
        }

        // Example with FreeAttempts 3 and InitialDelay 1 s: failures 1 and 2 return
        // InvalidPassword; failures 3, 4 and 5 block for 1, 2 and 4 s, until MaximumDelay caps it.
        // The shift is capped at 16, at most 65 536 times InitialDelay.
        var doublings = Math.Min(_failedAttempts - policy.FreeAttempts, 16);
        var delay = TimeSpan.FromTicks(Math.Min(policy.MaximumDelay.Ticks, policy.InitialDelay.Ticks << doublings));
        _blockedUntilUtc = now + delay;
        return Blocked(delay);
    }

    private async Task<CredentialStoreReadResult> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var record = await AtomicJsonFile.ReadIfExistsAsync<CredentialRecord>(_configuration.FilePath, cancellationToken).ConfigureAwait(false);
            // A record without a credential counts as corrupt, not as missing.
            return record is null ? CredentialStoreReadResult.Missing()
                : record.Credential is null ? CredentialStoreReadResult.Corrupted("CREDENTIAL_EMPTY")
                : CredentialStoreReadResult.Success(record);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return CredentialStoreReadResult.Corrupted("CREDENTIAL_CORRUPTED");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is reported.
            return CredentialStoreReadResult.Unavailable(exception.GetType().Name);
        }
    }

    /// <summary>
    /// Both the format version and the algorithm must match exactly; any other record is
    /// UnsupportedVersion rather than a failed verification.
    /// </summary>
    private static bool IsSupported(CredentialRecord record) =>
        record.FormatVersion == CredentialRecord.CurrentFormatVersion
        && record.Credential.HashAlgorithm == HashAlgorithm;

    private static byte[] Derive(ReadOnlyMemory<char> password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password.Span, salt, iterations, HashAlgorithmName.SHA256, HashSize);

    private void ResetFailures()
    {
        _failedAttempts = 0;
        _blockedUntilUtc = default;
    }

    private static CredentialVerificationResult Blocked(TimeSpan retryAfter) =>
        CredentialVerificationResult.Create(
            CredentialVerificationStatus.TemporarilyBlocked,
            UiStrings.Format("Credential_BlockedFormat", Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds))),
            retryAfter);

    private static CredentialVerificationResult Verification(CredentialVerificationStatus status, string key) =>
        CredentialVerificationResult.Create(status, UiStrings.Get(key));

    private static CredentialInitializationResult Initialization(CredentialInitializationStatus status, string key) =>
        CredentialInitializationResult.Create(status, UiStrings.Get(key));
}
