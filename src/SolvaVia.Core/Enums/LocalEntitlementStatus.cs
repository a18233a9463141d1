/*
 * Local license state, separating monthly active, cancelled and expired from permanent, invalid
 * and unknown; zero is NotConfigured.
 */
namespace SolvaVia.Core.Enums
{
    public enum LocalEntitlementStatus
    {
        NotConfigured = 0,
        MonthlyActive,
        MonthlyCancelledPendingEnd,
        MonthlyExpired,
        PermanentActive,
        Invalid,
        Unknown,
    }
}
