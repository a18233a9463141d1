/*
 * Holds the immutable records for the Windows Hello feature: availability, verification and
 * activation outcomes, the persisted settings and where they are stored.
 * WindowsHelloSettingsReadResult's factory methods tie each read status to its payload. Only
 * Success carries settings, Success and Missing use the status name as their diagnostic code, and
 * the remaining statuses take a code from the caller. WindowsHelloConfiguration fixes the settings
 * path as an absolute path when it is constructed.
 */
using System;
using System.IO;
namespace SolvaVia.Core.Models;
public sealed record WindowsHelloAvailability(SolvaVia.Core.Enums.WindowsHelloAvailabilityStatus Status,string Message) { public bool IsAvailable=>Status==SolvaVia.Core.Enums.WindowsHelloAvailabilityStatus.Available; }
public sealed record WindowsHelloActivationResult(bool IsEnabled,SolvaVia.Core.Enums.WindowsHelloVerificationStatus VerificationStatus,SolvaVia.Core.Enums.WindowsHelloAvailabilityStatus AvailabilityStatus,string Message);
/// <summary>
/// CreateDefault uses CurrentConfigurationVersion, which is 1, with Windows Hello disabled.
/// </summary>
public sealed record WindowsHelloSettings(int ConfigurationVersion,bool WindowsHelloEnabled)
{ public const int CurrentConfigurationVersion=1; public static WindowsHelloSettings CreateDefault()=>new(CurrentConfigurationVersion,false); }
public sealed record WindowsHelloSettingsReadResult(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus Status,WindowsHelloSettings? Settings,string DiagnosticCode)
{ public static WindowsHelloSettingsReadResult Success(WindowsHelloSettings settings)=>new(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Success,settings,nameof(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Success));
public static WindowsHelloSettingsReadResult Missing()=>new(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Missing,null,nameof(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Missing));
public static WindowsHelloSettingsReadResult Corrupted(string diagnosticCode)=>new(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Corrupted,null,diagnosticCode);
public static WindowsHelloSettingsReadResult UnsupportedVersion(string diagnosticCode)=>new(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.UnsupportedVersion,null,diagnosticCode);
public static WindowsHelloSettingsReadResult Unavailable(string diagnosticCode)=>new(SolvaVia.Core.Enums.WindowsHelloSettingsReadStatus.Unavailable,null,diagnosticCode); }
public sealed record WindowsHelloVerificationResult(SolvaVia.Core.Enums.WindowsHelloVerificationStatus Status,string Message){ public bool IsVerified=>Status==SolvaVia.Core.Enums.WindowsHelloVerificationStatus.Verified; }
public sealed record WindowsHelloConfiguration
{
    /// <summary>
    /// Rejects null, empty or whitespace paths with a French message. It then resolves a relative
    /// path against the current working directory, so a later change of directory does not move the
    /// file.
    /// </summary>
    public WindowsHelloConfiguration(string settingsFilePath)
    {
        if(string.IsNullOrWhiteSpace(settingsFilePath))throw new ArgumentException("Le chemin des préférences Windows Hello est obligatoire.",nameof(settingsFilePath));
        SettingsFilePath=Path.GetFullPath(settingsFilePath);
    }
    public string SettingsFilePath{get;}
    /// <summary>
    /// The default location is SolvaVia\windows-hello.dat under the user's local application data
    /// folder.
    /// </summary>
    public static WindowsHelloConfiguration CreateDefault()=>new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolvaVia","windows-hello.dat"));
}
