/*
 * License plan tier: Personal, the zero default, or Family.
 */
namespace SolvaVia.Core.Enums
{
    public enum LicensePlan
    {
        Personal = 0,
        Family,
    }
}
