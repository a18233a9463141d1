/*
 * Trust policy strength, numbered Standard (0), Enhanced (1) and Maximum (2).
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustPolicyLevel
    {
        Standard = 0,
        Enhanced,
        Maximum,
    }
}
