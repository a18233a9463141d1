using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models
{
    /// <summary>
    /// Résultat de l'initialisation du stockage des paramètres au démarrage de l'application.
    /// </summary>
    public sealed record SettingsInitializationResult(bool CanContinue, bool RequiresFirstRun, SettingsReadStatus SourceStatus, string Message);
}
