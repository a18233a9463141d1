using System.Threading.Tasks;
using System.Threading;

namespace SolvaVia.Core.Interfaces
{
    using SolvaVia.Core.Models;

    /// <summary>
    /// Write-oriented diagnostic dependency used by the host shutdown path.
    /// </summary>
    public interface IApplicationEventLogger
    {
        /// <summary>
        /// Returns the write outcome as a bool; the token defaults to none.
        /// </summary>
        Task<bool> WriteAsync(ApplicationEvent applicationEvent, CancellationToken cancellationToken = default);
    }
}
