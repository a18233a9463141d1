/*
 * Sends an informational notification through the adapter, but only when the current settings
 * enable notifications; otherwise it returns Disabled without calling the adapter. Cancellation of
 * the caller's token propagates, and any other exception from the adapter becomes a Failed result.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Notifications;

public sealed class LocalNotificationService : ILocalNotificationService
{
    private readonly ISettingsService _settings;
    private readonly ILocalNotificationAdapter _adapter;
    public LocalNotificationService(ISettingsService settings, ILocalNotificationAdapter adapter)
    {
        _settings = settings; _adapter = adapter;
    }

    public async Task<LocalNotificationResult> SendInformationalAsync(LocalNotification notification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // Settings are read on every call, so a change to ShowNotifications applies from the next
        // send.
        if (!_settings.Current.ShowNotifications)
            return LocalNotificationResult.Disabled;

        try { return await _adapter.SendAsync(notification, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return LocalNotificationResult.Failed; }
    }
}
