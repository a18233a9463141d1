using System.Threading;
using System.Threading.Tasks;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Prunes retained diagnostic logs after rotation or at maintenance time.
    /// </summary>
    public interface ILogRetentionPolicy
    {
        /// <summary>
        /// activeFilePath is nullable; ILogWriter.ActiveFilePath has the same type.
        /// </summary>
        Task ApplyAsync(
            string logDirectory,
            string? activeFilePath,
            CancellationToken cancellationToken = default);
    }
}
