/*
 * Hashes a password given as a character span into a SecureCredential, and verifies a span against
 * one.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IPasswordHasher
{
    SecureCredential Hash(ReadOnlySpan<char> plainTextPassword);

    bool Verify(ReadOnlySpan<char> plainTextPassword, SecureCredential credential);
}
