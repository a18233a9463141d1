namespace SolvaVia.Updater.Bridge;

/// <summary>
/// Swaps an extracted, verified payload into <c>Current</c>, keeping the old <c>Current</c> as
/// <c>Backups\&lt;job&gt;</c>. A failure inside <see cref="Apply"/> puts the old files back before it rethrows.
/// </summary>
public sealed class InstallTransaction
{
    private readonly BridgeLayout _layout;
    private readonly BridgeLog _log;

    public InstallTransaction(BridgeLayout layout, BridgeLog log)
    {
        _layout = layout;
        _log = log;
    }

    /// <returns>The backup folder of the replaced version.</returns>
    public string Apply(string staged, string jobId, Action beforeInstall, PayloadInventory inventory)
    {
        Directory.CreateDirectory(_layout.Backups);
        string backup = BridgePolicy.Child(_layout.Backups, jobId);
        // Directory.Move throws if Backups\<job> already exists; because this runs before the try,
        // such a failure leaves Current untouched.
        Directory.Move(_layout.Current, backup);
        _log.Write("UPDATE_BACKUP_CREATED", jobId);
        try
        {
            // Runs after Current has moved away and inside the try, so an exception here also
            // restores the backup.
            beforeInstall();
            Directory.Move(staged, _layout.Current);
            PackageFiles.VerifyTree(_layout.Current, inventory);
            _log.Write("UPDATE_INSTALLED", inventory.Version);
            return backup;
        }
        catch
        {
            Restore(backup);
            throw;
        }
    }

    public void Restore(string backup)
    {
        // Directory.Move fails on an existing destination, so a partially installed Current is
        // removed before the backup returns.
        if (Directory.Exists(_layout.Current)) Directory.Delete(_layout.Current, recursive: true);
        Directory.Move(backup, _layout.Current);
        _log.Write("UPDATE_BACKUP_RESTORED", Path.GetFileName(backup));
    }
}
