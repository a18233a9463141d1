using System.Windows;
using System.Windows.Interop;
using SolvaVia.Services;

namespace SolvaVia.UI.Display;

public enum ImmersiveSurface
{
    FullMonitor,
    WorkArea
}
