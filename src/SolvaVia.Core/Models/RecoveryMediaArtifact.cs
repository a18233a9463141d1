/*
 * Holds a recovery media artifact's version, identifier and secret bytes exactly as they are given
 * to the constructor.
 */
namespace SolvaVia.Core.Models;

public sealed class RecoveryMediaArtifact
{
    public RecoveryMediaArtifact(int version, Guid artifactId, byte[] secret)
    {
        Version = version;
        ArtifactId = artifactId;
        Secret = secret;
    }

    public int Version { get; }

    public Guid ArtifactId { get; }

    public byte[] Secret { get; }
}
