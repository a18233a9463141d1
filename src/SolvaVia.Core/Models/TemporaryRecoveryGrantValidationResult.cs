/*
 * Reports the result of checking a grant: Success carries the grant id, while Denied carries a
 * failure outcome and a null GrantId.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record TemporaryRecoveryGrantValidationResult(
	bool Succeeded,
	TemporaryRecoveryGrantValidationOutcome Outcome,
	Guid? GrantId)
{
	public static TemporaryRecoveryGrantValidationResult Success(Guid grantId)
	{
		return new TemporaryRecoveryGrantValidationResult(
			Succeeded: true,
			Outcome: TemporaryRecoveryGrantValidationOutcome.Success,
			GrantId: grantId);
	}

	/// <summary>
	/// Succeeded is false for any outcome passed, even Success.
	/// </summary>
	public static TemporaryRecoveryGrantValidationResult Denied(
		TemporaryRecoveryGrantValidationOutcome outcome)
	{
		return new TemporaryRecoveryGrantValidationResult(
			Succeeded: false,
			Outcome: outcome,
			GrantId: null);
	}
}
