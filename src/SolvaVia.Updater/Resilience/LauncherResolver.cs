using System.Text.Json;

namespace SolvaVia.Updater.Resilience;

/// <summary>
/// Point d'entrée durci de l'application.
///
/// Décide, au démarrage, quelle version doit réellement être exécutée, d'après le seul pointeur
/// écrit de façon atomique : <c>activation.json</c>.
///
/// Deux notions ne doivent jamais être confondues :
/// <list type="bullet">
///   <item><description>la version ACTIVE est celle que désigne le pointeur ; elle peut ne pas
///         fonctionner ;</description></item>
///   <item><description>la version SAINE (last-known-good) est la dernière dont la validation a
///         réussi ; elle sert de repli.</description></item>
/// </list>
/// </summary>
public static class LauncherResolver
{
   public const string ApplicationExecutableName = "SolvaVia.exe";
   public const string LauncherRelativePath = "launcher\\SolvaVia.Launcher.exe";

   private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

   /// <summary>Détermine la version à démarrer. Pure : aucun effet de bord, testable.</summary>
   /// <param name="root">Racine d'installation.</param>
   /// <param name="executableExists">Injectable pour les tests.</param>
   public static LauncherResolution Resolve(string root, Func<string, bool>? executableExists = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(root);
      var exists = executableExists ?? File.Exists;

      var pointerPath = Path.Combine(root, "activation.json");
      // Only executable checks go through the injected predicate; the pointer file and the
      // versions directory are always read from the real file system.
      if (!File.Exists(pointerPath))
      {
         // A missing pointer stops here without scanning versions/, unlike an unreadable or empty
         // one.
         return new LauncherResolution(LauncherDecision.CannotStart, null, null,
            "activation.json est absent : installation incomplète.");
      }

      ApplicationActivationState? state;
      try
      {
         // Web defaults match property names case-insensitively and expect camelCase JSON. A JSON
         // "null" literal yields a null state, which is handled below.
         state = JsonSerializer.Deserialize<ApplicationActivationState>(File.ReadAllText(pointerPath), JsonOptions);
      }
      catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
      {
         // Only parse, I/O and access errors fall back to the directory scan; any other exception
         // propagates to the caller.
         return ResolveWithoutPointer(root, exists, $"activation.json illisible : {exception.GetType().Name}.");
      }

      if (state is null || string.IsNullOrWhiteSpace(state.ActiveVersion))
      {
         return ResolveWithoutPointer(root, exists, "activation.json ne nomme aucune version active.");
      }

      /* En rollback vers la version legacy : les nouvelles versions sont suspectes, on les ignore. */
      if (state.ActiveIsLegacy && state.HasLegacyFallback)
      {
         // If the legacy executable is missing, the checks continue with the normal active-version
         // order below.
         var legacyPath = Path.Combine(root, state.LegacyExecutableRelativePath);
         if (exists(legacyPath))
         {
            return new LauncherResolution(LauncherDecision.StartLegacy, "legacy", legacyPath,
               "Retour à l'installation historique après échec de la migration.");
         }
      }

      var wanted = ExecutablePathFor(root, state.ActiveVersion);
      if (exists(wanted))
      {
         return new LauncherResolution(LauncherDecision.StartActive, state.ActiveVersion, wanted,
            $"Version active {state.ActiveVersion}.");
      }

      if (state.HasVerifiedFallback)
      {
         var fallback = ExecutablePathFor(root, state.LastKnownGoodVersion!);
         if (exists(fallback))
         {
            return new LauncherResolution(LauncherDecision.StartLastKnownGood, state.LastKnownGoodVersion, fallback,
               $"Version active {state.ActiveVersion} introuvable ; démarrage de la version saine {state.LastKnownGoodVersion}.");
         }
      }

      if (state.HasLegacyFallback)
      {
         var legacyPath = Path.Combine(root, state.LegacyExecutableRelativePath);
         if (exists(legacyPath))
         {
            return new LauncherResolution(LauncherDecision.StartLegacy, "legacy", legacyPath,
               $"Version active {state.ActiveVersion} introuvable ; démarrage de l'installation historique.");
         }
      }

      return new LauncherResolution(LauncherDecision.CannotStart, null, null,
         $"Version active {state.ActiveVersion} introuvable et aucune version saine de repli n'est disponible.");
   }

