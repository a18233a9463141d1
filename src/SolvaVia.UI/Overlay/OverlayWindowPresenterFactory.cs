/*
 * Creates one OverlayWindowPresenter for each OverlayLayout it is asked for. Every presenter gets
 * the same Dispatcher and UnlockPresenter taken at construction, so all overlay windows share one
 * UI thread and one unlock presenter.
 */
using System.Windows.Threading;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.UI.Unlock;

namespace SolvaVia.UI.Overlay;

/// <summary>Gives OverlayManager one lock overlay window per display.</summary>
public sealed class OverlayWindowPresenterFactory : IOverlayPresenterFactory
{
    private readonly Dispatcher _dispatcher;
    private readonly UnlockPresenter _unlockPresenter;

    public OverlayWindowPresenterFactory(Dispatcher dispatcher, UnlockPresenter unlockPresenter)
    {
        _dispatcher = dispatcher;
        _unlockPresenter = unlockPresenter;
    }

    public IOverlayPresenter Create(OverlayLayout layout) =>
        new OverlayWindowPresenter(_dispatcher, _unlockPresenter, layout);
}
