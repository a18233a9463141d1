/*
 * Version numbers 1, 2 and 3 as consts, with Current equal to 3, one step past V2.
 */
namespace SolvaVia.Core.Models;

public static class SettingsVersion
{
    public const int Legacy = 1;
    public const int V2 = 2;
    public const int Current = 3;
}
