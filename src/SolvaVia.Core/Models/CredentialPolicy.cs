/*
 * Holds password length bounds, a PBKDF2 iteration count, a free-attempt count and a delay range,
 * all fixed once the constructor accepts them. The constructor checks every argument and throws
 * ArgumentOutOfRangeException naming the first one out of range, so any instance satisfies these
 * bounds. ValidatePassword then checks only length against them.
 */
using System;

namespace SolvaVia.Core.Models;

public sealed record CredentialPolicy
{
    public const int DefaultMinimumLength = 8;
    public const int DefaultMaximumLength = 128;
    public const int DefaultPbkdf2Iterations = 210000;
    public const int DefaultFreeAttempts = 3;

    public CredentialPolicy(
        int minimumLength = DefaultMinimumLength,
        int maximumLength = DefaultMaximumLength,
        int pbkdf2Iterations = DefaultPbkdf2Iterations,
        int freeAttempts = DefaultFreeAttempts,
        TimeSpan? initialDelay = null,
        TimeSpan? maximumDelay = null)
    {
        if (minimumLength < 1) throw new ArgumentOutOfRangeException(nameof(minimumLength));

        if (maximumLength < minimumLength) throw new ArgumentOutOfRangeException(nameof(maximumLength));

        if (pbkdf2Iterations < 100000) throw new ArgumentOutOfRangeException(nameof(pbkdf2Iterations));

        if (freeAttempts < 1) throw new ArgumentOutOfRangeException(nameof(freeAttempts));

        // Null delays fall back to 2 and 30 seconds before the checks run, so passing only an
        // initialDelay of 40 seconds throws, because the 30-second default maximum is smaller.
        var normalizedInitialDelay = initialDelay ?? TimeSpan.FromSeconds(2);
        var normalizedMaximumDelay = maximumDelay ?? TimeSpan.FromSeconds(30);

        if (normalizedInitialDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(initialDelay));

        if (normalizedMaximumDelay < normalizedInitialDelay) throw new ArgumentOutOfRangeException(nameof(maximumDelay));

        MinimumLength = minimumLength;
        MaximumLength = maximumLength;
        Pbkdf2Iterations = pbkdf2Iterations;
        FreeAttempts = freeAttempts;
        InitialDelay = normalizedInitialDelay;
        MaximumDelay = normalizedMaximumDelay;
    }

    public int MinimumLength { get; }
    public int MaximumLength { get; }
    public int Pbkdf2Iterations { get; }
    public int FreeAttempts { get; }
    public TimeSpan InitialDelay { get; }
    public TimeSpan MaximumDelay { get; }

    /// <summary>
    /// Length counts UTF-16 chars, not visible characters. Returns a French message for the first
    /// bound broken, or null when the length fits: with the default minimum of 8, 7 chars fail and
    /// 8 pass.
    /// </summary>
    public string? ValidatePassword(ReadOnlySpan<char> password)
    {
        if (password.Length < MinimumLength)
            return $"Le mot de passe doit contenir au moins {MinimumLength} caractères.";

        if (password.Length > MaximumLength)
            return $"Le mot de passe ne peut pas dépasser {MaximumLength} caractères.";

        return null;
    }
}
