/*
 * Runs as a short-lived helper that a running SolvaVia.exe launches to replace its own install
 * with a downloaded package. It checks that the parent process and the named-pipe server are that
 * executable and reads one JSON apply request. It then verifies the signed manifest, versions,
 * archive size and hash, and extracts the package before answering PREPARED. After
 * COMMIT_SAFE_EXIT and the parent's exit, it applies the package, runs a health probe and a
 * restart, and waits for a ready file. On failure it restores the backup and relaunches. Each
 * outcome maps to a distinct exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaVia.Updater.Bridge;

var updateConfiguration = UpdateBuildConfiguration.Current;
if(!updateConfiguration.Enabled)return 14;
// Trimming the trailing separator makes GetParent step up one level: "C:\App\bridge\" becomes
// "C:\App\bridge", whose parent is "C:\App".
var installDir=Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
var layout=new BridgeLayout(installDir,updateConfiguration);
var log=new BridgeLog(Path.Combine(layout.Updates,"updater.log.jsonl"));
try
{
    // The pipe name arrives as the first argument and the parent's process id as the second; any
    // other shape exits with 2.
    if(args.Length!=2||!args[0].StartsWith("SolvaVia-Update-",StringComparison.Ordinal)||!int.TryParse(args[1],out var parentId))return 2;
    using var parent=Process.GetProcessById(parentId);
    var expectedExe=Path.Combine(layout.Current,"SolvaVia.exe");
    // If MainModule cannot be read, the exception reaches the outer catch and the exit code is 1,
    // not 3.
    if(!string.Equals(parent.MainModule?.FileName,expectedExe,StringComparison.OrdinalIgnoreCase))return 3;
    using var pipe=new NamedPipeClientStream(".",args[0],PipeDirection.InOut,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);
    // This single five-minute budget covers the connect, both pipe reads and the wait for the
    // parent to exit.
    using var deadline=new CancellationTokenSource(TimeSpan.FromMinutes(5));
    await pipe.ConnectAsync(15000,deadline.Token);
    if(!PipeIdentity.IsServer(pipe,parent.Id))return 4;
    using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true);
    using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};
    var requestLine=await reader.ReadLineAsync(deadline.Token);
    if(requestLine is null||requestLine.Length>2048)return 5;
    var request=JsonSerializer.Deserialize<ApplyRequest>(requestLine)??throw new InvalidDataException("REQUEST_INVALID");
    // The "N" format allows only 32 hex digits, so the id cannot carry path separators into the
    // job directory path.
    if(!Guid.TryParseExact(request.JobId,"N",out _))return 6;
    var jobDir=BridgePolicy.Child(layout.Updates,request.JobId);
    var offer=new ManifestVerifier(updateConfiguration).Verify(File.ReadAllBytes(Path.Combine(jobDir,"manifest.json")),File.ReadAllBytes(Path.Combine(jobDir,"manifest.sig")));
    // The signed manifest, the request and the installed files must agree on both versions, and
    // the update must move strictly forward.
    if(offer.Manifest.LatestVersion!=request.NextVersion||PackageFiles.Inventory(layout.Current).Version!=request.CurrentVersion||BridgePolicy.Version(request.NextVersion)<=BridgePolicy.Version(request.CurrentVersion))return 7;
    var archive=Path.Combine(jobDir,"package.zip");
    // The open handle allows other readers but no writers while the archive is hashed and
    // extracted.
    using(var archiveLease=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read))
    {
        if(archiveLease.Length!=offer.Manifest.Size||!string.Equals(BridgePolicy.Hash(archive),offer.Manifest.Sha256,StringComparison.OrdinalIgnoreCase))return 8;
        var extracted=Path.Combine(jobDir,"expanded");
        // The inventory returned here is handed to Apply below, so the install works from the same
        // file list that was extracted.
        var authenticatedInventory=PackageFiles.Extract(archive,extracted,request.NextVersion);
        await writer.WriteLineAsync("PREPARED");
        // The new files are written only after the parent confirms it is shutting down.
        if(await reader.ReadLineAsync(deadline.Token)!= "COMMIT_SAFE_EXIT")return 9;
        await parent.WaitForExitAsync(deadline.Token);
        if(IsPackageRunning(layout))return 10;
        var transaction=new InstallTransaction(layout,log);
        string? backup=null;
        try
        {
            var injectFailure=Path.Combine(layout.Updates,"fail-next-apply.test");
            // Apply returns the backup path that the catch block uses for Restore. If the marker
            // file exists, the callback deletes it and throws, which sends this run down the
            // rollback path.
            backup=transaction.Apply(extracted,request.JobId,()=>{if(File.Exists(injectFailure)){File.Delete(injectFailure);throw new IOException("R1_INJECTED_APPLY_FAILURE");}},authenticatedInventory);
            // The random token gives this run its own health and ready file names, so files from
            // earlier runs are not read.
            var token=Guid.NewGuid().ToString("N");
            using(var probe=StartProcess(layout,log,new[]{"--bridge-health-probe",token}))
            {
                using var probeDeadline=new CancellationTokenSource(TimeSpan.FromSeconds(40));
                try{await probe.WaitForExitAsync(probeDeadline.Token);}
                catch(OperationCanceledException){probe.Kill(true);probe.WaitForExit();throw;}
                if(probe.ExitCode!=0||File.ReadAllText(Path.Combine(layout.Updates,"health-"+token))!=request.NextVersion)throw new InvalidDataException("POST_UPDATE_HEALTH_FAILED");
            }
            using var restarted=StartProcess(layout,log,new[]{"--bridge-restart",token});
            var readyPath=Path.Combine(layout.Updates,"ready-"+token);
            var readyDeadline=DateTimeOffset.UtcNow.AddSeconds(60);
            while(!restarted.HasExited&&!File.Exists(readyPath)&&DateTimeOffset.UtcNow<readyDeadline)await Task.Delay(250);
            if(restarted.HasExited)throw new InvalidDataException("RESTART_FAILED");
            // A slow start is logged and left running with the new version in place, instead of
            // being killed or rolled back.
            if(!File.Exists(readyPath)){log.Write("UPDATE_VERIFICATION_FAIL","APP_READY_PENDING_NO_FORCED_TERMINATION");return 11;}
            if(File.ReadAllText(readyPath)!=request.NextVersion)throw new InvalidDataException("RESTART_VERSION_INVALID");
            log.Write("UPDATE_APPLY_SUCCESS",request.NextVersion);
            File.WriteAllText(Path.Combine(layout.Updates,"last-result.json"),JsonSerializer.Serialize(new{status="SUCCESS",version=request.NextVersion}));
            return 0;
        }
        catch(Exception exception)
        {
            SafeLog(log,"UPDATE_APPLY_CHAIN_EXCEPTION","apply_or_restart",null,null,exception);
            // Files cannot be restored while a copy from the install directory is still running,
            // so the helper exits with 12 and leaves the install as it is.
            if(IsPackageRunning(layout))
            {
                log.Write("UPDATE_VERIFICATION_FAIL","ROLLBACK_PENDING_PROCESS_STILL_RUNNING");
                return 12;
            }
            // The backup is null when Apply threw before returning, and then no restore is
            // attempted.
            if(backup is not null&&Directory.Exists(backup))transaction.Restore(backup);
            PackageFiles.VerifyTree(layout.Current,PackageFiles.Inventory(layout.Current));
            using var restored=StartProcess(layout,log,Array.Empty<string>());
            return 13;
        }
    }
}
catch(Exception exception)
{
    log.Write("UPDATE_VERIFICATION_FAIL",exception.GetType().Name);
    return 1;
}

static Process StartProcess(BridgeLayout layout,BridgeLog log,string[] arguments)
{
    var start=new ProcessStartInfo(Path.Combine(layout.Current,"SolvaVia.exe")){UseShellExecute=false,WorkingDirectory=layout.Current};
    foreach(var argument in arguments)start.ArgumentList.Add(argument);
    // The first argument picks the log phase: none means "rollback", the probe flag means
    // "health", anything else means "main".
    var phase=arguments.Length==0?"rollback":arguments[0]=="--bridge-health-probe"?"health":"main";
    SafeLog(log,"UPDATE_RESTART_ATTEMPTED",phase,start);
    try
    {
        var process=Process.Start(start)??throw new IOException("RESTART_FAILED");
        SafeLog(log,"UPDATE_RESTART_PROCESS_CREATED",phase,start,process);
        return process;
    }
    catch(Exception exception)
    {
        SafeLog(log,"UPDATE_RESTART_EXCEPTION",phase,start,null,exception);
        throw;
    }
}
static void SafeLog(BridgeLog log,string eventName,string phase,ProcessStartInfo? start=null,Process? process=null,Exception? exception=null)
{
    try
    {
        var message=exception?.Message;
        // The exception message is cut to 1024 characters to bound the size of each log line.
        log.Write(eventName,JsonSerializer.Serialize(new{
            phase,
            exe=start?.FileName,
            cwd=start?.WorkingDirectory,
            shell=start?.UseShellExecute,
            launcher_pid=Environment.ProcessId,
            child_pid=process?.Id,
            exception=exception?.GetType().FullName,
            message=message?.Substring(0,Math.Min(message.Length,1024)),
            hresult=exception?.HResult,
            native=(exception as Win32Exception)?.NativeErrorCode
        }));
    }
    catch
    {
        // Bridge diagnostics are additive evidence, never a rollback trigger.
    }
}
static bool IsPackageRunning(BridgeLayout layout)
{
    foreach(var process in Process.GetProcessesByName("SolvaVia"))using(process)
    {
        try
        {
            // A process whose module path cannot be read counts as running, so the callers hold
            // off on file changes.
            if(string.Equals(process.MainModule?.FileName,Path.Combine(layout.Current,"SolvaVia.exe"),StringComparison.OrdinalIgnoreCase))return true;
        }
        catch{return true;}
    }
    return false;
}
