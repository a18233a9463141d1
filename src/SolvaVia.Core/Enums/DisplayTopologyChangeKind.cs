/*
 * Bit flags that combine so one value can report several display changes at once; for example,
 * DisplayAdded | PrimaryDisplayChanged is 1 + 16 = 17.
 */
using System;

namespace SolvaVia.Core.Enums
{
    [Flags]
    public enum DisplayTopologyChangeKind
    {
        None = 0,
        DisplayAdded = 1 << 0,
        DisplayRemoved = 1 << 1,
        BoundsChanged = 1 << 2,
        DpiChanged = 1 << 3,
        PrimaryDisplayChanged = 1 << 4,
        OrientationChanged = 1 << 5,
    }
}
