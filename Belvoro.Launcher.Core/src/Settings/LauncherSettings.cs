using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Belvoro.Launcher.Core.Json;

namespace Belvoro.Launcher.Core.Settings;

/// <summary>
/// Reglages persistes du launcher : le chargement et la sauvegarde sur disque vivent ici.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Chemin reseau des artefacts (sans slash final).</summary>
    public string SourceUrl { get; set; } = "https://launcher.example/content";

    public string SourceDirectory { get; set; } = string.Empty;

    public string InstallDirectory { get; set; } = string.Empty;

    /// <summary>Chemin de l'executable du jeu dans l'installation.</summary>
    public string GameExecutablePath { get; set; } = string.Empty;

    /// <summary>Identifiants des packs coches (les packs <c>required</c> sont toujours installes).</summary>
    public List<string> SelectedPackIds { get; set; } = new();

    /// <summary>Theme UI applique au demarrage.</summary>
    public string ThemeName { get; set; } = string.Empty;

    /// <summary>
    /// Fichier de reglages par defaut, dans le dossier des donnees d'application de l'utilisateur.
    /// </summary>
    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Belvoro",
        "launcher",
        "settings.json");

    /// <summary>
    /// Charge les reglages depuis <paramref name="filePath"/>. Un fichier absent
    /// revient aux valeurs par defaut : le premier lancement fonctionne sans config.
    /// </summary>
    public static LauncherSettings Load(string filePath)
    {
        // A missing file is not an error, but an empty or blank path is.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath))
        {
            return new LauncherSettings();
        }

        using var stream = File.OpenRead(filePath);
        // A file holding JSON null throws here; malformed JSON throws JsonException from the
        // deserializer.
        return JsonSerializer.Deserialize<LauncherSettings>(stream, LauncherJson.Read)
               ?? throw new InvalidDataException($"Reglages illisibles : « {filePath} ».");
    }

    public void Save(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // GetFullPath always yields a parent directory, even for a bare file name, so
        // CreateDirectory gets a real path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        // File.Create truncates any existing settings file before writing.
        using var stream = File.Create(filePath);
        JsonSerializer.Serialize(stream, this, LauncherJson.Write);
    }
}
