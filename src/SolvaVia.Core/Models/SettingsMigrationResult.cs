namespace SolvaVia.Core.Models
{
    /// <summary>
    /// Результат обработки записи настроек после чтения с учетом версии схемы.
    /// </summary>
    /// <param name="IsSuccess">Успешно ли подготовлена запись к использованию.</param>
    /// <param name="WasMigrated">Была ли запись санирована для текущей версии схемы.</param>
    /// <param name="Record">Подготовленная запись настроек либо параметры по умолчанию.</param>
    /// <param name="Message">Короткое описание результата для журналирования.</param>
    public sealed record SettingsMigrationResult(bool IsSuccess, bool WasMigrated, SettingsRecord? Record, string Message)
    {
        public static SettingsMigrationResult Success(SettingsRecord record, bool wasMigrated, string message) => new(true, wasMigrated, record, message);

        public static SettingsMigrationResult Failure(string message) => new(false, false, null, message);
    }
}
