using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Json;

namespace Belvoro.Launcher.Core.Remote;

/// <summary>
/// Catalogue des packs distribues, lu depuis <c>index.json</c> a la racine
/// du <see cref="IContentSource"/>.
/// </summary>
public sealed class RemoteIndex
{
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Parsed with Version.TryParse by SelfUpdateChecker, so it must look like 1.4.2.
    /// </summary>
    public string LauncherVersion { get; init; } = string.Empty;

    /// <summary>Version du client de jeu decrite par ce catalogue.</summary>
    public string ClientVersion { get; init; } = string.Empty;

    public IReadOnlyList<RemotePack> Packs { get; init; } = Array.Empty<RemotePack>();

    /// <summary>
    /// Ordinal, case-sensitive match; returns null when no pack has this id.
    /// </summary>
    public RemotePack? FindPack(string id) =>
        Packs.FirstOrDefault(pack => string.Equals(pack.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Packs a installer pour une selection donnee : toujours les packs
    /// <see cref="RemotePack.Required"/>, plus les packs optionnels cochees.
    /// </summary>
    public IReadOnlyList<RemotePack> ResolveSelection(IEnumerable<string> selectedPackIds)
    {
        ArgumentNullException.ThrowIfNull(selectedPackIds);
        // Duplicate or unknown ids in the selection are ignored.
        var selected = new HashSet<string>(selectedPackIds, StringComparer.Ordinal);
        // Output follows catalogue order, not selection order.
        return Packs.Where(pack => pack.Required || selected.Contains(pack.Id)).ToArray();
    }
}
