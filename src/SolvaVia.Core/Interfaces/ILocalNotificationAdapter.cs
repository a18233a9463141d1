using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Native notification mechanism used only when delivery is not suppressed by
/// sensitive presentation state. WinUI or Win32 may implement this later.
/// </summary>
public interface ILocalNotificationAdapter
{
    /// <summary>
    /// Delivery only; the suppression decision is made before this, in ILocalNotificationService.
    /// </summary>
    Task<LocalNotificationResult> SendAsync(
        LocalNotification notification,
        CancellationToken cancellationToken = default);
}
