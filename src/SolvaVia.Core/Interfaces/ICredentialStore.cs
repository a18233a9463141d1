/*
 * Persistence contract for one credential record: load into a read result, save a record, or
 * delete with no argument.
 */
using System.Threading;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ICredentialStore
{
    Task<CredentialStoreReadResult> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CredentialRecord record, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
}
