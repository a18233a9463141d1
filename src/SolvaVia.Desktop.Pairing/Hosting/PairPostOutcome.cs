/*
 * Names the three results a posted pairing response can end in.
 */
namespace SolvaVia.Desktop.Pairing.Hosting;

public enum PairPostOutcome
{
    Accepted,
    NoActiveChallenge,
    InvalidResponse
}
