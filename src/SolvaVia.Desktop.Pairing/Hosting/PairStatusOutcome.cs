/*
 * Names the five states a pairing status lookup can report.
 */
namespace SolvaVia.Desktop.Pairing.Hosting;

public enum PairStatusOutcome
{
    Pending,
    Approved,
    Denied,
    Expired,
    NotFound
}
