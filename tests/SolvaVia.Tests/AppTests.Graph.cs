/*
 * Builds the same object graph App.OnStartup builds, over a temporary data folder, so tests drive
 * the real settings, credential, trusted-device, recovery-media, unlock, monitoring, overlay and
 * command services together. StartAsync constructs the Graph, then JoinAsync creates and
 * initializes each service in dependency order and stores the ones tests reach in properties whose
 * setters only JoinAsync uses. DispatcherContext runs the main view model's posted callbacks one
 * after another, and InputHook turns a simulated key press into the lock signal the coordinator
 * was handed. DisposeAsync tears the graph down from the main view model inward and disposes the
 * logger last.
 */
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Diagnostics;
using SolvaVia.Infrastructure.HardwareSecurity;
using SolvaVia.Infrastructure.Input;
using SolvaVia.Infrastructure.RecoveryMedia;
using SolvaVia.Infrastructure.Settings;
using SolvaVia.Infrastructure.Storage;
using SolvaVia.Infrastructure.Time;
using SolvaVia.Infrastructure.TrustPolicy;
using SolvaVia.Infrastructure.WindowsHello;
using SolvaVia.Services.Display;
using SolvaVia.Services.HardwareSecurity;
using SolvaVia.Services.Monitoring;
using SolvaVia.Services.Orchestration;
using SolvaVia.Services.OwnerExperience;
using SolvaVia.Services.Presentation;
using SolvaVia.Services.RecoveryMedia;
using SolvaVia.Services.Settings;
using SolvaVia.Services.Unlock;
using SolvaVia.UI.Diagnostics;
using SolvaVia.UI.Unlock;

namespace SolvaVia.Tests;

public sealed partial class AppTests
{
    // The protection and unlock classes joined as App.OnStartup joins them, over a data folder. Doubles stand
    // only for Windows and devices: idle time, the input hook's P/Invoke side, the displays and overlay
    // windows, webauthn.dll, the Windows Hello platform and a removable drive. App leaves the services' clock
    // at the system's; a test may set it.
    internal sealed class Graph : IAsyncDisposable
    {
        /// <summary>
        /// The owner password: JoinAsync sets it as both password and confirmation on the
        /// credential engine, and tests submit it to unlock.
        /// </summary>
        public static readonly ReadOnlyMemory<char> Password = "owner password 42".AsMemory();

        private Graph(string root) => Root = root;

        public string Root { get; }
        public ServicesProtectionTests.IdleDouble Idle { get; } = new();
        public InputGate Gate { get; } = new();
        public InputSignalChannel Signals { get; } = new();
        public InputHook Hook { get; private set; } = null!;
        public ServicesProtectionTests.PresenterFactoryDouble Presenters { get; } = new();
        /// <summary>
        /// The same instance the WebAuthn provider in JoinAsync talks to, so a test reaches the key
        /// through this property.
        /// </summary>
        public InfrastructureTests.Authenticator SecurityKey { get; } = new();
        public ApplicationLogger Logger { get; private set; } = null!;
        public SettingsService Settings { get; private set; } = null!;
        public OwnerExperienceSettingsService OwnerExperience { get; private set; } = null!;
        public TrustedDeviceService TrustedDevices { get; private set; } = null!;
        public HardwareSecurityKeyService Keys { get; private set; } = null!;
        public RecoveryMediaService RecoveryMedia { get; private set; } = null!;
        public TrustPolicySettingsService TrustPolicy { get; private set; } = null!;
        public AuthenticationMethodCoordinator Methods { get; private set; } = null!;
        public TrustPolicyAvailabilityService Availability { get; private set; } = null!;
        public UnlockViewModel UnlockViewModel { get; private set; } = null!;
        /// <summary>
        /// Created with the graph and passed to Monitor, Coordinator, Overlay, Commands and Main,
        /// so each of them holds this one instance.
        /// </summary>
        public ProtectionStateMachine StateMachine { get; } = new();
        public InactivityMonitor Monitor { get; private set; } = null!;
        public LockCoordinator Coordinator { get; private set; } = null!;
        public OverlayEngine Overlay { get; private set; } = null!;
        public CommercialAccessPolicy Access { get; } = new();
        public ProtectionCommandService Commands { get; private set; } = null!;
        public MainViewModel Main { get; private set; } = null!;

