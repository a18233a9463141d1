namespace SolvaVia.Core.Models
{
    /// <summary>
    /// Résultat du traitement d'un enregistrement de paramètres après lecture, selon la version du schéma.
    /// </summary>
    /// <param name="IsSuccess">Indique si l'enregistrement est prêt à l'emploi.</param>
    /// <param name="WasMigrated">Indique si l'enregistrement a été assaini pour la version courante du schéma.</param>
    /// <param name="Record">Enregistrement de paramètres préparé, ou paramètres par défaut.</param>
    /// <param name="Message">Brève description du résultat pour la journalisation.</param>
    public sealed record SettingsMigrationResult(bool IsSuccess, bool WasMigrated, SettingsRecord? Record, string Message)
    {
        /// <summary>
        /// Success always carries a record; wasMigrated tells whether it had to be sanitized for
        /// the current schema.
        /// </summary>
        public static SettingsMigrationResult Success(SettingsRecord record, bool wasMigrated, string message) => new(true, wasMigrated, record, message);

        /// <summary>
        /// Failure always leaves Record null and WasMigrated false.
        /// </summary>
        public static SettingsMigrationResult Failure(string message) => new(false, false, null, message);
    }
}
