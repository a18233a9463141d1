/*
 * Declares a settings holder with a Current OwnerExperienceSettings value, cancellable async
 * initialize and save calls, and a SettingsChanged event that carries settings.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IOwnerExperienceSettingsService
{
    event EventHandler<OwnerExperienceSettings> SettingsChanged;

    OwnerExperienceSettings Current { get; }

    System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task SaveAsync(OwnerExperienceSettings settings, CancellationToken cancellationToken = default);
}
