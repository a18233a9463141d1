/*
 * Maps a drive letter to a fixed file under a SolvaVia folder at that drive's root, and checks,
 * reads, writes or deletes it as JSON through AtomicJsonFile. Content problems on read become a
 * null result. I/O and access failures are rethrown as RecoveryMediaIoException, with the original
 * kept as the inner exception.
 */
using System.Text.Json;
using SolvaVia.Infrastructure.Storage;

namespace SolvaVia.Infrastructure.RecoveryMedia;

// A JSON file in the SolvaVia folder at the root of a recovery drive; I/O failures become RecoveryMediaIoException.
internal sealed class RecoveryDriveFile
{
    private readonly string _fileName;

    public RecoveryDriveFile(string fileName)
    {
        _fileName = fileName;
    }

    public string PathOn(string driveLetter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveLetter);
        var root = driveLetter.Trim();
        if (root.EndsWith(':'))
        {
            root += Path.DirectorySeparatorChar;
        }

        return Path.Combine(root, "SolvaVia", _fileName);
    }

    public Task<bool> ExistsAsync(string driveLetter, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // File.Exists reports false instead of throwing when the drive is gone or unreadable, so a
        // vanished drive reads as having no file.
        return Task.FromResult(File.Exists(PathOn(driveLetter)));
    }

    public async Task<T?> TryReadAsync<T>(string driveLetter, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await AtomicJsonFile.ReadIfExistsAsync<T>(PathOn(driveLetter), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or NotSupportedException)
        {
            // Malformed JSON, a literal null document (InvalidDataException from
            // ReadIfExistsAsync) or an unsupported shape all count as no usable file.
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new RecoveryMediaIoException(exception.Message, exception);
        }
    }

    public async Task WriteAsync<T>(string driveLetter, T value, CancellationToken cancellationToken)
    {
        try
        {
            await AtomicJsonFile.WriteAsync(PathOn(driveLetter), value, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new RecoveryMediaIoException(exception.Message, exception);
        }
    }

    public Task DeleteAsync(string driveLetter, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            File.Delete(PathOn(driveLetter));
            return Task.CompletedTask;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new RecoveryMediaIoException(exception.Message, exception);
        }
    }
}
