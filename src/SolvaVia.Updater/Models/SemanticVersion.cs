/*
 * Parses strict SemVer strings into numeric major, minor and patch plus an optional pre-release
 * label, dropping build metadata. Versions are ordered by SemVer precedence. Equality and all
 * comparison operators go through CompareTo, so 1.2.0+a equals 1.2.0+b.
 */
using System.Text.RegularExpressions;

namespace SolvaVia.Updater.Models;

/// <summary>A SemVer 2.0 version; build metadata (<c>+...</c>) is accepted and ignored for precedence.</summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    /// <summary>
    /// Anchored with \A and \z, so trailing text or a newline fails the match. Leading zeros in the
    /// core numbers are rejected, and the one-second timeout bounds matching time.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private SemanticVersion(int major, int minor, int patch, string? preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }

    /// <summary>The version without build metadata, e.g. <c>1.4.0</c> or <c>1.4.0-beta.2</c>.</summary>
    public string Value => PreRelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";

    public static SemanticVersion Parse(string value) =>
        TryParse(value, out var version) ? version : throw new FormatException("VERSION_INVALID");

    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = null!;
        // Input longer than 128 characters is rejected before the regex runs.
        if (value is null || value.Length > 128) return false;
        var match = Pattern.Match(value);
        // A core number can match the pattern yet overflow int, e.g. 3000000000.0.0, and then
        // TryParse returns false.
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, out int major)
            || !int.TryParse(match.Groups[2].Value, out int minor)
            || !int.TryParse(match.Groups[3].Value, out int patch))
            return false;
        version = new SemanticVersion(major, minor, patch, match.Groups[4].Success ? match.Groups[4].Value : null);
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        // Equal cores with equal labels, both null included, return 0 here.
        if (result != 0 || PreRelease == other.PreRelease) return result;
        // A release outranks its own pre-releases: 1.0.0 > 1.0.0-rc.1.
        if (PreRelease is null) return 1;
        if (other.PreRelease is null) return -1;
        string[] mine = PreRelease.Split('.'), theirs = other.PreRelease.Split('.');
        for (int i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            // Numeric identifiers compare by value and rank below alphanumeric ones, which compare
            // ordinally. So beta.2 < beta.11, and 1 < alpha.
            bool mineNumeric = long.TryParse(mine[i], out long a), theirsNumeric = long.TryParse(theirs[i], out long b);
            result = mineNumeric && theirsNumeric ? a.CompareTo(b)
                : mineNumeric ? -1 : theirsNumeric ? 1 : string.CompareOrdinal(mine[i], theirs[i]);
            if (result != 0) return result;
        }
        // When all shared identifiers tie, the label with more identifiers is greater: alpha <
        // alpha.1.
        return mine.Length.CompareTo(theirs.Length);
    }

    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);
    /// <summary>
    /// Only the core numbers are hashed. This stays consistent with Equals, because equal versions
    /// always share them.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
    public override string ToString() => Value;

    public static bool operator ==(SemanticVersion? left, SemanticVersion? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(SemanticVersion? left, SemanticVersion? right) => !(left == right);
    public static bool operator <(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) < 0;
    public static bool operator <=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) > 0;
    public static bool operator >=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) >= 0;
}
