using System.IO;
using System.Text.Json;
using Belvoro.Launcher.Core.Json;

namespace Belvoro.Launcher.Core.Update;

/// <summary>
/// Description de la derniere version du launcher publiee par le client
/// (<c>launcher-version.json</c>).
/// </summary>
public sealed class LauncherRelease
{
    public string Version { get; init; } = string.Empty;
    public LauncherArtifact? Windows { get; init; }
    public LauncherArtifact? Macos { get; init; }

    /// <summary>
    /// Throws only when the JSON is the literal null; missing properties keep their empty defaults.
    /// </summary>
    public static LauncherRelease Parse(string json) =>
        JsonSerializer.Deserialize<LauncherRelease>(json, LauncherJson.Read)
        ?? throw new InvalidDataException("launcher-version.json vide ou illisible.");
}
