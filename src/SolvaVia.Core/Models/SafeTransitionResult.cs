using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Rapport de la transition d'arrêt vers une sortie sûre.
/// </summary>
public sealed record SafeTransitionResult(
    SafeTransitionStatus Status,
    string Message,
    bool OverlayWindowsClosed,
    bool InputInterceptionReleased,
    bool MonitoringStopped,
    bool AutostartDisabled)
{
    /// <summary>Indique une sortie terminée ou déjà inactive.</summary>
    public bool IsSafe => Status is SafeTransitionStatus.Completed or SafeTransitionStatus.AlreadySafe;
}
