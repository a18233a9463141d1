/*
 * Exposes the current access snapshot and raises an event when it changes.
 */
namespace SolvaVia.Core.Commercial;

public interface ICommercialAccessPolicy
{
    CommercialAccessSnapshot Current { get; }

    event EventHandler<CommercialAccessSnapshot>? AccessChanged;
}
