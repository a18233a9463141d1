using System.Threading.Tasks;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Authorizes informational notifications before delegation to a native
/// adapter. Sensitive presentation must suppress every delivery.
/// </summary>
public interface ILocalNotificationService
{
    /// <summary>
    /// The result is one of Sent, Disabled, Unavailable or Failed.
    /// </summary>
    Task<LocalNotificationResult> SendInformationalAsync(
        LocalNotification notification,
        CancellationToken cancellationToken = default);
}
