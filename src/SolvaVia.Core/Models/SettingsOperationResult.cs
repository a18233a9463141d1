namespace SolvaVia.Core.Models
{
    /// <summary>
    /// Résultat d'une lecture, d'un enregistrement ou d'une initialisation des paramètres.
    /// </summary>
    public sealed record SettingsOperationResult(bool IsSuccess, ApplicationSettings Settings, string Message)
    {
        public static SettingsOperationResult Success(ApplicationSettings settings, string message) => new(true, settings, message);

        /// <summary>
        /// Even a failure returns a settings object, so callers always have settings to fall back
        /// on.
        /// </summary>
        public static SettingsOperationResult Failure(ApplicationSettings settings, string message) => new(false, settings, message);
    }
}
