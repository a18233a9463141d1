using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Input;
using SolvaVia.Infrastructure.RecoveryMedia;

namespace SolvaVia.Tests;

public sealed class InfrastructurePlatformTests
{
    private static readonly InputSignal Key = new(InputSignalKind.KeyboardKeyDown, DateTimeOffset.UnixEpoch, 0x100, false, false, 0x41);
    private static readonly InputSignal AltTab = Key with { IsSystemShortcut = true, InputCode = 0x09 };

    [Fact]
    public void Input_gate_passes_only_what_each_protection_state_allows()
    {
        var gate = new InputGate();
        gate.Synchronize(ProtectionState.Monitoring);
        Assert.Equal(InputDecision.Forward, gate.Evaluate(Key));

        gate.Synchronize(ProtectionState.ArmedHidden);
        Assert.Equal(InputDecision.TriggerLock, gate.Evaluate(Key));
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));

        gate.Synchronize(ProtectionState.LockedVisible);
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));
        gate.SetUnlockInteractionMode(true);
        gate.Synchronize(ProtectionState.Authenticating);
        Assert.Equal(InputDecision.Forward, gate.Evaluate(Key));
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(AltTab));

        gate.BeginUnlockTeardown();
        Assert.Equal(InputDecision.Forward, gate.Evaluate(AltTab));

        gate.Synchronize(ProtectionState.Monitoring);
        gate.Synchronize(ProtectionState.ArmedHidden);
        gate.Synchronize(ProtectionState.LockedVisible);
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));
        gate.EnterFailOpen();
        Assert.Equal(InputDecision.Forward, gate.Evaluate(AltTab));
    }

    // Bus types from STORAGE_BUS_TYPE: 7 USB, 11 SATA, 12 SD.
    [Theory]
    [InlineData(DriveType.Removable, 7, null, false, RecoveryMediaKind.UsbFlash)]
    [InlineData(DriveType.Fixed, 7, false, false, RecoveryMediaKind.ExternalSsd)]
    [InlineData(DriveType.Fixed, 7, true, false, RecoveryMediaKind.ExternalHdd)]
    [InlineData(DriveType.Fixed, 7, false, true, RecoveryMediaKind.Unknown)]
    [InlineData(DriveType.Fixed, 11, false, false, RecoveryMediaKind.Unknown)]
    [InlineData(DriveType.Removable, 12, null, false, RecoveryMediaKind.Unknown)]
    [InlineData(DriveType.CDRom, 7, null, false, RecoveryMediaKind.Unknown)]
    public void Only_usb_volumes_other_than_the_system_drive_become_recovery_media_candidates(
        DriveType driveType, int busType, bool? incursSeekPenalty, bool isSystemDrive, RecoveryMediaKind expected)
    {
        Assert.Equal(expected, WindowsExternalStorageDetectionService.Classify(driveType, busType, incursSeekPenalty, isSystemDrive));
    }
}
