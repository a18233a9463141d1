/*
 * Outcome returned by both the notification service and the native notification adapter.
 */
namespace SolvaVia.Core.Enums
{
    public enum LocalNotificationResult
    {
        Sent = 0,
        Disabled,
        Unavailable,
        Failed,
    }
}
