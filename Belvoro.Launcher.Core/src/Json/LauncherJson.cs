using System.Text.Json;

namespace Belvoro.Launcher.Core.Json;

/// <summary>
/// Options JSON partagees par toutes les lectures du launcher.
/// </summary>
public static class LauncherJson
{
    /// <summary>
    /// Lecture des fichiers du serveur : camelCase, noms de proprietes insensibles a la casse.
    /// </summary>
    public static readonly JsonSerializerOptions Read = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Ecriture des reglages persistes cote launcher (lisibles dans un editeur).</summary>
    public static readonly JsonSerializerOptions Write = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}
