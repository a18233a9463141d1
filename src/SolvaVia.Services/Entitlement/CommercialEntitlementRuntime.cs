/*
 * Keeps one installation's commercial entitlement receipt in a local store and hands each verified
 * result to the controller. InitializeAsync reloads the installation id and cached receipt, checks
 * the clock against the last-seen time, re-verifies the receipt and saves a refreshed last-seen
 * time. ImportAsync verifies a newly received receipt and saves it as the cache before applying
 * it. Both hold one semaphore for the whole sequence and share the installation id and cache
 * fields. Each classified failure becomes a preserve call with a reason code instead of an apply,
 * and exceptions outside the classifier lists propagate.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Services.Entitlement;

/// <summary>
/// Runs the production channel's atomic verify-store-apply sequence. The store
/// saves monotonic non-authoritative context only. The controller makes the
/// authority decision and applies the verified safety consequence. Store
/// availability failures never clear the last authenticated cached entitlement.
/// </summary>
public sealed class CommercialEntitlementRuntime
{
    /// <summary>
    /// Used only by InitializeAsync; ImportAsync does no rollback check.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
    private readonly ICommercialEntitlementStore _store;
    private readonly CommercialEntitlementConfiguration _configuration;
    private readonly CommercialEntitlementController _controller;
    private readonly IClock _clock;
    /// <summary>
    /// Single-slot gate that keeps initialize and import from interleaving their load, verify, save
    /// and apply steps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _installationId;
    private CommercialEntitlementCache? _cache;

    public CommercialEntitlementRuntime(
        ICommercialEntitlementStore store,
        CommercialEntitlementConfiguration configuration,
        CommercialEntitlementController controller,
        IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public CommercialEntitlementConfiguration Configuration => _configuration;
    public CommercialAccessSnapshot Access => _controller.Access.Current;

    public async Task<CommercialEntitlementApplicationResult> InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        // A disabled channel returns before taking the gate and never touches the store.
        if (!_configuration.Enabled)
        {
            return _controller.PreserveOnUnavailable("ENTITLEMENT_PRODUCTION_CHANNEL_DISABLED");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Store failures are split by type: I/O, access and crypto errors mean the store could
            // not be used, while data, JSON and format errors mean the stored cache was read but
            // rejected.
            try
            {
                _installationId = await _store.GetOrCreateInstallationIdAsync(cancellationToken)
                    .ConfigureAwait(false);
                _cache = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsAvailabilityFailure(exception))
            {
                return _controller.PreserveOnUnavailable("LOCAL_ENTITLEMENT_STORE_UNAVAILABLE");
            }
            catch (Exception exception) when (IsLocalCacheRejection(exception))
            {
                return _controller.PreserveOnRejected("LOCAL_ENTITLEMENT_CACHE_REJECTED");
            }

            if (_cache is null)
            {
                return _controller.PreserveOnUnavailable("AUTHENTICATED_ENTITLEMENT_MISSING");
            }

            var now = _clock.UtcNow;
            // With LastSeenUtc at 12:00 and the five-minute tolerance, a clock reading of 11:56
            // continues, while 11:54 is treated as a rollback and nothing is verified or saved.
            if (now < _cache.LastSeenUtc - ClockRollbackTolerance)
            {
                return _controller.PreserveOnUnavailable("LOCAL_CLOCK_ROLLBACK_UNKNOWN");
            }

            VerifiedCommercialEntitlement verified;
            try
            {
                verified = SignedEntitlement.Verify(
                    _cache.Receipt,
                    _configuration,
                    _installationId,
                    now,
                    _cache.LatestIssuedUtc);
            }
            catch (Exception exception) when (IsReceiptRejection(exception))
            {
                return _controller.PreserveOnRejected("CACHED_ENTITLEMENT_REJECTED");
            }

            // An expired receipt is applied only when an earlier import confirmed the expiry and
            // its issue time is not before its grace end; otherwise the state is reported as
            // unknown.
            if (verified.State == CommercialEntitlementState.Expired &&
                (!_cache.ExpiryLocallyConfirmed || verified.IssuedAt < verified.GraceUntil))
            {
                return _controller.PreserveOnUnavailable(
                    "UNREFRESHED_EXPIRY_PRESERVED_AS_UNKNOWN");
            }

            // Refreshing the last-seen time feeds the rollback check of the next initialization,
            // and the record copy leaves every other field as loaded.
            _cache = _cache with { LastSeenUtc = now };
            try
            {
                await _store.SaveAsync(_cache, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsAvailabilityFailure(exception))
            {
                // For a non-expired receipt a failed save is ignored and the verified entitlement
                // is still applied; only an expired one is withheld when the save fails.
                if (verified.State == CommercialEntitlementState.Expired)
                {
                    return _controller.PreserveOnUnavailable(
                        "LOCAL_ENTITLEMENT_STORE_UNAVAILABLE");
                }
            }

            return await _controller.ApplyAsync(verified, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CommercialEntitlementApplicationResult> ImportAsync(
        string receipt,
        CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
        {
            return _controller.PreserveOnUnavailable("ENTITLEMENT_PRODUCTION_CHANNEL_DISABLED");
        }

        if (string.IsNullOrWhiteSpace(receipt))
        {
            return _controller.PreserveOnRejected("RECEIVED_ENTITLEMENT_EMPTY");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // Unlike InitializeAsync, values already in memory are kept, and the store is read
                // only for a field that is still null.
                _installationId ??= await _store.GetOrCreateInstallationIdAsync(cancellationToken)
                    .ConfigureAwait(false);
                _cache ??= await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsAvailabilityFailure(exception))
            {
                return _controller.PreserveOnUnavailable("LOCAL_ENTITLEMENT_STORE_UNAVAILABLE");
            }
            catch (Exception exception) when (IsLocalCacheRejection(exception))
            {
                return _controller.PreserveOnRejected("LOCAL_ENTITLEMENT_CACHE_REJECTED");
            }

            var now = _clock.UtcNow;
            VerifiedCommercialEntitlement verified;
            try
            {
                verified = SignedEntitlement.Verify(
                    receipt,
                    _configuration,
                    _installationId,
                    now,
                    _cache?.LatestIssuedUtc ?? default);
            }
            catch (Exception exception) when (IsReceiptRejection(exception))
            {
                return _controller.PreserveOnRejected("RECEIVED_ENTITLEMENT_REJECTED");
            }

            // Unlike InitializeAsync, there is no locally confirmed check here, because an expired
            // receipt that passes is saved below with ExpiryLocallyConfirmed set.
            if (verified.State == CommercialEntitlementState.Expired &&
                verified.IssuedAt < verified.GraceUntil)
            {
                return _controller.PreserveOnUnavailable(
                    "UNREFRESHED_EXPIRY_PRESERVED_AS_UNKNOWN");
            }

            var next = new CommercialEntitlementCache(
                SchemaVersion: 1,
                Receipt: receipt,
                LastSeenUtc: now,
                LatestIssuedUtc: verified.IssuedAt,
                ExpiryLocallyConfirmed: verified.State == CommercialEntitlementState.Expired);
            try
            {
                await _store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsAvailabilityFailure(exception))
            {
                return _controller.PreserveOnUnavailable("LOCAL_ENTITLEMENT_STORE_UNAVAILABLE");
            }

            // The in-memory cache is replaced only after the save succeeds, so a failed save keeps
            // the previously loaded cache in memory.
            _cache = next;
            return await _controller.ApplyAsync(verified, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Not gated and reads no state: a blank name yields the generic code; otherwise, for example,
    /// "billing" becomes "BILLING_UNAVAILABLE".
    /// </summary>
    public CommercialEntitlementApplicationResult ReportProviderUnavailable(string provider)
    {
        return _controller.PreserveOnUnavailable(
            string.IsNullOrWhiteSpace(provider)
                ? "COMMERCIAL_PROVIDER_UNAVAILABLE"
                : $"{provider.ToUpperInvariant()}_UNAVAILABLE");
    }

    /// <summary>
    /// CryptographicException also appears in IsReceiptRejection, but the two lists guard separate
    /// try blocks, so no call site consults both.
    /// </summary>
    private static bool IsAvailabilityFailure(Exception exception) =>
        exception is IOException or
        UnauthorizedAccessException or
        CryptographicException or
        NotSupportedException;

    private static bool IsLocalCacheRejection(Exception exception) =>
        exception is InvalidDataException or
        JsonException or
        FormatException;

    /// <summary>
    /// Any of these thrown during verification marks the receipt rejected, and ArgumentException
    /// also matches its subclasses.
    /// </summary>
    private static bool IsReceiptRejection(Exception exception) =>
        exception is InvalidDataException or
        InvalidOperationException or
        JsonException or
        CryptographicException or
        FormatException or
        ArgumentException;
}
