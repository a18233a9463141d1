namespace SolvaVia.Core.Models;

/// <summary>
/// Description d'une modification des paramètres.
/// </summary>
public sealed class SettingsChangedEventArgs : EventArgs
{
    /// <summary>Initialise les copies observées.</summary>
    public SettingsChangedEventArgs(ApplicationSettings previous, ApplicationSettings current)
    {
        // Both references are stored as given, without null checks, so handlers see the instances
        // the caller passed.
        Previous = previous;
        Current = current;
    }

    /// <summary>Copie antérieure à la modification.</summary>
    public ApplicationSettings Previous { get; }
    /// <summary>Copie courante.</summary>
    public ApplicationSettings Current { get; }
}