        /// <summary>
        /// The time argument defaults to the system clock and reaches only the trusted-device,
        /// recovery-media, grant and availability services; the monitor, overlay and unlock view
        /// model get their own SystemClock. The graph is returned only after JoinAsync has assigned
        /// every property marked null!.
        /// </summary>
        public static async Task<Graph> StartAsync(string root, TimeProvider? time = null)
        {
            var graph = new Graph(root);
            await graph.JoinAsync(time ?? TimeProvider.System);
            return graph;
        }

        private async Task JoinAsync(TimeProvider time)
        {
            var clock = new SystemClock();
            // Created first because most of the services below take the logger.
            Logger = new ApplicationLogger(new DiagnosticSettings(Path.Combine(Root, "Logs")));
            Settings = new SettingsService(new JsonSettingsRepository(Path.Combine(Root, "settings.json")));
            // Must be initialized before Main is built, since Main's constructor call reads
            // Settings.Current.InactivityDelay.
            await Settings.InitializeAsync();
            OwnerExperience = new OwnerExperienceSettingsService(new JsonOwnerExperienceSettingsRepository(Root));
            await OwnerExperience.InitializeAsync();
            // An engine over credential.dat, initialized with Password so the password provider
            // has a password to verify.
            var credentials = InfrastructureCredentialTests.NewEngine(Path.Combine(Root, "credential.dat"));
            await credentials.InitializeAsync(Password, Password);
            TrustedDevices = new TrustedDeviceService(new JsonTrustedDeviceRepository(Root), time, Logger);
            await TrustedDevices.InitializeAsync();
            // TrustedDevices must exist first: the key service and the key authentication provider
            // both get that instance. The WebAuthn provider gets a function returning IntPtr.Zero
            // and the SecurityKey authenticator.
            Keys = new HardwareSecurityKeyService(TrustedDevices,
                [new InfrastructureTests.WindowsPlatform(new WindowsWebAuthnHardwareSecurityKeyProvider(() => IntPtr.Zero, SecurityKey))],
                Logger);
            // Folder E under the root serves as the removable drive, and the same drive object
            // fills two parameters of the grant service.
            var drive = new ServicesTests.RemovableDrive(Directory.CreateDirectory(Path.Combine(Root, "E")).FullName);
            // One artifact store shared by the recovery-media service and the temporary grant
            // service.
            var mediaArtifacts = new FileRecoveryMediaArtifactStore();
            RecoveryMedia = new RecoveryMediaService(new JsonRecoveryMediaRepository(Root), mediaArtifacts, drive, Logger, time,
                temporaryGrantService: new TemporaryRecoveryGrantService(new JsonTemporaryRecoveryGrantRepository(Root),
                    new FileTemporaryRecoveryGrantArtifactStore(), mediaArtifacts, drive, drive, Logger, time));
            await RecoveryMedia.InitializeAsync();
            var windowsHello = new WindowsHelloService(new NoWindowsHello(),
                new WindowsHelloSettingsStore(new WindowsHelloConfiguration(Path.Combine(Root, "hello.dat"))));
            TrustPolicy = new TrustPolicySettingsService(new JsonTrustPolicySettingsRepository(Path.Combine(Root, "trust-policy.json")));
            await TrustPolicy.InitializeAsync();
            // One providers array goes to both the method coordinator and the UnlockController, so
            // availability and unlocking consult the same provider instances.
            IAuthenticationProvider[] providers =
            [
                new PasswordAuthenticationProvider(credentials), new WindowsHelloAuthenticationProvider(windowsHello),
                new HardwareSecurityKeyAuthenticationProvider(Keys, TrustedDevices), new RecoveryMediaAuthenticationProvider(RecoveryMedia)
            ];
            Methods = new AuthenticationMethodCoordinator(providers, windowsHello, Keys, RecoveryMedia);
            Availability = new TrustPolicyAvailabilityService(Methods, TrustedDevices, time);
            // One pre-lock check shared by the inactivity monitor and the command service.
            var preLockSafety = new PreLockSafetyCheck(TrustPolicy, Availability);
            UnlockViewModel = new UnlockViewModel(new UnlockController(providers), clock, Methods);
            Monitor = new InactivityMonitor(Idle, clock, StateMachine, preLockSafety);
            // Made over the same Gate and Signals the coordinator gets, so InputHook.Press writes
            // into the channel the coordinator reads.
            Hook = new InputHook(Gate, Signals);
            Coordinator = new LockCoordinator(Monitor, StateMachine, Gate, Signals, Hook, new InputEngineLogger(Logger));
            Overlay = new OverlayEngine(new OverlayManager(Presenters, logger: Logger, clock: clock),
                new DisplayManager(new ServicesProtectionTests.TwoDisplays(), new DisplayChangeDetector(), clock, Logger),
                new SettingsOverlayPresentationOptionsProvider(Settings), StateMachine, clock);
            Commands = new ProtectionCommandService(Coordinator, StateMachine, Overlay, Settings, Access, preLockSafety);
            // The last lambda reads Access.Current.NewProtectionAllowed at each call, so a later
            // change to Access reaches Main.
            Main = new MainViewModel(Monitor, Coordinator, Overlay, new TrustEngine(TrustPolicy), UnlockViewModel,
                windowsHello, OwnerExperience, StateMachine, Settings.Current.InactivityDelay, false, new DispatcherContext(),
                null, null, () => Access.Current.NewProtectionAllowed, Commands);
        }

