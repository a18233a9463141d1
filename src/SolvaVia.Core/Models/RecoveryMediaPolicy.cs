/*
 * A single const of 3; consts are compiled into callers, so changing it means rebuilding them.
 */
namespace SolvaVia.Core.Models;

public static class RecoveryMediaPolicy
{
    public const int MaxActiveMedia = 3;
}
