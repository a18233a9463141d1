/*
 * Enumerates mounted volumes and queries each volume's storage device through DeviceIoControl for
 * its bus type, seek penalty and serial number. Classify then keeps only USB volumes that are not
 * the system drive. The discovery and scan methods run that enumeration on the thread pool and ask
 * the artifact store which drives already carry an artifact. GetBindingAsync hashes the volume
 * serial together with the device serial into a SHA-256 fingerprint.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.RecoveryMedia;

/// <summary>
/// Finds the drives that may carry recovery media: mounted volumes on the USB bus (a removable
/// volume is a USB key; a fixed one an external SSD or HDD by its seek penalty), never the
/// system drive. Also gives a volume's binding: a hash of its volume serial and its device's
/// serial number, so that a temporary grant only opens on the stick it was written to.
/// </summary>
public sealed class WindowsExternalStorageDetectionService : IExternalStorageDetectionService, IRecoveryMediaBindingProvider
{
    private const int BusTypeUsb = 7;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProperty = 0;
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const uint FileShareReadWrite = 0x3;
    private const uint OpenExisting = 3;
    private const uint FileReadOnlyVolume = 0x00080000;
    private readonly IRecoveryMediaArtifactStore _artifactStore;

    public WindowsExternalStorageDetectionService(IRecoveryMediaArtifactStore artifactStore)
    {
        _artifactStore = artifactStore ?? throw new ArgumentNullException(nameof(artifactStore));
    }

    /// <summary>
    /// Used by FindVolumes and free of side effects. The system drive, or any bus other than USB,
    /// gives Unknown. On USB a removable volume is UsbFlash, and a fixed one is ExternalSsd only
    /// when the seek penalty is known to be false, so an unknown (null) penalty gives ExternalHdd.
    /// </summary>
    public static RecoveryMediaKind Classify(DriveType driveType, int busType, bool? incursSeekPenalty, bool isSystemDrive)
    {
        if (isSystemDrive || busType != BusTypeUsb) return RecoveryMediaKind.Unknown;
        return driveType switch
        {
            DriveType.Removable => RecoveryMediaKind.UsbFlash,
            DriveType.Fixed => incursSeekPenalty == false ? RecoveryMediaKind.ExternalSsd : RecoveryMediaKind.ExternalHdd,
            _ => RecoveryMediaKind.Unknown,
        };
    }

    public async Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(CancellationToken cancellationToken = default)
    {
        var candidates = new List<RecoveryMediaDeviceCandidate>();
        // Cancellation only keeps the enumeration from starting; once it runs, the token is
        // checked between volumes and passed to each artifact lookup.
        foreach (var volume in await Task.Run(FindVolumes, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var letter = volume.Root.TrimEnd('\\');
            // For example, root "E:\" with label "Backup" gives "Backup (E:)", and with a blank
            // label just "E:". The artifact lookup uses the root with its trailing backslash.
            candidates.Add(new RecoveryMediaDeviceCandidate(
                volume.Root,
                string.IsNullOrWhiteSpace(volume.Label) ? letter : $"{volume.Label} ({letter})",
                volume.Kind,
                volume.CapacityBytes,
                volume.IsWritable,
                await _artifactStore.HasArtifactAsync(volume.Root, cancellationToken).ConfigureAwait(false)));
        }

        return candidates;
    }

    public async Task<IReadOnlyList<string>> ScanPresentDriveLettersAsync(CancellationToken cancellationToken = default)
        => (await Task.Run(FindVolumes, cancellationToken).ConfigureAwait(false)).Select(static volume => volume.Root).ToArray();

    public async Task<IReadOnlyList<string>> ScanForArtifactDriveLettersAsync(CancellationToken cancellationToken = default)
    {
        var letters = new List<string>();
        foreach (var root in await ScanPresentDriveLettersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await _artifactStore.HasArtifactAsync(root, cancellationToken).ConfigureAwait(false)) letters.Add(root);
        }

        return letters;
    }

    public Task<RecoveryMediaBinding?> GetBindingAsync(string driveLetter, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveLetter);
        cancellationToken.ThrowIfCancellationRequested();
        // Turns "E:", "E:\" or " E: " into "E:\", the root form GetVolumeInformationW takes.
        var root = driveLetter.Trim().TrimEnd('\\') + "\\";
        if (!GetVolumeInformationW(root, null, 0, out var volumeSerial, out _, out _, null, 0) || volumeSerial == 0)
            return Task.FromResult<RecoveryMediaBinding?>(null);

        // When the device cannot be opened or has no serial, the empty string is hashed, so the
        // binding then rests on the volume serial alone.
        var deviceSerial = QueryDevice(root)?.SerialNumber ?? string.Empty;
        // The volume serial is written as eight uppercase hex digits, e.g. 0x1A2B3C4D as
        // "1A2B3C4D". Any change to this text or its format gives a different hash for the same
        // drive. The 1 passed along matches the v1 tag in the text.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"SolvaVia.RecoveryMediaBinding.v1\n{volumeSerial:X8}\n{deviceSerial}"));
        return Task.FromResult<RecoveryMediaBinding?>(new RecoveryMediaBinding(1, Convert.ToBase64String(hash)));
    }

    private static List<ExternalVolume> FindVolumes()
    {
        // For a system directory such as C:\Windows\System32 this gives "C:\", the same form as
        // DriveInfo.Name, so the comparison below differs only by case.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        var volumes = new List<ExternalVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive that is removed or denied during the scan, for instance when TotalSize
            // throws, is dropped silently and the scan goes on.
            try
            {
                if (!drive.IsReady || drive.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
                var device = QueryDevice(drive.Name);
                if (device is null) continue;
                var kind = Classify(
                    drive.DriveType,
                    device.BusType,
                    device.IncursSeekPenalty,
                    string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase));
                if (kind == RecoveryMediaKind.Unknown) continue;
                var writable = GetVolumeInformationW(drive.Name, null, 0, out _, out _, out var flags, null, 0)
                    && (flags & FileReadOnlyVolume) == 0;
                volumes.Add(new ExternalVolume(drive.Name, drive.VolumeLabel, kind, drive.TotalSize, writable));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return volumes;
    }

    private static StorageDevice? QueryDevice(string root)
    {
        // Opens the volume as \\.\E: with no read or write access requested, which is enough for
        // property queries; the handle is closed on return.
        using var handle = CreateFileW(@"\\.\" + root.TrimEnd('\\'), 0, FileShareReadWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid) return null;
        var buffer = new byte[1024];
        var query = new PropertyQuery { PropertyId = StorageDeviceProperty };
        // The first query asks for the device descriptor. At least 32 bytes must come back so that
        // the four-byte fields read at offsets 24 and 28 both lie inside the returned data.
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<PropertyQuery>(), buffer, buffer.Length, out var returned, 0)
            || returned < 32)
            return null;

        var serialOffset = BitConverter.ToInt32(buffer, 24);
        var serial = string.Empty;
        // The serial is ASCII from its offset up to the first zero byte or the end of the returned
        // data, then trimmed; e.g. offset 100 with a zero at 110 reads 10 bytes. An offset of 0,
        // or one at or past the returned data, leaves the serial empty.
        if (serialOffset > 0 && serialOffset < returned)
        {
            var end = Array.IndexOf(buffer, (byte)0, serialOffset, returned - serialOffset);
            serial = Encoding.ASCII.GetString(buffer, serialOffset, (end < 0 ? returned : end) - serialOffset).Trim();
        }

        var busType = BitConverter.ToInt32(buffer, 28);

        var penalty = new byte[12];
        // The same query struct is reused for the seek-penalty property. The flag is byte 8, so 9
        // bytes must come back; if the call fails, the penalty stays unknown (null).
        query.PropertyId = StorageDeviceSeekPenaltyProperty;
        bool? incursSeekPenalty = DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<PropertyQuery>(), penalty, penalty.Length, out var penaltyLength, 0)
            && penaltyLength >= 9
                ? penalty[8] != 0
                : null;
        return new StorageDevice(busType, incursSeekPenalty, serial);
    }

    private sealed record ExternalVolume(string Root, string Label, RecoveryMediaKind Kind, long CapacityBytes, bool IsWritable);

    private sealed record StorageDevice(int BusType, bool? IncursSeekPenalty, string SerialNumber);

    /// <summary>
    /// Input for the storage property query. QueryType stays 0, the standard query, and the
    /// sequential layout must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref PropertyQuery lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(string lpRootPathName, char[]? lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, char[]? lpFileSystemNameBuffer, int nFileSystemNameSize);
}
