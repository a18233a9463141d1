/*
 * Holds the current ApplicationSettings and a SettingsServiceStatus; initialize and save return
 * result objects, and SettingsChanged carries SettingsChangedEventArgs.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ISettingsService
{
    event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    ApplicationSettings Current { get; }

    SettingsServiceStatus Status { get; }

    Task<SettingsInitializationResult> InitializeAsync(CancellationToken cancellationToken = default);

    Task<SettingsOperationResult> SaveAsync(
        ApplicationSettings settings,
        CancellationToken cancellationToken = default);
}