        /// <summary>
        /// The logger is disposed after every service that was given it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Main.DisposeAsync();
            await Commands.DisposeAsync();
            await Overlay.DisposeAsync();
            await Coordinator.DisposeAsync();
            await Logger.DisposeAsync();
        }
    }

    // The WPF dispatcher's context, as App hands it to the main view model: posted callbacks run one at a
    // time, in the order they were posted.
    private sealed class DispatcherContext : SynchronizationContext
    {
        /// <summary>
        /// The tail of the chain; each Post appends one continuation to it.
        /// </summary>
        private Task _last = Task.CompletedTask;

        public override void Post(SendOrPostCallback callback, object? state)
        {
            // The lock keeps two concurrent posts from chaining onto the same tail and running
            // side by side. ContinueWith without options runs after the previous callback whatever
            // its outcome, so a throwing callback faults only its own task and later callbacks
            // still run on the thread pool.
            lock (this)
                _last = _last.ContinueWith(_ => callback(state), TaskScheduler.Default);
        }
    }

    // The low-level keyboard and mouse hooks (Windows): while installed, each input goes to the gate as
    // LowLevelInputInterceptor's callback puts it, and a lock decision becomes the lock signal.
    internal sealed class InputHook(IInputGate gate, IInputSignalChannel channel) : IInputInterceptor
    {
        /// <summary>
        /// Install and Uninstall only flip this flag; Press does nothing while it is false.
        /// </summary>
        public bool IsInstalled { get; private set; }
        public void Install() => IsInstalled = true;
        public void Uninstall() => IsInstalled = false;
        public void Dispose() => Uninstall();

        public void Press()
        {
            // Feeds one keyboard key-down through the gate; only a TriggerLock decision writes the
            // lock signal, and the result of TryWrite is ignored.
            if (IsInstalled && gate.Evaluate(new InputSignal(InputSignalKind.KeyboardKeyDown, DateTimeOffset.UtcNow, 0x0100, false))
                == InputDecision.TriggerLock)
                channel.TryWrite(new InputEngineSignal(InputEngineSignalKind.TriggerLock, DateTimeOffset.UtcNow));
        }
    }
}
