using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.OwnerExperience;

/// <summary>
/// Owner-facing row model for the recovery media list. An already-revoked entry stays
/// listed, with a status label, and never offers revocation again.
/// </summary>
public sealed class RecoveryMediaRowViewModel
{
    public RecoveryMediaRowViewModel(RecoveryMediaRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        RecordId = record.RecordId;
        FriendlyName = record.FriendlyName;
        // An unrecognized status falls back to the enum name instead of a localized string.
        StatusLabel = record.Status switch
        {
            RecoveryMediaStatus.Active => UiStrings.Get("Common_Active"),
            RecoveryMediaStatus.Revoked => UiStrings.Get("Common_Revoked"),
            _ => record.Status.ToString(),
        };
        CreatedAtLabel = FormatDate(record.CreatedAt);
        // A null LastUsedAt shows the "never used" text instead of a date.
        LastUsedLabel = record.LastUsedAt is { } lastUsed ? FormatDate(lastUsed) : UiStrings.Get("Device_NeverUsed");
        CanRevoke = record.Status == RecoveryMediaStatus.Active;
    }

    public Guid RecordId { get; }
    public string FriendlyName { get; }
    public string StatusLabel { get; }
    public string CreatedAtLabel { get; }
    public string LastUsedLabel { get; }

    /// <summary>Only an Active row can still be revoked; a revoked row is informational only.</summary>
    public bool CanRevoke { get; }

    private static string FormatDate(DateTimeOffset value)
        => value.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// A removable drive offered in the recovery media selection dialog.
/// </summary>
public sealed class RecoveryMediaCandidateOptionViewModel
{
    public RecoveryMediaCandidateOptionViewModel(RecoveryMediaDeviceCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        DriveLetter = candidate.DriveLetter;
        KindLabel = candidate.Kind switch
        {
            RecoveryMediaKind.UsbFlash => UiStrings.Get("RecoveryMedia_KindUsbFlash"),
            RecoveryMediaKind.ExternalSsd => UiStrings.Get("RecoveryMedia_KindExternalSsd"),
            RecoveryMediaKind.ExternalHdd => UiStrings.Get("RecoveryMedia_KindExternalHdd"),
            _ => UiStrings.Get("RecoveryMedia_KindUnknown"),
        };
        // Capacity is appended only when it has non-whitespace text; otherwise the display name
        // stands alone.
        DisplayLabel = string.IsNullOrWhiteSpace(candidate.CapacityLabel)
            ? candidate.DisplayName
            : $"{candidate.DisplayName} {candidate.CapacityLabel}";
        HasExistingArtifact = candidate.HasExistingArtifact;
    }

    /// <summary>
    /// Creates a row model from a replacement-aware candidate. A drive that already
    /// carries an artifact is the normal replace case.
    /// </summary>
    public RecoveryMediaCandidateOptionViewModel(RecoveryMediaEnrollmentCandidate candidate)
        : this((candidate ?? throw new ArgumentNullException(nameof(candidate))).Device)
    {
        // Assigned after the device constructor has run; the device-only constructor leaves it
        // false.
        ReplacesExistingArtifact = candidate.ReplacesExistingArtifact;
    }

    public bool ReplacesExistingArtifact { get; }

    public string DriveLetter { get; }
    public string KindLabel { get; }
    public string DisplayLabel { get; }

    /// <summary>
    /// True when this removable drive already carries a recovery artifact.
    /// </summary>
    public bool HasExistingArtifact { get; }

    /// <summary>
    /// Text shown by a list or combo box item that has no template.
    /// </summary>
    public override string ToString() => DisplayLabel;
}

/// <summary>
/// One offered duration preset for assigning a temporary recovery grant.
/// </summary>
public sealed class TemporaryRecoveryGrantDurationOptionViewModel
{
    public TemporaryRecoveryGrantDurationOptionViewModel(TemporaryRecoveryGrantDuration duration, string label)
    {
        Duration = duration;
        Label = label;
    }

    public TemporaryRecoveryGrantDuration Duration { get; }
    public string Label { get; }
}

/// <summary>
/// Owner-facing row model for the temporary recovery grants list. A revoked/expired row
/// stays listed, with a status label, and never offers revocation again.
/// </summary>
public sealed class TemporaryRecoveryGrantRowViewModel
{
    public TemporaryRecoveryGrantRowViewModel(TemporaryRecoveryGrantRecord grant, string recoveryMediaName, DateTimeOffset now)
    {
        GrantId = grant.GrantId;
        RecoveryMediaName = recoveryMediaName;
        CanRevoke = grant.Status == TemporaryRecoveryGrantStatus.Active;
        // Order matters: Revoked wins over expiry, and the expiry test runs before the
        // until-revoked branch. A grant that is not NonExpiringUntilRevoked must carry
        // ExpiresAtUtc, or reading .Value throws. At the exact expiry instant the grant already
        // counts as expired.
        if (grant.Status == TemporaryRecoveryGrantStatus.Revoked)
        {
            StatusLabel = UiStrings.Get("Common_Revoked");
        }
        else if (!grant.Artifact.NonExpiringUntilRevoked && now >= grant.Artifact.ExpiresAtUtc!.Value)
        {
            StatusLabel = UiStrings.Get("RecoveryGrant_Expired");
            // An Active grant whose time has passed is no longer offered for revocation.
            CanRevoke = false;
        }
        else if (grant.Artifact.NonExpiringUntilRevoked)
        {
            StatusLabel = UiStrings.Get("RecoveryGrant_UntilRevoked");
        }
        else
        {
            // Reached only with a finite expiry, so ExpiresAtUtc has a value here. "g" is the
            // short date and time pattern of the current culture.
            StatusLabel = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                UiStrings.Get("RecoveryGrant_ExpiresAt"),
                grant.Artifact.ExpiresAtUtc.Value.ToLocalTime().ToString("g"));
        }
    }

    public Guid GrantId { get; }
    public string RecoveryMediaName { get; }
    public string StatusLabel { get; }
    /// <summary>
    /// Private setter because the expiry branch clears the value after the status check has set it.
    /// </summary>
    public bool CanRevoke { get; private set; }
}
