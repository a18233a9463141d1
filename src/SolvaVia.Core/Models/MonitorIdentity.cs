namespace SolvaVia.Core.Models;

/// <summary>Identité stable d'un moniteur, clé des présentateurs d'overlay.</summary>
public readonly record struct MonitorIdentity(string Value);
