namespace SolvaVia.Core.Commercial;

/// <summary>
/// Reports whether protection is active and whether normal Windows access is restored, and
/// disengages protection.
/// </summary>
public interface ICommercialProtectionTeardown
{
    bool IsProtectionActive { get; }

    bool IsNormalWindowsAccessRestored { get; }

    Task DisengageAsync(CancellationToken cancellationToken = default);
}
