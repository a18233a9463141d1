/*
 * Runs the in-app update flow for a desktop client. It checks for a new release on a timer or on
 * request, lets the user defer it, then downloads and verifies a staged package and hands off to a
 * separate updater process over a named pipe. Before the handoff it takes a maintenance lease that
 * may suspend protection. Protection leaving a safe state, the overlay appearing, a later check or
 * a cancel ends that lease, and protection is reactivated only if this controller suspended it and
 * no protection event has arrived since. One semaphore admits one user operation at a time, and
 * the busy, handoff and maintenance flags feed the Can* properties. The exit path runs through a
 * nested one-shot permission that must move from allowed to cleanup-complete to committed,
 * re-checking every process and proof fact at each step.
 */
using System.Text.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.UI.Diagnostics;
using SolvaVia.Updater.Bridge;

namespace SolvaVia.UI.Updates;
/// <summary>
/// Every refresh raises PropertyChanged with a null name, so bindings re-read all properties
/// together.
/// </summary>
public sealed class UpdateBridgeController : INotifyPropertyChanged,IDisposable
{
 /// <summary>
 /// _runtimeSync guards only _lastRuntimeSnapshot, which is compared and replaced in
 /// RuntimeChanged.
 /// </summary>
 readonly object _runtimeSync=new(); readonly Dispatcher _dispatcher;readonly IProtectionCommandService _protection;readonly IOverlayEngine _overlay;
 readonly IApplicationLifetimeService _lifetime;readonly ISettingsService _settings;readonly ILocalNotificationService _notifications;readonly INotifyPropertyChanged? _runtimeChanges;
 ProtectionRuntimeSnapshot? _lastRuntimeSnapshot;
 /// <summary>
 /// _operation has a single slot and is always taken with WaitAsync(0), so a second request while
 /// one runs returns at once instead of queueing.
 /// </summary>
 readonly BridgeLayout _layout;readonly UpdateChannelConfiguration _updateConfiguration;readonly BridgeLog _log;readonly BridgeClient _client;readonly BridgeCheckStore _store;readonly CancellationTokenSource _stop=new(); readonly System.Threading.SemaphoreSlim _operation=new(1,1);
 /// <summary>
 /// _job is the downloaded package path from the client and is cleared by every new check.
 /// _statusKey is a resource key that Status resolves. _handoff is set only inside the permission's
 /// commit callback and then blocks checks and cancels.
 /// </summary>
 VerifiedOffer? _offer;string? _job;bool _busy,_banner,_started;string _statusKey="Bridge_Idle";volatile bool _handoff;StreamWriter? _commitWriter;NamedPipeServerStream? _pipe;
 readonly BridgeApplyGate _applyGate=new();readonly TrustedUpdateShutdown _trustedShutdown;readonly UpdateHandoffProtectionCommands _handoffCommands;
 readonly MainViewModel? _runtimeModel;
 /// <summary>
 /// A fresh value per install click; Guid.Empty means no request is outstanding, and the exit
 /// permission refuses to act unless this still equals its own request.
 /// </summary>
 Guid _userUpdateRequest;
 TrustedExitPermission? _exitPermission;
 bool _trustedCleanupStarted;
 VerifiedStagedUpdate? _verifiedUpdate;
 Process? _updaterProcess;
 /// <summary>
 /// _state runs 0 (fresh), 1 (handoff allowed), 2 (cleanup complete), 3 (committed), 4 (dead). Each
 /// step needs the exact prior state, and any failed check moves it to 4 for good.
 /// </summary>
 internal sealed class TrustedExitPermission
 {
  readonly UpdateBridgeController _owner;
  readonly Guid _request;
  readonly VerifiedStagedUpdate _proof;
  readonly UpdateMaintenanceLease _maintenance;
  readonly NamedPipeServerStream _pipe;
  readonly UpdateHandoffProtectionCommands.Reservation _commands;
  readonly object _sync;
  readonly int _parentPid;
  readonly int _updaterPid;
  readonly Func<UpdateHandoffProcessFacts> _observeProcesses;
  int _state;

  public TrustedExitPermission(
   UpdateBridgeController owner,
   Guid request,
   VerifiedStagedUpdate proof,
   UpdateMaintenanceLease lease,
   Process updater,
   NamedPipeServerStream pipe,
   UpdateHandoffProtectionCommands.Reservation commands)
  {
   _owner = owner;
   _request = request;
   _proof = proof;
   _maintenance = lease;
   _pipe = pipe;
   _commands = commands;
   _sync = new object();
   _parentPid = Environment.ProcessId;
   _updaterPid = updater.Id;
   // The observation runs again on each Matches call, so every state change is checked against
   // fresh process and pipe facts rather than values captured here.
   _observeProcesses = () => UpdateHandoffProcessFacts.Observe(updater, pipe);
  }

