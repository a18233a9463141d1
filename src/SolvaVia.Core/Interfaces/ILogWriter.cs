using System;
using System.Threading;
using System.Threading.Tasks;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Serialized sync/async write facade used by the application logger.
    /// </summary>
    public interface ILogWriter : IAsyncDisposable
    {
        /// <summary>
        /// Nullable; ILogRetentionPolicy.ApplyAsync accepts a path of the same type.
        /// </summary>
        string? ActiveFilePath { get; }
        Task<bool> WriteAsync(ApplicationEvent applicationEvent, CancellationToken cancellationToken = default);
        Task FlushAsync(CancellationToken cancellationToken = default);
    }
}
