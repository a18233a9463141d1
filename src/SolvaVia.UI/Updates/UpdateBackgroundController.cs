/*
 * Runs a single background update check. CreateFromEnvironment returns null unless the manifest
 * URI variable holds an absolute https URI with no user info, and also when the app version cannot
 * be parsed. Otherwise it builds the coordinator, logger and deferral store under
 * LocalApplicationData\SolvaVia\Updates. Start runs RunAsync once on the thread pool: it checks,
 * downloads and verifies, sends a notification, then asks the user on the dispatcher thread. A No
 * answer defers for 24 hours. A Yes answer either stages through the attached resilience
 * coordinator or launches the package directly.
 */
using System.Net;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Updater;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Infrastructure;
using SolvaVia.Updater.Models;
using SolvaVia.Updater.Resilience;

namespace SolvaVia.UI.Updates;

public sealed class UpdateBackgroundController : IDisposable
{
    public const string ManifestUriEnvironmentVariable = "SOLVAVIA_UPDATE_MANIFEST_URI";
    public const string ChannelEnvironmentVariable = "SOLVAVIA_UPDATE_CHANNEL";
    public const string EditionEnvironmentVariable = "SOLVAVIA_UPDATE_EDITION";

    private readonly Dispatcher _dispatcher;
    private readonly ILocalNotificationService _notifications;
    private readonly UpdateCoordinator _coordinator;
    private readonly IUpdateInstaller _installer;
    private readonly IUpdateLogger _logger;
    private readonly Uri _manifestUri;
    private readonly UpdateSelection _selection;
    private readonly string _downloadDirectory;
    /// <summary>
    /// Start and Dispose share this source, and disposing cancels any check or download still
    /// running.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// These three fields stay null until AttachResilience is called. Both startup resolution and
    /// the resilience install path need them.
    /// </summary>
    private UpdateResilienceCoordinator? _resilience;
    private string? _stagingDirectory;
    private string? _currentVersion;
    private Task? _backgroundTask;
    private bool _disposed;

    /// <summary>
    /// Release signing public key (Base64). When empty, only hashes are verified.
    /// </summary>
    public static string? ReleaseSigningPublicKeyBase64 { get; set; }

    private UpdateBackgroundController(
        Dispatcher dispatcher,
        ILocalNotificationService notifications,
        UpdateCoordinator coordinator,
        IUpdateInstaller installer,
        IUpdateLogger logger,
        Uri manifestUri,
        UpdateSelection selection,
        string downloadDirectory)
    {
        _dispatcher = dispatcher;
        _notifications = notifications;
        _coordinator = coordinator;
        _installer = installer;
        _logger = logger;
        _manifestUri = manifestUri;
        _selection = selection;
        _downloadDirectory = downloadDirectory;
    }

