namespace SolvaVia.Core.Models;

/// <summary>
/// Empreinte salée d'un secret.
/// </summary>
public sealed record SecureCredential(string HashAlgorithm, string Salt, string Hash, int Iterations);
