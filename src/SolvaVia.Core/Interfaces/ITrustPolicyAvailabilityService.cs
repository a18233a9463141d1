/*
 * Reports trust policy availability; the default RefreshAsync completes at once and does nothing.
 */
using SolvaVia.Core.Models;
namespace SolvaVia.Core.Interfaces;
public interface ITrustPolicyAvailabilityService
{
    TrustPolicyAvailability GetAvailability();
    Task RefreshAsync(CancellationToken cancellationToken=default)=>Task.CompletedTask;
}
