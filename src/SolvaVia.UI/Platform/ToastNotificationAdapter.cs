/*
 * Sends a LocalNotification as a Windows toast. It first registers the application id under the
 * current user's AppUserModelId key. It then checks whether the notifier for that id is enabled,
 * builds a ToastGeneric payload from the escaped title and message, and shows it. The result is
 * Sent, Disabled when the notifier setting isn't Enabled, or Unavailable when any step throws.
 */
using System.Security;
using Microsoft.Win32;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace SolvaVia.UI.Platform;

/// <summary>
/// Shows a local notification as a Windows toast under the application's user model id.
/// </summary>
public sealed class ToastNotificationAdapter : ILocalNotificationAdapter
{
    private readonly string _applicationId;

    public ToastNotificationAdapter(string applicationId = "SolvaVia")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        _applicationId = applicationId;
    }

    public Task<LocalNotificationResult> SendAsync(LocalNotification notification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // An unpackaged app's toasts reach Windows only under an AUMID registered for the current user.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + _applicationId, true))
                key.SetValue("DisplayName", _applicationId);
            var notifier = ToastNotificationManager.CreateToastNotifier(_applicationId);
            // Any setting other than Enabled, such as disabled for the user or by group policy,
            // returns before content is built.
            if (notifier.Setting != NotificationSetting.Enabled) return Task.FromResult(LocalNotificationResult.Disabled);
            var content = new XmlDocument();
            // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities. A title
            // such as A<B therefore stays text and doesn't break LoadXml.
            content.LoadXml(
                "<toast><visual><binding template=\"ToastGeneric\"><text>"
                + SecurityElement.Escape(notification.Title)
                + "</text><text>"
                + SecurityElement.Escape(notification.Message)
                + "</text></binding></visual></toast>");
            notifier.Show(new ToastNotification(content));
            return Task.FromResult(LocalNotificationResult.Sent);
        }
        catch (Exception)
        {
            // Registry, WinRT and XML failures all collapse into Unavailable instead of
            // propagating.
            return Task.FromResult(LocalNotificationResult.Unavailable);
        }
    }
}
