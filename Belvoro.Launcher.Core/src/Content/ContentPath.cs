namespace Belvoro.Launcher.Core.Content;

/// <summary>
/// Regles des chemins relatifs du contenu : separateur '/', jamais absolus, jamais de '..'.
/// </summary>
public static class ContentPath
{
    /// <summary>Paths are compared exactly, case included, as the source publishes them.</summary>
    public static StringComparer Comparer { get; } = StringComparer.Ordinal;

    /// <summary>
    /// Refuse un chemin vide, enracine ou qui remonte d'un dossier.
    /// </summary>
    public static void EnsureRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Chemin de contenu vide.");
        }

        if (Path.IsPathRooted(path) || path.StartsWith('/') || path.StartsWith('\\'))
        {
            throw new InvalidDataException($"Chemin de contenu absolu refuse : « {path} ».");
        }

        if (path.Split('/', '\\').Any(segment => segment == ".."))
        {
            throw new InvalidDataException($"Chemin de contenu hors de la racine refuse : « {path} ».");
        }
    }

    /// <summary>
    /// Chemin local d'un chemin relatif sous <paramref name="root"/> ; ne sort jamais de la racine.
    /// </summary>
    public static string ToLocalPath(string root, string relativePath)
    {
        EnsureRelative(relativePath);
        var fullRoot = Path.GetFullPath(root);
        var local = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('\\', '/')));
        if (!local.StartsWith(Path.TrimEndingDirectorySeparator(fullRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Chemin de contenu hors de la racine refuse : « {relativePath} ».");
        }

        return local;
    }
}