   /// <summary>
   /// Pointeur illisible ou sans version active.
   ///
   /// La version de <c>versions/</c> n'est retenue <b>que s'il n'y a qu'une seule version</b>, et avec
   /// un diagnostic explicite. Quand plusieurs versions coexistent sans pointeur, on n'en choisit
   /// pas une au hasard : on refuse de démarrer et on le dit.
   /// </summary>
   private static LauncherResolution ResolveWithoutPointer(string root, Func<string, bool> exists, string diagnostic)
   {
      var versions = Path.Combine(root, "versions");
      if (!Directory.Exists(versions))
      {
         return new LauncherResolution(LauncherDecision.CannotStart, null, null, diagnostic);
      }

      // Every subdirectory counts, whether or not it holds an executable, so one stray folder
      // beside a real version leads to CannotStart.
      var installed = Directory.GetDirectories(versions);
      if (installed.Length == 1)
      {
         var version = Path.GetFileName(installed[0]);
         var onlyExecutable = ExecutablePathFor(root, version);
         if (exists(onlyExecutable))
         {
            // This is reported as last-known-good even though no validation record confirmed it.
            return new LauncherResolution(LauncherDecision.StartLastKnownGood, version, onlyExecutable,
               diagnostic + $" Une seule version installée ({version}) : démarrage de celle-ci.");
         }
      }

      return new LauncherResolution(LauncherDecision.CannotStart, null, null,
         diagnostic + " Impossible de déterminer une version sûre à démarrer.");
   }

   /// <summary>
   /// Chemin stable destiné à la relance.
   ///
   /// Quand l'application est déjà installée sous <c>versions/&lt;version&gt;/</c>, la relancer depuis
   /// son propre binaire ferait survivre la version que l'utilisateur vient peut-être de quitter pour en
   /// changer, et empêcherait le launcher de choisir de nouveau. On passe donc par le launcher stable,
   /// résolu relativement à l'installation.
   ///
   /// Le chemin de l'exécutable courant est renvoyé tel quel quand le layout versionné n'est pas
   /// reconnu, ou quand le launcher est absent : rien à stabiliser.
   /// </summary>
   public static string ResolveStableLaunchPath(string runningExecutablePath, Func<string, bool>? fileExists = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(runningExecutablePath);
      var exists = fileExists ?? File.Exists;

      // Example: C:\App\versions\1.2.0\SolvaVia.exe gives 1.2.0, then versions, then root C:\App,
      // so the launcher is C:\App\launcher\SolvaVia.Launcher.exe.
      var versionDirectory = Path.GetDirectoryName(runningExecutablePath);
      var versionsDirectory = versionDirectory is null ? null : Path.GetDirectoryName(versionDirectory);
      // GetDirectoryName returns null above a drive root, so paths that are too short are returned
      // unchanged.
      var root = versionsDirectory is null ? null : Path.GetDirectoryName(versionsDirectory);

      // Case-insensitive because Windows paths may spell "Versions" with any casing.
      if (root is null || !string.Equals(Path.GetFileName(versionsDirectory), "versions",
         StringComparison.OrdinalIgnoreCase))
      {
         return runningExecutablePath;
      }

      var launcherPath = Path.Combine(root, LauncherRelativePath);
      // If the launcher is absent, relaunching the current binary is the only option left.
      return exists(launcherPath) ? launcherPath : runningExecutablePath;
   }

   public static string ExecutablePathFor(string root, string version)
      => Path.Combine(root, "versions", version, ApplicationExecutableName);
}
