/*
 * Stores one recovery grant's status and optional revocation and last-use times, reading its
 * identifiers from the artifact.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record TemporaryRecoveryGrantRecord(
	TemporaryRecoveryGrantArtifact Artifact,
	TemporaryRecoveryGrantStatus Status,
	DateTimeOffset? RevokedAtUtc,
	DateTimeOffset? LastUsedAtUtc)
{
	public Guid GrantId => Artifact.GrantId;

	public Guid RecoveryMediaId => Artifact.RecoveryMediaId;

	/// <summary>
	/// A null argument keeps the current value, so this copy can set but never clear RevokedAtUtc
	/// or LastUsedAtUtc.
	/// </summary>
	public TemporaryRecoveryGrantRecord With(
		TemporaryRecoveryGrantStatus? status = null,
		DateTimeOffset? revokedAtUtc = null,
		DateTimeOffset? lastUsedAtUtc = null)
	{
		return new TemporaryRecoveryGrantRecord(
			Artifact,
			status ?? Status,
			revokedAtUtc ?? RevokedAtUtc,
			lastUsedAtUtc ?? LastUsedAtUtc);
	}
}
