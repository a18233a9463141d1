using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Settings;

/// <summary>
/// Brings a settings record of an older schema (v1, v2) to the current one: values that the older
/// schema lacked or allowed outside today's ranges take today's defaults; a newer schema is refused.
/// </summary>
public sealed class SettingsMigration : ISettingsMigration
{
    public SettingsMigrationResult Migrate(SettingsRecord source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A version outside the Legacy to Current range is refused rather than coerced, so a
        // record from a newer schema is never rewritten to look current.
        if (source.Version > SettingsVersion.Current || source.Version < SettingsVersion.Legacy)
        {
            return SettingsMigrationResult.Failure("SETTINGS_VERSION_UNSUPPORTED");
        }

        // A current record passes through unchanged and is not flagged as migrated, so the caller
        // does not save it back.
        if (source.Version == SettingsVersion.Current)
        {
            return SettingsMigrationResult.Success(source, wasMigrated: false, "SETTINGS_CURRENT");
        }

        var defaults = ApplicationSettings.CreateDefault();
        var delay = TimeSpan.FromTicks(source.InactivityDelayTicks);
        // Every migrated record has the password turned on whatever the source held. The delay and
        // opacity keep their source values only inside today's inclusive bounds; otherwise the
        // defaults apply.
        var migrated = source with
        {
            Version = SettingsVersion.Current,
            PasswordEnabled = true,
            InactivityDelayTicks = delay >= ApplicationSettings.MinimumInactivityDelay && delay <= ApplicationSettings.MaximumInactivityDelay
                ? source.InactivityDelayTicks
                : defaults.InactivityDelay.Ticks,
            OverlayOpacityPercent = source.OverlayOpacityPercent is >= ApplicationSettings.MinimumOverlayOpacityPercent and <= ApplicationSettings.MaximumOverlayOpacityPercent
                ? source.OverlayOpacityPercent
                : defaults.OverlayOpacityPercent
        };
        // The message names the source version, so a log shows which schema was upgraded.
        return SettingsMigrationResult.Success(migrated, wasMigrated: true, "SETTINGS_MIGRATED_FROM_V" + source.Version);
    }
}
