/*
 * Holds the current local licence entitlement in memory, changes it through fixed status
 * transitions and writes changes to a repository. Every operation goes through MutateAsync. It
 * takes a single-slot semaphore, computes the next value, writes it when asked and when it
 * differs, then updates Current and raises EntitlementChanged. InitializeAsync loads the stored
 * value without writing it back, while the other operations persist.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Entitlement;

/// <summary>
/// Owns local entitlement transitions. It deliberately contains no hardware ID,
/// payment provider, server verification, or license-key cryptography logic.
/// </summary>
public sealed class LocalEntitlementService : ILocalEntitlementService
{
    private readonly ILocalEntitlementRepository _repository;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalEntitlementService(ILocalEntitlementRepository repository, IClock clock)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Placeholder value until InitializeAsync replaces it with what the repository returns.
        Current = LocalEntitlement.NotConfigured(_clock.UtcNow);
    }

    public LocalEntitlement Current { get; private set; }
    public event EventHandler<LocalEntitlement>? EntitlementChanged;

    public Task<LocalEntitlement> InitializeAsync(CancellationToken cancellationToken = default) =>
        MutateAsync(async () => await _repository.ReadAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken);

    public Task<LocalEntitlement> ConfigureMonthlyAsync(
        LicensePlan plan,
        DateTimeOffset periodEndsUtc,
        CancellationToken cancellationToken = default) =>
        MutateAsync(() => Task.FromResult(new LocalEntitlement(
            1,
            plan,
            LicensePaymentModel.Monthly,
            periodEndsUtc > _clock.UtcNow
                ? LocalEntitlementStatus.MonthlyActive
                : LocalEntitlementStatus.MonthlyExpired,
            periodEndsUtc,
            _clock.UtcNow)), cancellationToken, persist: true);

    public Task<LocalEntitlement> CancelMonthlyAsync(CancellationToken cancellationToken = default) =>
        TransitionAsync(current => current.Status == LocalEntitlementStatus.MonthlyActive
            ? current with { Status = LocalEntitlementStatus.MonthlyCancelledPendingEnd, UpdatedUtc = _clock.UtcNow }
            : current, cancellationToken);

    public Task<LocalEntitlement> ReactivateMonthlyAsync(CancellationToken cancellationToken = default) =>
        TransitionAsync(current => current.Status == LocalEntitlementStatus.MonthlyCancelledPendingEnd &&
                                  current.PeriodEndsUtc > _clock.UtcNow
            ? current with { Status = LocalEntitlementStatus.MonthlyActive, UpdatedUtc = _clock.UtcNow }
            : current, cancellationToken);

    public Task<LocalEntitlement> ConvertToPermanentAsync(CancellationToken cancellationToken = default) =>
        TransitionAsync(current => current.Status == LocalEntitlementStatus.PermanentActive
            ? current
            : current with
            {
                PaymentModel = LicensePaymentModel.Permanent,
                Status = LocalEntitlementStatus.PermanentActive,
                PeriodEndsUtc = null,
                UpdatedUtc = _clock.UtcNow
            }, cancellationToken);

    public Task<LocalEntitlement> EvaluateTimeAsync(CancellationToken cancellationToken = default) =>
        TransitionAsync(current => current.Status is LocalEntitlementStatus.MonthlyActive
            or LocalEntitlementStatus.MonthlyCancelledPendingEnd &&
                                  current.PeriodEndsUtc <= _clock.UtcNow
            ? current with { Status = LocalEntitlementStatus.MonthlyExpired, UpdatedUtc = _clock.UtcNow }
            : current, cancellationToken);

    private Task<LocalEntitlement> TransitionAsync(
        Func<LocalEntitlement, LocalEntitlement> transition,
        CancellationToken cancellationToken) =>
        MutateAsync(() => Task.FromResult(transition(Current)), cancellationToken, persist: true);

    private async Task<LocalEntitlement> MutateAsync(
        Func<Task<LocalEntitlement>> operation,
        CancellationToken cancellationToken,
        bool persist = false)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var next = await operation().ConfigureAwait(false);
            // Compared by value, so an unchanged transition writes nothing; if the write throws,
            // Current stays as it was and no event is raised.
            if (persist && next != Current)
            {
                await _repository.WriteAsync(next, cancellationToken).ConfigureAwait(false);
            }

            var changed = next != Current;
            Current = next;
            if (changed)
            {
                // Raised after Current is updated and while the gate is still held.
                EntitlementChanged?.Invoke(this, next);
            }

            return next;
        }
        finally
        {
            _gate.Release();
        }
    }
}
