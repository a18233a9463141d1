/*
 * Synchronously maps a ProtectionRuntimeSnapshot to a TrayPresentation.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrayStatePresenter
{
    TrayPresentation Present(ProtectionRuntimeSnapshot snapshot);
}
