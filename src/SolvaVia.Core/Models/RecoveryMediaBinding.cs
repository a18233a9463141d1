/*
 * Pairs a version number with a hash stored as a Base64 string.
 */
namespace SolvaVia.Core.Models;

public sealed record RecoveryMediaBinding(int Version, string HashBase64);
