/*
 * Checks that every localisation key the code refers to has a text in each supported culture, and
 * that each text's placeholders match the argument count its Format callers pass. ScanSources
 * walks the repository from the solution folder, collecting keys from XAML Loc markup and from
 * quoted literals in C# files that use UiStrings, and reads argument counts of Format calls
 * through Arguments; BuiltKeys and VariableFormatKeys add what a text scan cannot find. Each key's
 * resource text is then compared with UiStrings.Get and formatted with the expected argument
 * count.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using SolvaVia.Core.Localization;

namespace SolvaVia.Tests;

public sealed partial class CoreTests
{
    // Keys the source scan cannot see: built from parts (SettingsFormViewModel.CreateAmbientPresetOption)
    // and Format keys passed through a variable (TrustedDevicesWindow.ConfirmDeviceAction, one argument).
    private static readonly string[] BuiltKeys = new[] { "Disabled", "Light", "Moderate", "High", "Ultra" }
        .SelectMany(preset => new[] { "Settings_AmbientPreset" + preset, "Settings_AmbientPreset" + preset + "Description" }).ToArray();
    private static readonly (string Key, int Arguments)[] VariableFormatKeys =
        [("Trusted_DeleteConfirmMessage", 1), ("Trusted_RevokeConfirmMessage", 1)];

    [Fact]
    public void UiStrings_EveryKeyTheCodeReadsHasATextInEachCulture_WithItsCallersArguments()
    {
        var (keys, formats) = ScanSources();
        keys.UnionWith(BuiltKeys);
        formats.AddRange(VariableFormatKeys);
        var manager = new ResourceManager("SolvaVia.Core.Localization.UiStrings", typeof(UiStrings).Assembly);
        foreach (var culture in UiCulturePolicy.SupportedCultureNames.Select(CultureInfo.GetCultureInfo))
        {
            // tryParents false gives each culture's own resource set, so a key present only in the
            // parent resources counts as missing there.
            var texts = manager.GetResourceSet(culture, createIfNotExists: true, tryParents: false)!;
            // A key also counts as missing when UiStrings.Get for that culture returns a text
            // other than the resource set's.
            var missing = keys.Where(key => texts.GetString(key) is null || UiStrings.Get(key, culture) != texts.GetString(key)).ToList();
            Assert.Empty(missing);
            foreach (var key in keys)
            {
                var text = texts.GetString(key)!;
                // A key with no Format caller expects 0 placeholders; a key whose callers pass
                // different counts fails on one of them.
                var expected = formats.Where(f => f.Key == key).Select(f => f.Arguments).DefaultIfEmpty(0);
                // Counts distinct placeholder indices: "{0} and {1}, {0}" gives 2.
                var used = Regex.Matches(text, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Count();
                foreach (var count in expected)
                {
                    Assert.True(used == count, $"{culture} {key}: {used} placeholders, callers pass {count}");
                    // string.Format throws FormatException when a placeholder's index reaches the
                    // number of arguments passed.
                    _ = string.Format(culture, text, Enumerable.Repeat<object>("x", count).ToArray());
                }
            }
        }
    }

    private static (HashSet<string> Keys, List<(string Key, int Arguments)> Formats) ScanSources()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "SolvaVia.slnx"))) root = root.Parent!;
        var keys = new HashSet<string>();
        var formats = new List<(string, int)>();
        foreach (var file in Directory.EnumerateFiles(root.FullName, "*.*", SearchOption.AllDirectories))
        {
            // Skips paths starting with tests or .git and any path passing through a bin or obj
            // folder.
            if (Regex.IsMatch(Path.GetRelativePath(root.FullName, file), @"^(tests|\.git)[\\/]|[\\/](bin|obj)[\\/]")) continue;
            if (file.EndsWith(".xaml"))
                keys.UnionWith(Regex.Matches(File.ReadAllText(file), @"\{\w+:Loc\s+(?:Key=)?(\w+)\s*\}").Select(m => m.Groups[1].Value));
            if (!file.EndsWith(".cs") || File.ReadAllText(file) is not { } source || !source.Contains("UiStrings.")) continue;
            // Any literal shaped like "Settings_InvalidMinutes" counts as a key, unless followed
            // by +, where it is only the start of a built key.
            keys.UnionWith(Regex.Matches(source, @"""([A-Z][a-z]\w*_\w+)""(?!\s*\+)").Select(m => m.Groups[1].Value));
            foreach (Match call in Regex.Matches(source, @"(?:UiStrings|string)\.Format\("))
            {
                var arguments = Arguments(source, call.Index + call.Length);
                var at = arguments.FindIndex(a => Regex.IsMatch(a.Trim(), @"^(UiStrings\.Get\()?""\w+""\)?$"));
                // The first argument that is a key literal or UiStrings.Get("Key") is taken as the
                // format, and the arguments after it are counted: Format(culture, "K", a, b) gives
                // at 1 and a count of 2.
                if (at >= 0) formats.Add((Regex.Match(arguments[at], @"""(\w+)""").Groups[1].Value, arguments.Count - at - 1));
            }
        }
        return (keys, formats);
    }

    // The top-level arguments of the call whose '(' ends just before start.
    private static List<string> Arguments(string source, int start)
    {
        // A quote jumps i to the next quote; depth keeps commas inside nested calls, collections
        // or braces from splitting, and the first closing bracket at depth 0 ends the call. For a,
        // F(b, c)) it returns "a" and " F(b, c)".
        var arguments = new List<string>();
        for (int i = start, depth = 0; ; i++)
        {
            char c = source[i];
            if (c == '"') i = source.IndexOf('"', i + 1);
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) { arguments.Add(source[start..i]); return arguments; }
            else if (c == ',' && depth == 0) { arguments.Add(source[start..i]); start = i + 1; }
        }
    }
}
