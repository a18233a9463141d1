/*
 * Drives an update through a persisted journal entry, which is the state shared between the run
 * that installs and the next startup. StageAndInstallAsync runs in order: signature check, a
 * last-known-good record that must exist, copy and re-hash of the package, pre-install validation,
 * then the Staged, PreInstallValidated and InstallLaunched journal writes, and finally the
 * installer launch. On the next start, ResolvePendingUpdateAsync reads that entry. It either
 * clears it, discards a staged package, or hands it to ResolveAfterInstallAsync, which counts
 * startups and runs the health check. That path ends by committing a new last-known-good record or
 * restoring the saved configuration through RollbackAsync. Logger failures are swallowed so they
 * never change the update path.
 */
using System.Security.Cryptography;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Infrastructure;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Resilience;

/// <summary>
/// Coordonne le cycle complet de mise à jour :
/// vérification → persistance → validation avant installation → lancement → démarrage suivant
/// → contrôle de santé → commit ou rollback.
///
/// La garantie centrale : la dernière version SAINE est établie <b>avant</b> que la mise à jour
/// soit activée, et reste intacte si quoi que ce soit échoue ensuite.
/// </summary>
public sealed class UpdateResilienceCoordinator
{
   /// <summary>Nombre maximal de démarrages accordés à une version avant rollback.</summary>
   public const int DefaultMaximumStartupAttempts = 3;

   /// <summary>
   /// Holds the in-flight update entry across process restarts; every stage transition below
   /// overwrites it, and ResolvePendingUpdateAsync reads it back at startup.
   /// </summary>
   private readonly IUpdateJournal _journal;
   /// <summary>
   /// Store of the last healthy version and its configuration snapshot; rollback restores from it,
   /// and a successful post-update health check replaces it.
   /// </summary>
   private readonly ILastKnownGoodStore _lastKnownGood;
   private readonly IConfigurationSnapshotService _configuration;
   private readonly IPostUpdateHealthCheck _healthCheck;
   private readonly IUpdateInstaller _installer;
   private readonly IUpdateLogger _logger;
   private readonly TimeProvider _timeProvider;
   /// <summary>
   /// Checked twice, once up front in StageAndInstallAsync and again in ValidateBeforeInstallAsync,
   /// so both paths reject an unproven signature under Required.
   /// </summary>
   private readonly UpdateSignaturePolicy _signaturePolicy;
   private readonly int _maximumStartupAttempts;

   public UpdateResilienceCoordinator(
      IUpdateJournal journal,
      ILastKnownGoodStore lastKnownGood,
      IConfigurationSnapshotService configuration,
      IPostUpdateHealthCheck healthCheck,
      IUpdateInstaller installer,
      IUpdateLogger logger,
      UpdateSignaturePolicy signaturePolicy = UpdateSignaturePolicy.Required,
      int maximumStartupAttempts = DefaultMaximumStartupAttempts,
      TimeProvider? timeProvider = null)
   {
      _journal = journal ?? throw new ArgumentNullException(nameof(journal));
      _lastKnownGood = lastKnownGood ?? throw new ArgumentNullException(nameof(lastKnownGood));
      _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
      _healthCheck = healthCheck ?? throw new ArgumentNullException(nameof(healthCheck));
      _installer = installer ?? throw new ArgumentNullException(nameof(installer));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _signaturePolicy = signaturePolicy;
      // Values below 1 are clamped to 1. With 0 or -5, the second startup after an install already
      // exceeds the limit and triggers a rollback.
      _maximumStartupAttempts = maximumStartupAttempts < 1 ? 1 : maximumStartupAttempts;
      _timeProvider = timeProvider ?? TimeProvider.System;
   }

   /// <summary>
   /// Met la mise à jour en attente et lance l'installateur.
   /// Rien n'est activé à ce stade : la version n'est confirmée qu'au redémarrage suivant par
   /// <see cref="ResolvePendingUpdateAsync"/>.
   /// </summary>
   public async Task<UpdateOutcome> StageAndInstallAsync(
      VerifiedUpdate verified, string currentVersion, string stagingDirectory, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(verified);
      ArgumentException.ThrowIfNullOrWhiteSpace(currentVersion);
      ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);

      // Target version string reused in every journal entry and outcome written by this method.
      var targetVersion = verified.Manifest.Version.Value;

