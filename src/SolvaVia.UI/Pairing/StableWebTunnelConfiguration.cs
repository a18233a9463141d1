/*
 * Loads and checks JSON settings for a fixed HTTPS tunnel origin: a public origin URL and an
 * absolute path to a token file. TryLoadDefault picks the file named by an environment variable or
 * a path under the common application data folder, and returns null when that file does not exist.
 * Load parses and validates it, and ValidateForStart checks the token file just before a launch.
 */
namespace SolvaVia.UI.Pairing;

using System.IO;
using System.Text.Json;

/// <summary>
/// Non-secret pointer to the stable HTTPS transport. The token file itself
/// is never copied here.
/// </summary>
public sealed record StableWebTunnelConfiguration(Uri PublicOrigin, string TokenFilePath)
{
    public const string ConfigurationPathEnvironmentVariable = "SOLREVAN_WEB_TUNNEL_CONFIG";

    public static string DefaultConfigurationPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolvaVia",
            "web-companion-tunnel.json");

    /// <summary>
    /// An unset, empty or whitespace variable falls back to the default path; a relative value
    /// resolves against the current directory.
    /// </summary>
    public static StableWebTunnelConfiguration? TryLoadDefault()
    {
        var configured = Environment.GetEnvironmentVariable(ConfigurationPathEnvironmentVariable);
        var path = string.IsNullOrWhiteSpace(configured)
            ? DefaultConfigurationPath
            : Path.GetFullPath(configured);
        // A missing file means no stable origin; an existing but invalid file throws from Load.
        return File.Exists(path) ? Load(path) : null;
    }

    public static StableWebTunnelConfiguration Load(string configurationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationPath);
        var json = File.ReadAllText(Path.GetFullPath(configurationPath));
        // Web defaults read properties case-insensitively, so publicOrigin and tokenFilePath bind;
        // a JSON null document throws.
        var document = JsonSerializer.Deserialize<ConfigurationDocument>(
            json,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("La configuration du transport Web Companion est vide.");
        if (!Uri.TryCreate(document.PublicOrigin, UriKind.Absolute, out var maybeOrigin)
            || maybeOrigin.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(maybeOrigin.Query)
            || !string.IsNullOrEmpty(maybeOrigin.Fragment)
            || maybeOrigin.AbsolutePath != "/"
            || maybeOrigin.Host.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "L'origine Web Companion stable doit être une origine HTTPS dédiée.");
        }
        if (string.IsNullOrWhiteSpace(document.TokenFilePath)
            || !Path.IsPathRooted(document.TokenFilePath))
        {
            throw new InvalidDataException("Le chemin du jeton de tunnel doit être absolu.");
        }
        return new StableWebTunnelConfiguration(
            new Uri(maybeOrigin.GetLeftPart(UriPartial.Authority) + "/"),
            Path.GetFullPath(document.TokenFilePath));
    }

    /// <summary>
    /// The token file must exist and hold between 1 byte and 16 KiB; only its size is checked,
    /// never its content.
    /// </summary>
    internal void ValidateForStart()
    {
        if (!File.Exists(TokenFilePath))
        {
            throw new FileNotFoundException(
                "Le credential du transport Web Companion stable est absent.",
                TokenFilePath);
        }

        var length = new FileInfo(TokenFilePath).Length;
        if (length <= 0 || length > 16 * 1024)
        {
            throw new InvalidDataException(
                "Le credential du transport Web Companion stable est invalide.");
        }
    }

    /// <summary>
    /// Binding shape for the JSON file; a missing property arrives as null and is then rejected by
    /// the checks in Load.
    /// </summary>
    private sealed record ConfigurationDocument(string PublicOrigin, string TokenFilePath);
}