  /// <summary>
  /// preparing is true only for the first step and then requires that maintenance still allows
  /// handoff, the commands are held and shutdown has not begun. Later steps instead require a
  /// committed, not yet ended lease and sealed commands. Any exception counts as a mismatch.
  /// </summary>
  bool Matches(bool preparing)
  {
   try
   {
    UpdateHandoffProcessFacts processes = _observeProcesses();
    return ReferenceEquals(_owner._exitPermission, this)
     && _request != Guid.Empty
     && _owner._userUpdateRequest == _request
     && !_owner._stop.IsCancellationRequested
     && _parentPid == processes.ParentPid
     && string.Equals(processes.ParentPath,
      Path.Combine(_owner._layout.Current, "SolvaVia.exe"),
      StringComparison.OrdinalIgnoreCase)
     && ReferenceEquals(_owner._verifiedUpdate, _proof)
     && _proof.IsOpen
     && _proof.Root == _owner._layout.Root
     && _proof.Job == _owner._job
     && _proof.CurrentVersion == _owner.InstalledVersion
     && _proof.Offer.Manifest == _owner._offer?.Manifest
     && ReferenceEquals(_owner._maintenanceLease, _maintenance)
     && (preparing
      ? _owner.MaintenanceAllowsHandoff(_maintenance)
       && _commands.IsHeld
       && !_owner._lifetime.IsShuttingDown
      : _maintenance.IsCommitted
       && !_maintenance.IsEnded
       && _commands.IsSealed)
     && ReferenceEquals(_owner._pipe, _pipe)
     && processes.PipeConnected
     && _owner._commitWriter is not null
     && processes.UpdaterAlive
     && processes.UpdaterPid == _updaterPid
     && string.Equals(processes.UpdaterPath, _owner._layout.Updater, StringComparison.OrdinalIgnoreCase)
     && processes.ExpectedPipePeer
     && _owner._applyGate.CanCommit(
      _owner._protection.Snapshot,
      _owner._overlay.IsVisible);
   }
   catch
   {
    return false;
   }
  }

  /// <summary>
  /// The checks run once here and again as the predicate passed to the lease commit. The second
  /// delegate sets state 1, marks trusted cleanup as started so the install method keeps the proof
  /// alive, raises the handoff flag and seals the held commands.
  /// </summary>
  internal bool TryConsume()
  {
   lock (_sync)
   {
    if (_state != 0 || !Matches(preparing: true))
    {
     _state = 4;
     return false;
    }
    if (!_maintenance.TryCommit(() => _state == 0 && Matches(preparing: true), () =>
    {
     _state = 1;
     _owner._trustedCleanupStarted = true;
     _owner._handoff = true;
     _commands.Seal();
    }))
    {
     _state = 4;
     return false;
    }
    // The log line carries only ids and the version, no paths.
    _owner._log.Write("UPDATE_TRUSTED_HANDOFF_ALLOWED",
     $"request={_request:N};parentPid={_parentPid};updaterPid={_updaterPid};version={_proof.Offer.Manifest.LatestVersion};ONE_SHOT;VERIFIED_LOCAL_UPDATE");
    return true;
   }
  }

  /// <summary>
  /// Moves 1 to 2; it must be called after TryConsume and before TryCommitReceipt.
  /// </summary>
  internal bool MarkCleanupComplete()
  {
   lock (_sync)
   {
    if (_state != 1 || !Matches(preparing: false))
    {
     _state = 4;
     return false;
    }
    _state = 2;
    _owner._log.Write("UPDATE_TRUSTED_HANDOFF_CLEANUP_COMPLETE");
    return true;
   }
  }

  /// <summary>
  /// Moves 2 to 3 and sends the commit line to the updater; the writer has AutoFlush set, so the
  /// line goes out during this call.
  /// </summary>
  internal bool TryCommitReceipt()
  {
   lock (_sync)
   {
    if (_state != 2 || !Matches(preparing: false))
    {
     _state = 4;
     return false;
    }
    _state = 3;
    _owner._commitWriter!.WriteLine("COMMIT_SAFE_EXIT");
    _owner._log.Write("UPDATE_TRUSTED_HANDOFF_COMMITTED");
    return true;
   }
  }

  /// <summary>
  /// A committed permission stays committed; any other state becomes dead, so later steps fail.
  /// </summary>
  internal void Revoke()
  {
   lock (_sync)
    if (_state != 3) _state = 4;
  }
 }
 /// <summary>
 /// _protectionCommandRevision is bumped on every protection status event. Restoration compares it
 /// so a command issued after the suspension stops any automatic resume.
 /// </summary>
 UpdateMaintenanceLease? _maintenanceLease;bool _maintenanceEnding;bool _maintenanceRestoring;long _protectionCommandRevision;
 /// <summary>
 /// Shared by the begin and restore delegates of one lease and accessed with Interlocked.
 /// OwnsSuspension is 1 only when this controller's own suspend completed.
 /// </summary>
 sealed class MaintenanceRestoration
 {
  public int OwnsSuspension;
  public long CommandRevision;
 }

