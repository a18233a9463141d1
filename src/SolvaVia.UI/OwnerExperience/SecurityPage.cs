/*
 * Pages of the owner's security settings.
 */
namespace SolvaVia.UI.OwnerExperience;

public enum SecurityPage
{
    ProtectionLevel,
    AccessMethods,
    TrustedDevices,
    RecoveryMedia,
    TemporaryAccess
}
