using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models
{
    /// <summary>
    /// Результат инициализации хранилища настроек при запуске приложения.
    /// </summary>
    public sealed record SettingsInitializationResult(bool CanContinue, bool RequiresFirstRun, SettingsReadStatus SourceStatus, string Message);
}