 MaintenanceRestoration? _maintenanceRestoration;
 readonly UpdateMaintenanceCoordinator? _maintenance;
 /// <summary>
 /// The casts decide the composition: if lifetime, protection or runtimeChanges are not the
 /// expected concrete types, those fields stay null and installing throws
 /// TRUSTED_UPDATE_COMPOSITION_REQUIRED.
 /// </summary>
 public UpdateBridgeController(Dispatcher dispatcher,IProtectionCommandService protection,IOverlayEngine overlay,IApplicationLifetimeService lifetime,ISettingsService settings,ILocalNotificationService notifications,INotifyPropertyChanged? runtimeChanges=null)
 {
  _dispatcher=dispatcher;_protection=protection;_overlay=overlay;_lifetime=lifetime;_runtimeChanges=runtimeChanges;
  _runtimeModel=runtimeChanges as MainViewModel;
  _trustedShutdown=lifetime as TrustedUpdateShutdown;
  _handoffCommands=protection as UpdateHandoffProtectionCommands;
  _maintenance=_runtimeModel?.UpdateMaintenance;
  _settings=settings;_notifications=notifications;
  _updateConfiguration=BridgeTestEnvironment.UpdateConfiguration;
  _layout=BridgeTestEnvironment.Layout;
  _log=new BridgeLog(Path.Combine(_layout.Updates,"update.log.jsonl"));
  _client=new BridgeClient(_updateConfiguration,_log);
  _store=new BridgeCheckStore(Path.Combine(_layout.Updates,"check-state.json"));
  _protection.StatusChanged+=ProtectionChanged;
  if(_runtimeChanges is not null) _runtimeChanges.PropertyChanged+=RuntimeChanged;
  _overlay.SessionChanged+=OverlayChanged;Instance=this;
 }
 public static UpdateBridgeController? Instance{get;private set;}
 public string InstalledVersion=>BridgeTestEnvironment.Version;
 public string CommercialState=>ReleaseCommercialStatus.Read();
 /// <summary>
 /// A test configuration shows "LOCAL_TEST · TEST"; otherwise the channel name gets " · PUBLIC"
 /// when enabled or " · OFF" when not.
 /// </summary>
 public string Channel=>_updateConfiguration.IsTest
  ? "LOCAL_TEST · TEST"
  : _updateConfiguration.Channel+(_updateConfiguration.Enabled?" · PUBLIC":" · OFF");
 /// <summary>
 /// Reads the check store on every access and falls back to the localized "never" text when no
 /// check is recorded.
 /// </summary>
 public string LastCheck=>_store.Read().LastCheck?.ToLocalTime().ToString("g")??UiStrings.Get("Bridge_Never");
 /// <summary>
 /// A stored Bridge_Unsafe is re-evaluated live while a job and offer exist, so the text turns to
 /// SafeReady once protection is safe, without a new status assignment.
 /// </summary>
 public string Status {get{
  if(_statusKey=="Bridge_Unsafe" && _job is not null && _offer is not null)
   return UiStrings.Get(Safe() ? "Bridge_SafeReady" : "Bridge_Unsafe");
  if(_statusKey=="Bridge_Available") return UiStrings.Format(_statusKey,_offer?.Manifest.LatestVersion);
  return UiStrings.Get(_statusKey);
 }}
 public bool CanCheck=>_updateConfiguration.Enabled && !_busy && !_handoff && !_maintenanceEnding && !_maintenanceRestoring;
 /// <summary>
 /// Installing needs protection Active or Monitoring with no transition or error so it can be
 /// paused; CanApplyUpdate instead needs the current safe state.
 /// </summary>
 public bool CanInstall=>CanCheck && _offer is not null && !_lifetime.IsShuttingDown
  && (_maintenanceLease is null || IsMaintenancePending) && CanPauseForMaintenance(_protection.Snapshot);
 public bool CanApplyUpdate=>CanCheck && _offer is not null && _job is not null
  && (_maintenanceLease is null || IsMaintenancePending) && Safe();
 public bool HasOffer=>_offer is not null;public bool ShowBanner=>_banner&&_offer is not null;
 public string OfferTitle=>UiStrings.Get(_offer?.Manifest.Urgency=="CRITICAL"?"Bridge_Critical":"Bridge_NewVersion");
 public string OfferText=>UiStrings.Format("Bridge_Available",_offer?.Manifest.LatestVersion);
 public event PropertyChangedEventHandler? PropertyChanged;
 internal void RefreshCommercialState() => Refresh();
 /// <summary>
 /// Posts to the dispatcher and does nothing after stop or dispatcher shutdown. With a reason it
 /// also evaluates and logs the safe state on the UI thread.
 /// </summary>
 void Refresh(string? reason=null){if(_stop.IsCancellationRequested||_dispatcher.HasShutdownStarted)return;
 _=_dispatcher.BeginInvoke(()=>{if(_stop.IsCancellationRequested)return;if(reason is not null){_=Safe(reason);}PropertyChanged?.Invoke(this,new(null));},Array.Empty<object?>());}
 bool Safe(string? reason=null)
 {
  var s=_protection.Snapshot;
  bool overlayVisible=_overlay.IsVisible;
  bool allowed=BridgeSafeState.Allows(s) && !overlayVisible;
  if(reason is not null) LogSafeState(reason,s,overlayVisible,allowed);
  return allowed;
 }

