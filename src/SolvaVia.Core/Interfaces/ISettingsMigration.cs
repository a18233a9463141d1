/*
 * Synchronously converts a SettingsRecord into a SettingsMigrationResult.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ISettingsMigration
{
    SettingsMigrationResult Migrate(SettingsRecord source);
}
