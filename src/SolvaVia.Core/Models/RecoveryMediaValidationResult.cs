using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Résultat d'une validation de clé de récupération.
/// </summary>
public sealed record RecoveryMediaValidationResult(RecoveryMediaValidationOutcome Outcome, string Message, Guid? RecordId = null)
{
    /// <summary>Indique un succès.</summary>
    public bool Succeeded => Outcome == RecoveryMediaValidationOutcome.Success;

    /// <summary>Construit un succès.</summary>
    public static RecoveryMediaValidationResult Success(Guid recordId, string message) => new(RecoveryMediaValidationOutcome.Success, message, recordId);

    /// <summary>Construit un refus.</summary>
    public static RecoveryMediaValidationResult Denied(RecoveryMediaValidationOutcome outcome, string message) => new(outcome, message);
}