      // Rejecting here comes before any last-known-good capture, copy or journal staging, so a
      // refused package leaves only a Failed entry behind.
      if (_signaturePolicy == UpdateSignaturePolicy.Required && verified.SignatureStatus != AuthenticityStatus.Valid)
      {
         return await RejectAsync(currentVersion, targetVersion, $"Signature non prouvée ({verified.SignatureStatus}) : installation refusée.", cancellationToken).ConfigureAwait(false);
      }

      /* La version saine est établie AVANT d'activer la mise à jour. */
      var fallback = await EnsureLastKnownGoodAsync(currentVersion, cancellationToken).ConfigureAwait(false);
      // Null only when no record existed and the current install failed its own health check;
      // updating without a fallback is refused.
      if (fallback is null)
      {
         return await RejectAsync(currentVersion, targetVersion, "Aucune version de repli vérifiée n'est disponible : installation refusée.", cancellationToken).ConfigureAwait(false);
      }

      string stagedPath;
      try
      {
         // StageAsync throws CryptographicException on a hash mismatch, which is turned into a
         // rejection here along with file errors; any other exception type propagates to the
         // caller.
         stagedPath = await StageAsync(verified, stagingDirectory, cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
      {
         return await RejectAsync(currentVersion, targetVersion, $"Mise en attente impossible : {exception.Message}", cancellationToken).ConfigureAwait(false);
      }

      // The Staged entry carries the package path and expected hash, so a crash from here on lets
      // the next startup find and delete the staged file.
      await _journal.WriteAsync(new UpdateJournalEntry(
         UpdateStage.Staged, currentVersion, targetVersion, stagedPath, verified.Manifest.Package.Sha256,
         _timeProvider.GetUtcNow(), StartupAttempts: 0, Detail: null), cancellationToken).ConfigureAwait(false);

      // Validation also receives the fallback record, because an empty fallback snapshot is one of
      // its failure conditions.
      var validation = await ValidateBeforeInstallAsync(verified, stagedPath, currentVersion, fallback, cancellationToken).ConfigureAwait(false);
      if (!validation.IsValid)
      {
         // RejectAsync writes a Failed entry with no package path, so startup recovery could not
         // delete this file; it is removed here instead.
         TryDelete(stagedPath);
         return await RejectAsync(currentVersion, targetVersion, validation.Message, cancellationToken).ConfigureAwait(false);
      }

      await _journal.WriteAsync(new UpdateJournalEntry(
         UpdateStage.PreInstallValidated, currentVersion, targetVersion, stagedPath, verified.Manifest.Package.Sha256,
         _timeProvider.GetUtcNow(), StartupAttempts: 0, Detail: null), cancellationToken).ConfigureAwait(false);

      /* INSTALLATION_LAUNCHED doit être journalisé AVANT le lancement.
       *
       * Sinon un crash entre le lancement et l'écriture du journal laisse l'état précédent :
       * l'installateur tourne déjà, mais au démarrage suivant ResolvePendingUpdateAsync conclut
       * qu'il n'y a rien à reconnaître.
       *
       * On écrit donc l'INTENTION de lancer. Si on crashe après cette écriture, le démarrage
       * suivant voit InstallLaunched et confronte le journal à la réalité : soit la version a bien
       * été installée (et il la reconnaît), soit l'installateur n'a rien fait (et l'échec est
       * attribué honnêtement, sans faux rollback). */
      await _journal.WriteAsync(new UpdateJournalEntry(
         UpdateStage.InstallLaunched, currentVersion, targetVersion, stagedPath, verified.Manifest.Package.Sha256,
         _timeProvider.GetUtcNow(), StartupAttempts: 0, Detail: null), cancellationToken).ConfigureAwait(false);

      try
      {
         // Only the launch is awaited in effect; the method returns without waiting for the
         // installer to finish, and success is judged on the next startup.
         _installer.LaunchVerifiedPackage(stagedPath);
      }
      catch (Exception exception)
      {
         // Replaces InstallLaunched with Failed so the next startup clears the journal instead of
         // counting startup attempts for an installer that never ran.
         await _journal.WriteAsync(new UpdateJournalEntry(
            UpdateStage.Failed, currentVersion, targetVersion, stagedPath, verified.Manifest.Package.Sha256,
            _timeProvider.GetUtcNow(), StartupAttempts: 0, Detail: exception.GetType().Name), cancellationToken).ConfigureAwait(false);
         await LogAsync("Install", "LaunchFailed", exception.GetType().Name, cancellationToken).ConfigureAwait(false);
         return new UpdateOutcome(UpdateOutcomeStatus.InstallFailed, $"L'installateur n'a pas pu démarrer : {exception.Message}", targetVersion);
      }

      await LogAsync("Install", "Launched", targetVersion, cancellationToken).ConfigureAwait(false);
      // InstallLaunched status tells the caller that nothing has been committed yet.
      return new UpdateOutcome(UpdateOutcomeStatus.InstallLaunched, "Installateur lancé ; la validation aura lieu au prochain démarrage.", targetVersion);
   }

   /// <summary>Appelé au démarrage : valide ou annule une mise à jour en attente.</summary>
   public async Task<UpdateOutcome> ResolvePendingUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(currentVersion);

      // A null entry means no journal exists, the normal case when no update was ever started.
      var entry = await _journal.ReadAsync(cancellationToken).ConfigureAwait(false);
      if (entry is null)
      {
         return UpdateOutcome.NoUpdateInFlight();
      }

      switch (entry.Stage)
      {
         // Terminal stages: clearing here means a Committed, RolledBack or Failed entry is seen
         // once, by the startup after it was written, and then removed.
         case UpdateStage.Idle:
         case UpdateStage.Committed:
         case UpdateStage.RolledBack:
         case UpdateStage.Failed:
            await _journal.ClearAsync(cancellationToken).ConfigureAwait(false);
            return UpdateOutcome.NoUpdateInFlight();

         // These stages are written before InstallLaunched, so the installer never ran and only
         // the staged package needs discarding.
         case UpdateStage.Verified:
         case UpdateStage.Staged:
         case UpdateStage.PreInstallValidated:
            /* Interrompu avant le lancement de l'installateur : l'installation en place est intacte.
             * On purge le paquet mis en attente et on repart propre. */
            TryDelete(entry.PackagePath);
            // Cleared after the delete attempt; a locked package that TryDelete leaves in place
            // does not keep the journal alive.
            await _journal.ClearAsync(cancellationToken).ConfigureAwait(false);
            await LogAsync("Recovery", "DiscardedStagedUpdate", entry.ToVersion, cancellationToken).ConfigureAwait(false);
            return new UpdateOutcome(UpdateOutcomeStatus.RejectedBeforeInstall,
               "Mise à jour interrompue avant installation ; l'installation en place est intacte.", entry.ToVersion);

         // AwaitingHealthCheck is reached when an earlier startup incremented the attempt count
         // but never wrote Committed, RolledBack or Failed, for example after a crash during
         // startup.
         case UpdateStage.InstallLaunched:
         case UpdateStage.AwaitingHealthCheck:
            return await ResolveAfterInstallAsync(entry, currentVersion, cancellationToken).ConfigureAwait(false);

         // Any stage not listed is treated as nothing in flight and cleared.
         default:
            await _journal.ClearAsync(cancellationToken).ConfigureAwait(false);
            return UpdateOutcome.NoUpdateInFlight();
      }
   }

