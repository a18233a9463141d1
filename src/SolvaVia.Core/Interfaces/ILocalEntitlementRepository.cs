/*
 * Storage contract for the local entitlement, read and written as one object, with cancellation.
 */
using System.Threading.Tasks;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ILocalEntitlementRepository
{
    Task<LocalEntitlement> ReadAsync(CancellationToken cancellationToken = default);
    Task WriteAsync(LocalEntitlement entitlement, CancellationToken cancellationToken = default);
}
