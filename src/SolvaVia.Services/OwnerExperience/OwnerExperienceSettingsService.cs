/*
 * Keeps the current owner experience settings in memory, starting from defaults. InitializeAsync
 * replaces them with what the repository loads, or with fresh defaults when the load returns null.
 * SaveAsync replaces them once the repository save succeeds. A single-slot semaphore keeps loads
 * and saves from interleaving.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.OwnerExperience;

public sealed class OwnerExperienceSettingsService : IOwnerExperienceSettingsService
{
    private readonly IOwnerExperienceSettingsRepository _repository;
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    public event EventHandler<OwnerExperienceSettings>? SettingsChanged;

    private OwnerExperienceSettings _current = OwnerExperienceSettings.CreateDefault();
    public OwnerExperienceSettingsService(IOwnerExperienceSettingsRepository repository) => _repository = repository;
    public OwnerExperienceSettings Current => _current;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            _current = loaded ?? OwnerExperienceSettings.CreateDefault();
        }
        finally { _operationLock.Release(); }
    }

    public async Task SaveAsync(OwnerExperienceSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // _current changes only after the repository save returns, so a failed save keeps the old
        // settings and raises no SettingsChanged event.
        try { await _repository.SaveAsync(settings, cancellationToken).ConfigureAwait(false); _current = settings; }
        finally { _operationLock.Release(); }
        // Raised after the lock is released, so a handler that calls SaveAsync again does not
        // block on the semaphore this call held.
        SettingsChanged?.Invoke(this, settings);
    }
}