   private async Task<UpdateOutcome> ResolveAfterInstallAsync(UpdateJournalEntry entry, string currentVersion, CancellationToken cancellationToken)
   {
      // The incremented count is persisted before the health check, so a startup that crashes
      // still uses up an attempt.
      var attempts = entry.StartupAttempts + 1;
      entry = entry with { Stage = UpdateStage.AwaitingHealthCheck, StartupAttempts = attempts, UpdatedAtUtc = _timeProvider.GetUtcNow() };
      // Example with the default limit of 3: the first three startups write attempts 1, 2 and 3;
      // if none commits, the fourth writes 4 and rolls back.
      await _journal.WriteAsync(entry, cancellationToken).ConfigureAwait(false);

      // This test runs before the unchanged-version test, so once attempts are exhausted a
      // rollback is chosen even when the old version is still running.
      if (attempts > _maximumStartupAttempts)
      {
         await LogAsync("Recovery", "StartupAttemptsExhausted", entry.ToVersion, cancellationToken).ConfigureAwait(false);
         return await RollbackAsync(entry, $"La version {entry.ToVersion} n'a pas atteint une validation saine après {_maximumStartupAttempts} démarrages.", cancellationToken).ConfigureAwait(false);
      }

      /* Si le démarrage qui suit tourne toujours sous l'ANCIENNE version, la mise à jour n'a pas
       * pris. Ce n'est pas un crash de la nouvelle version : on le dit franchement et on nettoie,
       * sans prétendre avoir rollbacké quelque chose. */
      if (string.Equals(currentVersion, entry.FromVersion, StringComparison.OrdinalIgnoreCase)
         && !string.Equals(entry.FromVersion, entry.ToVersion, StringComparison.OrdinalIgnoreCase))
      {
         // The update did not apply, so its staged package is removed; the configuration is left
         // untouched because nothing changed.
         TryDelete(entry.PackagePath);
         // Failed with VersionUnchanged is cleared on the following startup by the terminal-stage
         // branch.
         await _journal.WriteAsync(entry with { Stage = UpdateStage.Failed, UpdatedAtUtc = _timeProvider.GetUtcNow(), Detail = "VersionUnchanged" }, cancellationToken).ConfigureAwait(false);
         await LogAsync("Install", "DidNotTakeEffect", entry.ToVersion, cancellationToken).ConfigureAwait(false);
         return new UpdateOutcome(UpdateOutcomeStatus.InstallFailed,
            $"L'installation de {entry.ToVersion} n'a pas pris effet ; la version {currentVersion} est intacte.", currentVersion);
      }

      // Exceptions from the health check are mapped to an Unknown result, so they go through the
      // same MayCommit test instead of aborting startup.
      PostUpdateHealthResult health;
      try
      {
         health = await _healthCheck.EvaluateAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
         health = PostUpdateHealthResult.Unknown(exception.GetType().Name);
      }

      // Any result that does not allow a commit leads to a rollback on this very startup, without
      // waiting for the attempt limit.
      if (!health.MayCommit)
      {
         await LogAsync("Health", health.Status.ToString(), health.Detail, cancellationToken).ConfigureAwait(false);
         return await RollbackAsync(entry, $"Contrôle de santé post-mise-à-jour : {health.Status} — {health.Detail}", cancellationToken).ConfigureAwait(false);
      }

      /* Démarrage complet et sain : cette version devient la référence, avec son snapshot et
       * l'empreinte de celui-ci. */
      var snapshot = await _configuration.CaptureAsync(cancellationToken).ConfigureAwait(false);
      // One timestamp is used for both record times and the Committed entry, so they match
      // exactly.
      var now = _timeProvider.GetUtcNow();
      // The running version becomes the new reference, with a fresh snapshot and its hash, and
      // keeps the journal's package path as the retained package.
      await _lastKnownGood.SaveAsync(new LastKnownGoodRecord(
         currentVersion,
         snapshot,
         FileLastKnownGoodStore.ComputeSnapshotHash(snapshot),
         now, now,
         RetainedPackagePath: entry.PackagePath), cancellationToken).ConfigureAwait(false);

      // Written after the record is saved; a crash in between leaves AwaitingHealthCheck, so the
      // next startup repeats the health check and commits again.
      await _journal.WriteAsync(entry with { Stage = UpdateStage.Committed, UpdatedAtUtc = now }, cancellationToken).ConfigureAwait(false);
      await LogAsync("Update", "Committed", currentVersion, cancellationToken).ConfigureAwait(false);
      return new UpdateOutcome(UpdateOutcomeStatus.Committed, $"La version {currentVersion} a passé le contrôle de santé et devient la référence saine.", currentVersion);
   }

