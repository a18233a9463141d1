/*
 * Holds the policy level in memory, starting from the default level until InitializeAsync loads
 * the stored one, and persists a new level on request. One semaphore serializes loading and
 * saving, so the two never interleave.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

/// <summary>The trust policy level chosen by the owner, read from and saved to its repository.</summary>
public sealed class TrustPolicySettingsService : ITrustPolicySettingsService
{
    private readonly ITrustPolicySettingsRepository _repository;
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    public TrustPolicySettingsService(ITrustPolicySettingsRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public event EventHandler<TrustPolicyLevel>? PolicyChanged;

    public TrustPolicyLevel CurrentLevel { get; private set; } = TrustPolicySettings.CreateDefault().Level;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Waited for outside the try, so a cancelled wait, which never took the semaphore, does
        // not release it.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CurrentLevel = (await _repository.LoadAsync(cancellationToken).ConfigureAwait(false)).Level;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<bool> TrySaveAsync(TrustPolicyLevel level, CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _repository.SaveAsync(new TrustPolicySettings(TrustPolicySettings.CurrentVersion, level), cancellationToken)
                .ConfigureAwait(false);
            // Assigned only after the save returns, so a failed save leaves the previous level in
            // place.
            CurrentLevel = level;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only these file-access failures turn into false; any other exception from the
            // repository propagates.
            return false;
        }
        finally
        {
            _operationLock.Release();
        }

        // Raised after the semaphore is released, so a handler can call TrySaveAsync without
        // blocking on it; it fires on every successful save, even when the level did not change.
        PolicyChanged?.Invoke(this, level);
        return true;
    }
}
