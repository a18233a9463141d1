namespace SolvaVia.Core.Models;

/// <summary>
/// Versioned state holding the grant records, their authentication key and the last observation time.
/// </summary>
public sealed record TemporaryRecoveryGrantState(
	int FormatVersion,
	Guid InstallationId,
	byte[] AuthenticationKey,
	DateTimeOffset LastObservedUtc,
	IReadOnlyList<TemporaryRecoveryGrantRecord> Grants);