   private async Task<UpdateOutcome> RollbackAsync(UpdateJournalEntry entry, string reason, CancellationToken cancellationToken)
   {
      // Rollback depends on this record only; without it the entry is marked Failed and
      // RollbackFailed is returned.
      var record = await _lastKnownGood.ReadAsync(cancellationToken).ConfigureAwait(false);
      if (record is null)
      {
         await _journal.WriteAsync(entry with { Stage = UpdateStage.Failed, UpdatedAtUtc = _timeProvider.GetUtcNow(), Detail = "NoLastKnownGood" }, cancellationToken).ConfigureAwait(false);
         await LogAsync("Rollback", "Failed", "NoLastKnownGood", cancellationToken).ConfigureAwait(false);
         return new UpdateOutcome(UpdateOutcomeStatus.RollbackFailed,
            $"{reason} — et aucune configuration de repli vérifiée n'est disponible.", entry.ToVersion);
      }

      try
      {
         // Only the configuration snapshot is restored here; installed binaries are not replaced
         // by this method.
         await RestoreLastKnownGoodAsync(record, cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
         /* Échec NET : la dernière version saine n'a pas pu être restaurée. Rien n'est marqué
          * comme réussi. L'état reste pour analyse. */
         await _journal.WriteAsync(entry with { Stage = UpdateStage.Failed, UpdatedAtUtc = _timeProvider.GetUtcNow(), Detail = "RestoreFailed" }, cancellationToken).ConfigureAwait(false);
         await LogAsync("Rollback", "Failed", exception.GetType().Name, cancellationToken).ConfigureAwait(false);
         return new UpdateOutcome(UpdateOutcomeStatus.RollbackFailed, $"{reason} — la restauration a échoué : {exception.Message}", entry.ToVersion);
      }

      // RolledBack keeps the reason in Detail until the next startup clears the entry.
      await _journal.WriteAsync(entry with { Stage = UpdateStage.RolledBack, UpdatedAtUtc = _timeProvider.GetUtcNow(), Detail = reason }, cancellationToken).ConfigureAwait(false);
      await LogAsync("Rollback", "Succeeded", record.Version, cancellationToken).ConfigureAwait(false);

      // The reinstall hint is added only if the retained package file still exists on disk,
      // checked directly rather than through an injected function.
      string binaryNote = record.RetainedPackagePath is not null && File.Exists(record.RetainedPackagePath)
         ? " Le package de la version précédente est conservé et peut être réinstallé explicitement."
         : string.Empty;

      return new UpdateOutcome(UpdateOutcomeStatus.RolledBack,
         $"{reason} — configuration restaurée depuis la version saine {record.Version}.{binaryNote}", record.Version);
   }

   /// <summary>
   /// Restores only the settings JSON captured at the last healthy point.
   /// </summary>
   private Task RestoreLastKnownGoodAsync(LastKnownGoodRecord record, CancellationToken cancellationToken)
      => _configuration.RestoreAsync(record.SettingsSnapshotJson, cancellationToken);

   /// <summary>
   /// Établit la version saine courante, UNE SEULE fois, et seulement si elle est saine.
   /// Si une version saine existe déjà, elle est renvoyée telle quelle.
   /// </summary>
   public async Task<LastKnownGoodRecord?> EnsureLastKnownGoodAsync(string currentVersion, CancellationToken cancellationToken = default)
   {
      // An existing record is returned without a new health check; only a commit in
      // ResolveAfterInstallAsync replaces it.
      var existing = await _lastKnownGood.ReadAsync(cancellationToken).ConfigureAwait(false);
      if (existing is not null)
      {
         return existing;
      }

      PostUpdateHealthResult health;
      try
      {
         // Checks the currently running install, because it is about to become the fallback.
         health = await _healthCheck.EvaluateAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
         health = PostUpdateHealthResult.Unknown(exception.GetType().Name);
      }

      if (!health.MayCommit)
      {
         // Returning null makes StageAndInstallAsync refuse the update.
         await LogAsync("LastKnownGood", "RefusedUnhealthy", health.Detail, cancellationToken).ConfigureAwait(false);
         return null;
      }

      var snapshot = await _configuration.CaptureAsync(cancellationToken).ConfigureAwait(false);
      var now = _timeProvider.GetUtcNow();
      // No retained package path, since the current install did not come from a staged package.
      var record = new LastKnownGoodRecord(
         currentVersion,
         snapshot,
         FileLastKnownGoodStore.ComputeSnapshotHash(snapshot),
         now, now,
         RetainedPackagePath: null);

      await _lastKnownGood.SaveAsync(record, cancellationToken).ConfigureAwait(false);
      await LogAsync("LastKnownGood", "Established", currentVersion, cancellationToken).ConfigureAwait(false);
      return record;
   }

   /* ------------------------------------------------------------------ mise en attente */

   private async Task<string> StageAsync(VerifiedUpdate verified, string stagingDirectory, CancellationToken cancellationToken)
   {
      // Creating an existing directory is harmless, so repeated staging into the same folder
      // works.
      Directory.CreateDirectory(stagingDirectory);
      var stagedPath = Path.Combine(stagingDirectory, verified.Manifest.Package.FileName);

      // Skips the copy when the package already sits at the staging path, comparing full paths
      // case-insensitively, which avoids copying a file onto itself.
      if (!string.Equals(Path.GetFullPath(verified.PackagePath), Path.GetFullPath(stagedPath), StringComparison.OrdinalIgnoreCase))
      {
         // Overwrite replaces any leftover package with the same file name from an earlier
         // attempt.
         File.Copy(verified.PackagePath, stagedPath, overwrite: true);
      }

      /* L'empreinte vérifiée à la source fait foi : on la recontrôle sur le paquet mis en attente. */
      string actualHash;
      // The stream is closed by the end of this block, before the compare, so TryDelete can remove
      // the file on a mismatch.
      await using (var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true))
      {
         // ToHexString yields uppercase hex; the case-insensitive compare below accepts either
         // case from the manifest.
         actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
      }

      if (!string.Equals(actualHash, verified.Manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
      {
         TryDelete(stagedPath);
         // Caught by StageAndInstallAsync and turned into a RejectedBeforeInstall outcome.
         throw new CryptographicException("L'empreinte du package mis en attente est invalide.");
      }

      return stagedPath;
   }

   /* -------------------------------------------------------- validation avant installation */

   private async Task<PreInstallValidationResult> ValidateBeforeInstallAsync(
      VerifiedUpdate verified, string stagedPath, string currentVersion, LastKnownGoodRecord fallback, CancellationToken cancellationToken)
   {
      // All checks run and their failures are gathered, so the message lists every problem, not
      // just the first.
      var failures = new List<string>();

      if (!File.Exists(stagedPath))
      {
         failures.Add("StagedPackageMissing");
      }
      else
      {
         var info = new FileInfo(stagedPath);
         // The size must equal the manifest's exactly; a missing file skips this check, having
         // already failed.
         if (info.Length != verified.Manifest.Package.Size)
         {
            failures.Add("StagedPackageSizeMismatch");
         }
      }

      // Same rule as the early check in StageAndInstallAsync, kept so that validation on its own
      // enforces it.
      if (_signaturePolicy == UpdateSignaturePolicy.Required && verified.SignatureStatus != AuthenticityStatus.Valid)
      {
         failures.Add("SignatureNotProven");
      }

      // Skipped when the installed version does not parse. Example: manifest 2.0.0 against
      // installed 2.0.0 fails, and so does 1.9.0.
      if (SemanticVersion.TryParse(currentVersion, out var current) && verified.Manifest.Version <= current)
      {
         failures.Add("NotNewerThanInstalled");
      }

      // A fallback without settings could not restore anything, so installing on top of it is
      // refused.
      if (string.IsNullOrWhiteSpace(fallback.SettingsSnapshotJson))
      {
         failures.Add("FallbackSnapshotEmpty");
      }

      await Task.CompletedTask.ConfigureAwait(false);

      // Example message: "Validation pré-installation échouée : StagedPackageSizeMismatch,
      // NotNewerThanInstalled", with the codes also passed as an array.
      return failures.Count == 0
         ? PreInstallValidationResult.Valid()
         : PreInstallValidationResult.Invalid("Validation pré-installation échouée : " + string.Join(", ", failures), failures.ToArray());
   }

   /* --------------------------------------------------------------------- utilitaires */

   private async Task<UpdateOutcome> RejectAsync(string currentVersion, string targetVersion, string message, CancellationToken cancellationToken)
   {
      // Path and hash are null and attempts 0; the next startup sees Failed and simply clears it.
      await _journal.WriteAsync(new UpdateJournalEntry(
         UpdateStage.Failed, currentVersion, targetVersion, null, null,
         _timeProvider.GetUtcNow(), 0, message), cancellationToken).ConfigureAwait(false);
      await LogAsync("Install", "RejectedBeforeInstall", message, cancellationToken).ConfigureAwait(false);
      return new UpdateOutcome(UpdateOutcomeStatus.RejectedBeforeInstall, message, targetVersion);
   }

   /// <summary>
   /// Best-effort delete: null or blank paths are ignored, and only I/O and access errors are
   /// swallowed.
   /// </summary>
   private static void TryDelete(string? path)
   {
      if (string.IsNullOrWhiteSpace(path))
      {
         return;
      }

      try
      {
         if (File.Exists(path))
         {
            File.Delete(path);
         }
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
         /* suppression au mieux : un fichier verrouillé est laissé en place */
      }
   }

   /// <summary>
   /// Swallows every exception, including cancellation raised by the logger, so a logging problem
   /// never changes an update outcome.
   /// </summary>
   private async Task LogAsync(string operation, string outcome, string detail, CancellationToken cancellationToken)
   {
      try
      {
         await _logger.WriteAsync(new UpdateLogEntry(_timeProvider.GetUtcNow(), operation, outcome, detail), cancellationToken).ConfigureAwait(false);
      }
      catch (Exception)
      {
         /* le journal de haut niveau ne doit jamais faire capoter la logique de mise à jour */
      }
   }
}
