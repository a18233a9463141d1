using System.Text;
using System.Text.RegularExpressions;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Infrastructure.Diagnostics;

/// <summary>
/// Removes from diagnostic text the user's name, paths under the profile, e-mail addresses and secrets
/// written as name=value; exceptions become their type, HRESULT and redacted message.
/// </summary>
public sealed partial class DiagnosticRedactor : IDiagnosticRedactor
{
    private const string Redacted = "[redacted]";
    private readonly string _userName;
    private readonly string _userProfilePath;

    public DiagnosticRedactor(string? userName = null, string? userProfilePath = null)
    {
        _userName = userName ?? Environment.UserName;
        _userProfilePath = (userProfilePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            .TrimEnd('\\', '/');
    }

    public string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var result = value;
        if (_userProfilePath.Length > 0)
        {
            result = result.Replace(_userProfilePath, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        result = ProfilePathPattern().Replace(result, "${root}[user]");
        result = EmailPattern().Replace(result, "[email]");
        result = SecretPattern().Replace(result, "${name}${separator}" + Redacted);
        if (_userName.Length > 0)
        {
            result = Regex.Replace(result, @"\b" + Regex.Escape(_userName) + @"\b", "[user]", RegexOptions.IgnoreCase);
        }

        return result;
    }

    public IReadOnlyDictionary<string, string> Redact(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.ToDictionary(
            pair => pair.Key,
            pair => SecretNamePattern().IsMatch(pair.Key) ? Redacted : Redact(pair.Value));
    }

    public string NormalizeException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var builder = new StringBuilder();
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (builder.Length > 0)
            {
                builder.Append(" ---> ");
            }

            builder.Append(current.GetType().FullName)
                .Append(" (0x").Append(current.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)).Append("): ")
                .Append(Redact(current.Message));
        }

        return builder.ToString();
    }

    [GeneratedRegex(@"(?<root>[A-Za-z]:\\Users\\|/home/|/Users/)[^\\/\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex ProfilePathPattern();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"(?<name>\b[\w\-]*(password|passwd|pwd|secret|token|apikey|api_key|credential|bearer)[\w\-]*)(?<separator>\s*[=:]\s*|(?<=bearer)\s+)[^\s,;&""']+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretPattern();

    [GeneratedRegex(@"password|passwd|pwd|secret|token|key|credential|salt|hash", RegexOptions.IgnoreCase)]
    private static partial Regex SecretNamePattern();
}
