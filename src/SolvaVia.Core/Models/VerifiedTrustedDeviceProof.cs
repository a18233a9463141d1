namespace SolvaVia.Core.Models;

/// <summary>
/// Preuve, sans secret, indiquant qu'une vérification
/// d'appareil de confiance a réussi dans une session identifiée.
/// </summary>
public readonly record struct VerifiedTrustedDeviceProof(Guid VerifiedSessionId);
