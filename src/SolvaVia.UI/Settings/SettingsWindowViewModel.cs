/*
 * Extends SettingsFormViewModel with three values used only by the window. The first is discreet
 * mode, seeded from OwnerExperienceSettings. The second is a self-test scenario chosen from every
 * ProtectionTestScenario value. The third is a recovery readiness that only SetRecoveryReadiness
 * changes. Each setter goes through the base SetField.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Settings;

/// <summary>
/// Settings form of the settings window: adds the owner-experience choice, the self-test scenario and the
/// recovery readiness that the window shows.
/// </summary>
public sealed class SettingsWindowViewModel : SettingsFormViewModel
{
    private bool _discreetModeEnabled;
    /// <summary>
    /// Nullable, but starts at Password rather than at no selection.
    /// </summary>
    private ProtectionTestScenario? _selectedProtectionTestScenario = ProtectionTestScenario.Password;
    /// <summary>
    /// Stays NotVerified until SetRecoveryReadiness reports another status.
    /// </summary>
    private RecoveryReadinessStatus _recoveryReadiness = RecoveryReadinessStatus.NotVerified;

    public SettingsWindowViewModel(ApplicationSettings source, OwnerExperienceSettings ownerExperience)
        : base(source)
    {
        // The base constructor has already received source by the time this check runs.
        ArgumentNullException.ThrowIfNull(ownerExperience);
        _discreetModeEnabled = ownerExperience.DiscreetModeEnabled;
    }

    public bool DiscreetModeEnabled
    {
        get => _discreetModeEnabled;
        set => SetField(ref _discreetModeEnabled, value);
    }

    public IReadOnlyList<ProtectionTestScenario> ProtectionTestScenarios { get; } = Enum.GetValues<ProtectionTestScenario>();

    public ProtectionTestScenario? SelectedProtectionTestScenario
    {
        get => _selectedProtectionTestScenario;
        set => SetField(ref _selectedProtectionTestScenario, value);
    }

    public RecoveryReadinessStatus RecoveryReadiness
    {
        get => _recoveryReadiness;
        private set => SetField(ref _recoveryReadiness, value);
    }

    public void SetRecoveryReadiness(RecoveryReadinessStatus status) => RecoveryReadiness = status;
}
