/*
 * Names whether a pairing is for a temporary web companion or a permanent installed one.
 */
namespace SolvaVia.Desktop.Pairing.Hosting;

public enum PairingPurpose
{
    WebCompanionTemporary,
    InstalledCompanionPermanent
}