 /// <summary>
 /// Serialization and write failures are swallowed so that logging can never change the outcome of
 /// a safety evaluation.
 /// </summary>
 void LogSafeState(string reason,ProtectionRuntimeSnapshot state,bool overlayVisible,bool allowed)
 {
  try
  {
   _log.Write("UPDATE_SAFE_STATE_EVALUATED",JsonSerializer.Serialize(new
   {
    reason,
    source=nameof(IProtectionCommandService)+"."+nameof(IProtectionCommandService.Snapshot),
    state=state.OfficialState.ToString(),
    running=state.IsRunning,
    suspended=state.IsSuspended,
    transitioning=state.IsTransitioning,
    error=state.Error is not null,
    overlayVisible,
    allowed=allowed?"YES":"NO"
   }));
  }catch{}
 }
 /// <summary>
 /// The revision is bumped before observing, so a restoration that starts afterward sees that a
 /// command happened. commandEvent lets a suspended state preserve a user pause.
 /// </summary>
 void ProtectionChanged(object? sender,ProtectionRuntimeSnapshot state){Interlocked.Increment(ref _protectionCommandRevision);_applyGate.Observe(state);ObserveMaintenanceProtection(state,true);Refresh("protection_changed");}
 /// <summary>
 /// Only the listed property names, or a null or empty name meaning all of them, pass the filter.
 /// The gate and the lease see every snapshot, but an unchanged snapshot skips the refresh.
 /// </summary>
 void RuntimeChanged(object? sender,PropertyChangedEventArgs args)
 {
  if(_stop.IsCancellationRequested || args.PropertyName is not ("IsRunning" or "CurrentState" or "WindowTitle" or null or ""))return;
  var snapshot=_protection.Snapshot;
  _applyGate.Observe(snapshot);
  ObserveMaintenanceProtection(snapshot);
  lock(_runtimeSync)
  {
   if(snapshot==_lastRuntimeSnapshot) return;
   _lastRuntimeSnapshot=snapshot;
  }
  Refresh("runtime_changed");
 }
 void OverlayChanged(object? sender,OverlaySessionChangedEventArgs state){ObserveMaintenanceProtection(_protection.Snapshot);Refresh("overlay_changed");}
 /// <summary>
 /// The first check runs 12 seconds after start, then once a day, and only when the setting is on
 /// and the store says a check is due. Cancellation ends the loop quietly.
 /// </summary>
 public void Start(){if(_started)return;_started=true;Refresh("startup");_=Task.Run(async()=>{try{await Task.Delay(TimeSpan.FromSeconds(12),_stop.Token);while(!_stop.IsCancellationRequested){if(_settings.Current.CheckUpdatesOnStartup&&BridgeCheckStore.IsDue(_store.Read(),DateTimeOffset.UtcNow))await CheckAsync(false);await Task.Delay(TimeSpan.FromHours(24),_stop.Token);}}catch(OperationCanceledException){}catch{_log.Write("UPDATE_VERIFICATION_FAIL","BACKGROUND_FAILED");}});}
 public async Task CheckAsync(bool manual=true)
 {
  if(!_updateConfiguration.Enabled) return;
  // Automatic checks never disturb a pending lease; a manual check ends it with restore before
  // asking for a new offer.
  if(_handoff || (!manual && _maintenanceLease is not null))return;
  if(!await _operation.WaitAsync(0)) return;_busy=true;_statusKey="Bridge_Checking";Refresh();
  try{
   var lease=_maintenanceLease;
   if(lease is not null) await EndMaintenanceAsync(lease,restore:true,"RECHECK");
   // LastCheck is saved before the network call, so a failed check still counts as the last
   // attempt.
   var state=_store.Read() with{LastCheck=DateTimeOffset.UtcNow};_store.Save(state);
   var offer=await _client.CheckAsync(InstalledVersion,_stop.Token).ConfigureAwait(false);
   // A new check invalidates any previously prepared update. Apply must never reuse its proof.
   _job=null;
   // For example, an automatic check that finds a version deferred until tomorrow stores the offer
   // but shows no banner, while a manual check for that version shows it.
   _offer=offer;_banner=offer is not null&&(manual||!BridgeCheckStore.IsDeferred(state,offer.Manifest.LatestVersion,DateTimeOffset.UtcNow));
   _statusKey=offer is null?"Bridge_UpToDate":"Bridge_Available";
   if(_banner)try{await _notifications.SendInformationalAsync(new(OfferTitle,OfferText),_stop.Token).ConfigureAwait(false);}catch{}
  }catch{_offer=null;_banner=false;_statusKey="Bridge_CheckFailed";}
  finally{_busy=false;_operation.Release();Refresh();}
 }
 public void Later() => _ = LaterAsync();
 /// <summary>
 /// Records the offered version as deferred for 24 hours, which the automatic check then honors.
 /// </summary>
 public async Task LaterAsync()
 {
  if(_offer is null||!CanCheck||!await _operation.WaitAsync(0))return;
  _busy=true;
  try{var lease=_maintenanceLease;if(lease is not null)await EndMaintenanceAsync(lease,restore:true,"LATER");_store.Save(_store.Read() with{DeferredVersion=_offer.Manifest.LatestVersion,DeferUntil=DateTimeOffset.UtcNow.AddHours(24)});_banner=false;_statusKey="Bridge_Deferred";}
  finally{_busy=false;_operation.Release();Refresh();}
 }
 /// <summary>
 /// Opens only a URI that the update configuration accepts; any failure shows the check-failed
 /// status.
 /// </summary>
 public void Notes(){if(_offer is null)return;try{Process.Start(new ProcessStartInfo(_updateConfiguration.ValidateResourceUri(_offer.Manifest.ReleaseNotesUrl).AbsoluteUri){UseShellExecute=true});}catch{_statusKey="Bridge_CheckFailed";Refresh();}}
 /// <summary>
 /// Runs download (reusing an existing job), verification on the thread pool, lease acquisition
 /// that may suspend protection, and then the handoff. Any exception cancels the handoff and,
 /// unless trusted cleanup has begun, ends the lease with restore.
 /// </summary>
 internal async Task InstallFromUserClickAsync()
 {
  if(!CanInstall||!await _operation.WaitAsync(0))return;
  var requestedOffer=_offer;
  _userUpdateRequest=Guid.NewGuid();
  _log.Write("UPDATE_APPLY_REQUESTED");
  _busy=true;Refresh();
  try
  {
   if(_trustedShutdown is null || _handoffCommands is null || _runtimeModel is null)
    throw new InvalidOperationException("TRUSTED_UPDATE_COMPOSITION_REQUIRED");
   _statusKey="Bridge_Downloading";Refresh();
   if(_job is null)_job=await _client.DownloadAsync(requestedOffer!,_layout.Updates,_stop.Token);
   // The verified proof ties the staged job to the installed version and the offer, and the exit
   // permission compares each of these again.
   _verifiedUpdate=await Task.Run(()=>VerifiedStagedUpdate.Open(
    _layout,_job,InstalledVersion,requestedOffer!),_stop.Token);
   _statusKey="Bridge_MaintenancePreparing";Refresh();
   var maintenance=await AcquireMaintenanceAsync(allowPause:true);
   if(maintenance is null || !MaintenanceAllowsHandoff(maintenance))
   {
    _statusKey="Bridge_Unsafe";return;
   }
   _statusKey="Bridge_Verified";Refresh();
   await BeginHandoffAsync(maintenance,_verifiedUpdate);
  }catch(Exception exception)
  {
   // Do not log package names, URLs, byte offsets or a raw exception body here.
   _log.Write("UPDATE_TRUSTED_HANDOFF_FAILED",
    $"stage=PREPARATION;type={exception.GetType().Name};hresult={exception.HResult}");
   CancelHandoff();
   if(!_trustedCleanupStarted)
   {
    var maintenance=_maintenanceLease;
    if(maintenance is not null) await EndMaintenanceAsync(maintenance,restore:true,"APPLY_ABORTED");
    _statusKey="Bridge_InstallFailed";
   }
  }
  finally
  {
   // Once trusted cleanup has started, the request id and proof must outlive this method because
   // the exit permission still checks them.
   if(!_trustedCleanupStarted)
   {
    _userUpdateRequest=Guid.Empty;
    _verifiedUpdate?.Dispose();
    _verifiedUpdate=null;
   }
   _busy=false;
   _operation.Release();
   Refresh();
  }
 }
 /// <summary>
 /// Every wait below is bounded by a 60-second deadline and also ends when the lease or the
 /// controller is cancelled.
 /// </summary>
 async Task BeginHandoffAsync(UpdateMaintenanceLease lease,VerifiedStagedUpdate proof)
 {
  if(!MaintenanceAllowsHandoff(lease) || !Safe("before_updater_launch"))
  {
   await EndMaintenanceAsync(lease,restore:true,"UNSAFE_BEFORE_HANDOFF");
   _statusKey="Bridge_Unsafe";
   return;
  }
  using var handoffDeadline=new CancellationTokenSource(TimeSpan.FromSeconds(60));
  using var handoff=CancellationTokenSource.CreateLinkedTokenSource(
   handoffDeadline.Token,lease.Token,_stop.Token);
  // A random per-handoff pipe name restricted to the current user, with one server instance, so
  // only one client can connect.
  var pipeName="SolvaVia-Update-"+Guid.NewGuid().ToString("N");
  _pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,
   PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);
  var startInfo=new ProcessStartInfo(_layout.Updater)
  {
   UseShellExecute=false,CreateNoWindow=true,
   WorkingDirectory=Path.GetDirectoryName(_layout.Updater)!
  };
  startInfo.ArgumentList.Add(pipeName);
  // The updater gets the pipe name and this process id as its two arguments.
  startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
  // Safety is checked again right before launch, since pipe creation and process setup took time.
  if(!MaintenanceAllowsHandoff(lease) || !Safe())
   throw new OperationCanceledException("MAINTENANCE_ENDED");
  _log.Write("UPDATER_PROCESS_START_REQUESTED",_layout.Updater);
  var updater=Process.Start(startInfo)??throw new IOException("UPDATER_START_FAILED");
  _updaterProcess=updater;
  _log.Write("UPDATER_PROCESS_CREATED",updater.Id.ToString(CultureInfo.InvariantCulture));
  await _pipe.WaitForConnectionAsync(handoff.Token);
  if(!MaintenanceAllowsHandoff(lease)) throw new OperationCanceledException("MAINTENANCE_ENDED");
  // The connected client must be the process just launched; otherwise the handoff fails.
  if(!PipeIdentity.IsClient(_pipe,updater.Id))throw new IOException("UPDATER_IDENTITY_FAILED");
  // Both writer and reader leave the pipe open, so disposing the reader at the end of the method
  // does not close the writer kept for the commit line.
  _commitWriter=new StreamWriter(_pipe,new System.Text.UTF8Encoding(false),4096,true){AutoFlush=true};
  using var reader=new StreamReader(_pipe,System.Text.Encoding.UTF8,false,4096,true);
  // Only the package file name is sent, never the full path, and the updater must answer
  // "PREPARED".
  await _commitWriter.WriteLineAsync(JsonSerializer.Serialize(new ApplyRequest(Path.GetFileName(_job!),
   InstalledVersion,_offer!.Manifest.LatestVersion)));
  if(await reader.ReadLineAsync(handoff.Token)!="PREPARED") throw new IOException("UPDATER_NOT_READY");
  if(!MaintenanceAllowsHandoff(lease) || !_applyGate.Begin(_protection.Snapshot,_overlay.IsVisible))
  {
   await EndMaintenanceAsync(lease,restore:true,"UNSAFE_PREPARED");
   _statusKey="Bridge_Unsafe";return;
  }
  // Protection commands are held and pending transitions drained before the final check, so no
  // command can start between that check and the exit.
  using var commands=await _handoffCommands.HoldForHandoffAsync(handoff.Token);
  await _runtimeModel!.DrainProtectionTransitionsForUpdateAsync(handoff.Token);
  if(!MaintenanceAllowsHandoff(lease) || !Safe("before_trusted_update_exit"))
   throw new OperationCanceledException("UNSAFE_BEFORE_TRUSTED_EXIT");
  // The permission exists only after every check has passed, and the shutdown service consumes it.
  _exitPermission=new TrustedExitPermission(this,
   _userUpdateRequest,proof,lease,updater,_pipe,commands);
  _statusKey="Bridge_Exiting";Refresh();
  // A rejected exit is an error only while trusted cleanup has not begun; after that the exit is
  // already under way.
  if(!await _trustedShutdown!.CompleteAsync(_exitPermission) && !_trustedCleanupStarted)
   throw new OperationCanceledException("TRUSTED_UPDATE_EXIT_REJECTED");
 }
 /// <summary>
 /// Sends the commit receipt only if the permission is in the cleanup-complete state. In every case
 /// maintenance exits without restoring protection.
 /// </summary>
 public void CommitOnExit()
 {
  try
  {
   var permission=_exitPermission;
   if(permission is not null)
   {
    var state=_protection.Snapshot;
    bool overlayVisible=_overlay.IsVisible;
    bool committed=permission.TryCommitReceipt();
    LogSafeState("commit_on_exit",state,overlayVisible,committed);
   }
  }
  catch(Exception exception)
  {
   _log.Write("UPDATE_TRUSTED_HANDOFF_FAILED",
    $"stage=COMMIT;type={exception.GetType().Name};hresult={exception.HResult}");
  }
  finally
  {
   _maintenance?.ExitWithoutRestore();
  }
 }
 /// <summary>
 /// Revokes the permission before dropping it so a caller still holding it cannot advance; disposal
 /// errors from the writer or pipe are ignored.
 /// </summary>
 void CancelHandoff(){_exitPermission?.Revoke();_exitPermission=null;
  _userUpdateRequest=Guid.Empty;
  _verifiedUpdate?.Dispose();_verifiedUpdate=null;
  _updaterProcess?.Dispose();_updaterProcess=null;
  _handoff=false;_applyGate.Cancel();_job=null;try{_commitWriter?.Dispose();_pipe?.Dispose();}catch{}_commitWriter=null;_pipe=null;}
 /// <summary>
 /// Maintenance is exited first, then _stop is cancelled so queued refreshes and the check loop
 /// stop before the handlers are detached.
 /// </summary>
 public void Dispose(){_maintenance?.ExitWithoutRestore();_stop.Cancel();_protection.StatusChanged-=ProtectionChanged;_overlay.SessionChanged-=OverlayChanged;if(_runtimeChanges is not null)_runtimeChanges.PropertyChanged-=RuntimeChanged;CancelHandoff();_client.Dispose();}

 public bool IsMaintenancePending=>_maintenanceLease is {IsValid:true};
 bool CanPauseForMaintenance(ProtectionRuntimeSnapshot state)
  => state.OfficialState is ProtectionState.Active or ProtectionState.Monitoring
   && !state.IsTransitioning && state.Error is null && !_overlay.IsVisible;

 /// <summary>
 /// A current existing lease is reused, and a stale one yields null. The begin delegate suspends
 /// protection only when it is running and pausing is allowed; if it is already stopped, nothing is
 /// owned and restore will not activate it.
 /// </summary>
 async Task<UpdateMaintenanceLease?> AcquireMaintenanceAsync(bool allowPause)
 {
  if(_maintenance is null || _offer is null || _lifetime.IsShuttingDown) return null;
  if(_maintenanceLease is {} existing)return _maintenance.IsCurrent(existing)?existing:null;
  var restoration=new MaintenanceRestoration();
  var lease=await _maintenance.BeginAsync(async token =>
  {
   var state=_protection.Snapshot;
   if(!CanPauseForMaintenance(state) || _lifetime.IsShuttingDown)return false;
   if(!state.IsRunning) return Safe("maintenance_already_stopped");
   if(!allowPause)return false;
   var result=await _protection.SuspendAsync(token);
   if(result.Status==ProtectionCommandStatus.Completed)
    Interlocked.Exchange(ref restoration.OwnsSuspension,1);
   Interlocked.Exchange(ref restoration.CommandRevision,
    Interlocked.Read(ref _protectionCommandRevision));
   return result.IsSuccess && Safe("maintenance_suspended");
  }, async () =>
  {
   if(Interlocked.Exchange(ref restoration.OwnsSuspension,0)!=0)
    await RestoreMaintenanceSchedulingAsync(
     Interlocked.Read(ref restoration.CommandRevision));
  },_stop.Token);
  if(lease is null) return null;
  _maintenanceRestoration=restoration;
  _maintenanceLease=lease;
  // If a protection event arrived between the suspend and this point, the revisions differ and the
  // lease keeps the pause as the user's.
  if(Interlocked.Read(ref restoration.CommandRevision)
   != Interlocked.Read(ref _protectionCommandRevision))
   lease.PreserveUserPause();
  _log.Write("UPDATE_MAINTENANCE_PENDING","LOCAL_USER_ACTION;MAX_SECONDS=120");
  _=ObserveMaintenanceDeadlineAsync(lease);
  return lease;
 }
 /// <summary>
 /// Waits for the lease token to be cancelled, then ends the lease with the lease's own restore
 /// flag and reason unless it has already ended or been committed.
 /// </summary>
 async Task ObserveMaintenanceDeadlineAsync(UpdateMaintenanceLease lease)
 {
  try{await Task.Delay(Timeout.InfiniteTimeSpan,lease.Token);}catch(OperationCanceledException){}
  if(lease.IsEnded || lease.IsCommitted || _stop.IsCancellationRequested)return;
  try
  {
   await EndMaintenanceAsync(lease,lease.RestorePermitted,lease.CancellationReason);
  }
  catch{_log.Write("UPDATE_MAINTENANCE_RELEASE_FAILED");}
 }
 /// <summary>
 /// An unsafe state or a visible overlay cancels the lease without restore; a suspended state from
 /// a command event marks the pause as the user's.
 /// </summary>
 void ObserveMaintenanceProtection(ProtectionRuntimeSnapshot state, bool commandEvent=false)
 {
  if(_maintenanceLease is not {IsEnded:false} lease)return;
  if(!BridgeSafeState.Allows(state) || _overlay.IsVisible)
   lease.Cancel("PROTECTION_CHANGED",false);
  else if(commandEvent && state.IsSuspended)
   lease.PreserveUserPause();
 }
 public async Task CancelMaintenanceAsync()
 {
  if(_busy||_handoff||!await _operation.WaitAsync(0)) return;
  _busy=true;
  try
  {
   var lease=_maintenanceLease;
   if(lease is not null) await EndMaintenanceAsync(lease,restore:true,"USER_CANCELLED");
   _statusKey="Bridge_Deferred";
  }
  finally{_busy=false;_operation.Release();Refresh();}
 }
 /// <summary>
 /// Ending always runs on the dispatcher thread, which keeps changes to the lease fields in order.
 /// </summary>
 Task EndMaintenanceAsync(UpdateMaintenanceLease lease,bool restore,string reason)
  => _dispatcher.CheckAccess() ? EndMaintenanceOnDispatcherAsync(lease,restore,reason)
   : _dispatcher.InvokeAsync(()=>EndMaintenanceAsync(lease,restore,reason)).Task.Unwrap();
 async Task EndMaintenanceOnDispatcherAsync(UpdateMaintenanceLease lease,bool restore,string reason)
 {
  // Calling again with the same lease does nothing, and a committed lease is never ended here.
  if(!ReferenceEquals(_maintenanceLease,lease) || lease.IsCommitted)return;
  _maintenanceEnding=true;
  // The saved revision is refreshed to the current one so restoration resumes only if no further
  // protection event follows this point.
  if(_maintenanceRestoration is {} restoration)
   Interlocked.Exchange(ref restoration.CommandRevision,
    Interlocked.Read(ref _protectionCommandRevision));
  // The fields are cleared before Cancel, so handlers that run during cancellation already see no
  // lease.
  _maintenanceRestoration=null;
  _maintenanceLease=null;
  lease.Cancel(reason,restore);
  if(_pipe is not null||_handoff)CancelHandoff();
  else _applyGate.Cancel();
  try
  {
   await _maintenance!.EndAsync(lease,restore);
   _statusKey=reason=="EXPIRED"?"Bridge_MaintenanceExpired":"Bridge_Deferred";
   _log.Write("UPDATE_MAINTENANCE_RELEASED",reason);
  }
  finally
  {
   _maintenanceEnding=false;
   Refresh("maintenance_released");
  }
 }
 /// <summary>
 /// During shutdown, resuming waits until the exit decision is known instead of reactivating
 /// protection while the app may be closing.
 /// </summary>
 async Task RestoreMaintenanceSchedulingAsync(long commandRevision)
 {
  if(_stop.IsCancellationRequested)return;
  if(_lifetime.IsShuttingDown)
  {
   _maintenanceRestoring=true;
   _=RestoreAfterExitDecisionAsync(commandRevision);
   return;
  }
  await ResumeIfStillSafeAsync(commandRevision);
 }
 /// <summary>
 /// Polls every second until shutdown is no longer in progress, then resumes only if no protection
 /// event has arrived since the lease ended.
 /// </summary>
 async Task RestoreAfterExitDecisionAsync(long commandRevision)
 {
  try
  {
   while(_lifetime.IsShuttingDown) await Task.Delay(TimeSpan.FromSeconds(1),_stop.Token);
   await _maintenance!.RunRestorationAsync(async ()=>
   {
    if(Interlocked.Read(ref _protectionCommandRevision)==commandRevision)
     await ResumeIfStillSafeAsync(commandRevision);
   });
  }
  catch(OperationCanceledException){}
  catch{_log.Write("UPDATE_MAINTENANCE_RESTORE_FAILED");}
  finally{_maintenanceRestoring=false;Refresh();}
 }
 /// <summary>
 /// Reactivates protection only when nothing has changed since the recorded revision and the
 /// current state is safe, and logs whether it succeeded.
 /// </summary>
 async Task ResumeIfStillSafeAsync(long commandRevision)
 {
  if(_stop.IsCancellationRequested||_lifetime.IsShuttingDown
   || Interlocked.Read(ref _protectionCommandRevision)!=commandRevision||!Safe())return;
  var result=await _protection.ActivateAsync(_stop.Token);
  _log.Write(result.IsSuccess?"UPDATE_MAINTENANCE_SCHEDULING_RESTORED"
   :"UPDATE_MAINTENANCE_RESTORE_FAILED",result.Status.ToString());
 }
 /// <summary>
 /// A lease allows handoff only while it is this controller's lease, the coordinator still treats
 /// it as current and the controller is not stopping.
 /// </summary>
 bool MaintenanceAllowsHandoff(UpdateMaintenanceLease lease)
  => ReferenceEquals(_maintenanceLease,lease)
   && _maintenance?.IsCurrent(lease)==true && !_stop.IsCancellationRequested;
}
