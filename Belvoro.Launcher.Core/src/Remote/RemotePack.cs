using System;
using System.Collections.Generic;

namespace Belvoro.Launcher.Core.Remote;

/// <summary>Pack de contenu decrit dans l'index distant.</summary>
public sealed class RemotePack
{
    public string Id { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    /// <summary>Un pack requis est toujours installe, qu'il soit coche ou non.</summary>
    public bool Required { get; init; }

    /// <summary>Chemin relatif du manifeste du pack.</summary>
    public string ManifestPath { get; init; } = "manifest.json";

    /// <summary>
    /// Validation requires at least one prefix or a FileListPath, and each prefix must be relative.
    /// </summary>
    public IReadOnlyList<string> PathPrefixes { get; init; } = Array.Empty<string>();

    /// <summary>Chemin relatif d'une liste de fichiers du pack, si le pack en publie une.</summary>
    public string? FileListPath { get; init; }

    /// <summary>
    /// Checked as relative only when FileListPath is set.
    /// </summary>
    public string FileListTargetPrefix { get; init; } = string.Empty;
}
