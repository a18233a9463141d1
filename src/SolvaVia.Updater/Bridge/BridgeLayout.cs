/*
 * Confirms that an install root is the right kind of installation and derives the folder and file
 * paths the updater uses under it. A test configuration needs a marker file holding its instance
 * id and a root outside the per-user production folder. Any other configuration must point exactly
 * at that production folder.
 */
namespace SolvaVia.Updater.Bridge;

public sealed class BridgeLayout
{
    public BridgeLayout(string root, UpdateChannelConfiguration? configuration = null)
    {
        Configuration = configuration ?? UpdateBuildConfiguration.Current;
        Root = Path.GetFullPath(root);
        // Every existing ancestor is checked, so a junction anywhere above the root fails
        // construction before the marker is read.
        BridgePolicy.NoLinks(Root);
        string production = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SolvaVia");
        if (Configuration.IsTest)
        {
            string marker = Path.Combine(Root, "release-bridge-test.marker");
            // ReadAllText throws when the marker is missing, so an unmarked test root fails too;
            // trimming lets a trailing newline still match.
            if (File.ReadAllText(marker).Trim() != Configuration.InstanceId)
                throw new InvalidDataException("NOT_AN_R1_TEST_INSTALLATION");
            // The production folder itself and any folder inside it are both rejected for test
            // roots.
            if (IsSameOrChildDirectory(Root, production))
                throw new InvalidDataException("PROMOTED_INSTALLATION_FORBIDDEN");
        }
        else if (!string.Equals(Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(production).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PRODUCTION_INSTALLATION_PATH_REQUIRED");
        }
    }
    internal static bool IsSameOrChildDirectory(string candidate, string parent)
    {
        string normalizedParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string normalized = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before the prefix test, so C:\Apps\SolvaViaOld is not a child
        // of C:\Apps\SolvaVia.
        return normalized.Equals(normalizedParent, StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    public UpdateChannelConfiguration Configuration { get; }
    public string Root { get; }
    public string Current => Path.Combine(Root, "Current");
    public bool IsReleasePreparation => Configuration.IsTest && File.Exists(Path.Combine(Root, "release-preparation-r1.marker"));
    /// <summary>
    /// A test root keeps user data under itself unless the release-preparation marker exists, which
    /// moves it to a fixed per-user folder.
    /// </summary>
    public string UserData => Configuration.IsTest
        ? (IsReleasePreparation
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaVia.ReleasePreparation.R1", "UserData")
            : Path.Combine(Root, "UserData"))
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaVia", "UserData");
    public string Updates => Path.Combine(Root, "Updates");
    public string Backups => Path.Combine(Root, "Backups");
    public string Updater => Path.Combine(Root, "Updater", "SolvaVia.UpdateHost.exe");
    /// <summary>
    /// The name passes through BridgePolicy.Child, so it must be a forward-slash relative path that
    /// stays under UserData.
    /// </summary>
    public string Data(string name) => BridgePolicy.Child(UserData, name);
}