    public static UpdateBackgroundController? CreateFromEnvironment(Dispatcher dispatcher, ILocalNotificationService notifications)
    {
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(ManifestUriEnvironmentVariable), UriKind.Absolute, out var manifestUri) ||
            manifestUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(manifestUri.UserInfo)) return null;

        // Channel and edition are parsed ignoring case. A missing or unrecognised value falls back
        // to Stable and Release.
        var channel = ParseEnum(Environment.GetEnvironmentVariable(ChannelEnvironmentVariable), UpdateChannel.Stable);
        var edition = ParseEnum(Environment.GetEnvironmentVariable(EditionEnvironmentVariable), UpdateEdition.Release);
        var informationalVersion = typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A missing informational version is treated as 0.0.0. A value that does not parse returns
        // null instead of guessing a version.
        if (!SemanticVersion.TryParse(informationalVersion ?? "0.0.0", out var currentVersion)) return null;

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaVia", "Updates");
        var logger = new JsonLineUpdateLogger(Path.Combine(root, "update.log.jsonl"));
        // Redirects are not followed, and the trailing true lets the client dispose its handler.
        var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }, true);
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SolvaVia-Updater/1.0");
        var http = new SecureHttpUpdateClient(httpClient);
        // An empty key falls back to hash-only verification.
        IUpdateAuthenticityVerifier verifier =
            string.IsNullOrEmpty(ReleaseSigningPublicKeyBase64)
                ? new HashOnlyAuthenticityVerifier()
                : new EcdsaUpdateAuthenticityVerifier(ReleaseSigningPublicKeyBase64);
        // The same client serves as both constructor arguments.
        var coordinator = new UpdateCoordinator(
            http,
            http,
            verifier,
            new JsonUpdateDeferralStore(Path.Combine(root, "deferrals.json")),
            logger,
            signaturePolicy: UpdateSignaturePolicy.VerifyIfConfigured);
        return new UpdateBackgroundController(
            dispatcher,
            notifications,
            coordinator,
            new ProcessUpdateInstaller(),
            logger,
            manifestUri,
            new UpdateSelection("SolvaVia", currentVersion, channel, edition),
            Path.Combine(root, "Packages"));
    }

    public void AttachResilience(UpdateResilienceCoordinator resilience, string stagingDirectory, string currentVersion)
    {
        _resilience = resilience ?? throw new ArgumentNullException(nameof(resilience));
        _stagingDirectory = stagingDirectory;
        _currentVersion = currentVersion;
    }

    /// <summary>
    /// Resolves the pending update at startup; failures are logged and never
    /// block startup of the current version.
    /// </summary>
    public async Task<UpdateOutcome> ResolvePendingUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Without AttachResilience there is nothing to resolve, so this reports no update in
        // flight.
        if (_resilience is null || _currentVersion is null)
            return UpdateOutcome.NoUpdateInFlight();
        try
        {
            var outcome = await _resilience.ResolvePendingUpdateAsync(_currentVersion, cancellationToken).ConfigureAwait(false);
            await TryLogAsync("Startup", outcome.Status.ToString(), outcome.Message).ConfigureAwait(false);
            return outcome;
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, and the caller still gets a no-update
            // outcome.
            await TryLogAsync("Startup", "Failed", exception.GetType().Name).ConfigureAwait(false);
            return UpdateOutcome.NoUpdateInFlight();
        }
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Repeat calls reuse the first task, so only one check runs per instance. Calling Start
        // after Dispose throws.
        _backgroundTask ??= Task.Run(() => RunAsync(_cancellation.Token));
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the source is not cancelled after it has been
        // disposed.
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            var check = await _coordinator.CheckAsync(_manifestUri, _selection, cancellationToken).ConfigureAwait(false);
            // The method stops quietly when no update is available or the manifest is missing.
            if (check.Status != UpdateCheckStatus.Available || check.Manifest is null) return;

            var verified = await _coordinator.DownloadAndVerifyAsync(check.Manifest, _downloadDirectory, cancellationToken: cancellationToken).ConfigureAwait(false);
            await _notifications.SendInformationalAsync(new LocalNotification(
                "Mise à jour SolvaVia vérifiée", $"La version {verified.Manifest.Version} est prête. Votre confirmation est requise pour l'installation."), cancellationToken).ConfigureAwait(false);

            // The installer is launched only from this explicit user action.
            await _dispatcher.InvokeAsync(() => PromptForInstallationAsync(verified, cancellationToken), DispatcherPriority.Normal, cancellationToken).Task.Unwrap().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Cancellation after Dispose is swallowed by the filter above. Every other failure is
            // logged by type name only and never rethrown from the background task.
            await TryLogAsync("BackgroundUpdate", "Failed", exception.GetType().Name).ConfigureAwait(false);
        }
    }

    private async Task PromptForInstallationAsync(VerifiedUpdate verified, CancellationToken cancellationToken)
    {
        // This runs on the dispatcher thread, and the dialog blocks until the user answers.
        var confirmed = UI.Lifetime.CyberDialogWindow.ShowConfirmation(
            "SolvaVia — Mise à jour vérifiée",
            $"La mise à jour {verified.Manifest.Version} a été téléchargée et son empreinte SHA-256 a été vérifiée.\n\n" +
            "Voulez-vous lancer maintenant l'installateur Windows ?\n\n" +
            "Choisissez Non pour reporter de 24 heures.");

        if (!confirmed)
        {
            // The deferral is recorded against this manifest for 24 hours.
            await _coordinator.DeferAsync(verified.Manifest, TimeSpan.FromHours(24), cancellationToken);
            await TryLogAsync("Install", "Deferred", verified.Manifest.Version.Value).ConfigureAwait(false);
            return;
        }

        // Only an explicit YES reaches this point.
        await TryLogAsync("Install", "ExplicitlyConfirmed", verified.Manifest.Version.Value).ConfigureAwait(false);
        // All three resilience fields must be present. If any is missing, the flow falls back to
        // launching the verified package directly.
        if (_resilience is not null && _stagingDirectory is not null && _currentVersion is not null)
        {
            var outcome = await _resilience
                .StageAndInstallAsync(verified, _currentVersion, _stagingDirectory, cancellationToken)
                .ConfigureAwait(false);
            // Refusals are surfaced to the user.
            if (outcome.Status is UpdateOutcomeStatus.RefusedVerification or UpdateOutcomeStatus.RefusedMoreRecentStaged)
                await _notifications.SendInformationalAsync(new LocalNotification(
                    "Mise à jour refusée", outcome.Message), cancellationToken).ConfigureAwait(false);
            return;
        }
        // This path runs only when resilience is not attached. Outcomes other than the two
        // refusals above produce no notification.
        _installer.LaunchVerifiedPackage(verified.PackagePath);
    }

    /// <summary>
    /// Logging failures are swallowed, so a broken log never interrupts startup or the update flow.
    /// </summary>
    private async Task TryLogAsync(string operation, string outcome, string detail)
    {
        try
        {
            await _logger.WriteAsync(new UpdateLogEntry(DateTimeOffset.UtcNow, operation, outcome, detail));
        }
        catch { }
    }

    /// <summary>
    /// Parsing ignores case, so "STABLE" becomes Stable. Null or an unrecognised name returns the
    /// fallback.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback)
        where TEnum : struct, Enum => Enum.TryParse(value, true, out TEnum result) ? result : fallback;
}
