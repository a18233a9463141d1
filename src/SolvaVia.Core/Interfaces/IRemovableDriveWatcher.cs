/*
 * Start and Stop controls plus two events whose payload is a drive string.
 */
namespace SolvaVia.Core.Interfaces;

public interface IRemovableDriveWatcher
{
    event EventHandler<string>? DriveArrived;

    event EventHandler<string>? DriveRemoved;

    void Start();

    void Stop();
}
