using System.Text.Json;
using Belvoro.Launcher.Core.Install;
using Belvoro.Launcher.Core.Json;
using Belvoro.Launcher.Core.Remote;

namespace Belvoro.Launcher.Core.Content;

/// <summary>
/// Fichiers attendus des packs : les entrees du manifeste sous les prefixes d'un pack (verifiables
/// par empreinte), puis les noms de sa liste de fichiers, places sous son prefixe cible
/// (verifiables par presence seulement).
/// </summary>
public sealed class PackContentResolver(IContentSource source)
{
    /// <summary>
    /// Packs usually share one manifest, and a plan and the pack summaries resolve the same packs:
    /// each manifest and file list is read once for the life of the resolver, so a resolver serves
    /// one analysis of the source.
    /// </summary>
    private readonly Dictionary<string, Manifest> manifests = new(ContentPath.Comparer);

    private readonly Dictionary<string, IReadOnlyList<string>> fileLists = new(ContentPath.Comparer);

    public async Task<IReadOnlyList<ExpectedFile>> ResolveAsync(
        IReadOnlyList<RemotePack> packs,
        IProgress<PlanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packs);
        var files = new List<ExpectedFile>();
        var packsDone = 0;

        foreach (var pack in packs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new PlanProgress(pack.ManifestPath, packsDone, packs.Count, 0, 0));

            if (pack.PathPrefixes.Count > 0)
            {
                var manifest = await ReadOnceAsync(manifests, pack.ManifestPath, ReadManifestAsync, cancellationToken).ConfigureAwait(false);
                foreach (var entry in manifest.Files)
                {
                    if (pack.PathPrefixes.Any(prefix => entry.Path.StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        ContentPath.EnsureRelative(entry.Path);
                        files.Add(new ExpectedFile(entry.Path, entry.Size, entry.Sha256, pack.Id, HashVerifiable: true));
                    }
                }
            }

            if (pack.FileListPath is not null)
            {
                var names = await ReadOnceAsync(fileLists, pack.FileListPath, ReadFileListAsync, cancellationToken).ConfigureAwait(false);
                var prefix = pack.FileListTargetPrefix.TrimEnd('/');
                foreach (var name in names)
                {
                    var path = prefix + "/" + name;
                    ContentPath.EnsureRelative(path);
                    // A listed name has no declared size or hash: only its presence can be checked.
                    files.Add(new ExpectedFile(path, 0, string.Empty, pack.Id, HashVerifiable: false));
                }
            }

            packsDone++;
        }

        progress?.Report(new PlanProgress(string.Empty, packsDone, packs.Count, 0, 0));
        return files;
    }

    private static async Task<T> ReadOnceAsync<T>(
        Dictionary<string, T> cache, string path, Func<string, CancellationToken, Task<T>> read, CancellationToken cancellationToken)
    {
        if (!cache.TryGetValue(path, out var value))
        {
            value = await read(path, cancellationToken).ConfigureAwait(false);
            cache[path] = value;
        }

        return value;
    }

    /// <summary>One name per line; blank lines are skipped.</summary>
    private async Task<IReadOnlyList<string>> ReadFileListAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = await source.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        var names = new List<string>();
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (line.Trim() is { Length: > 0 } name)
            {
                names.Add(name);
            }
        }

        return names;
    }

    private async Task<Manifest> ReadManifestAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = await source.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<Manifest>(stream, LauncherJson.Read, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException($"Manifeste vide : « {path} ».");
    }

    /// <summary>Format de <c>manifest.json</c> : <c>{"files":[{"path","size","sha256"}]}</c>.</summary>
    private sealed record Manifest(IReadOnlyList<ManifestEntry> Files);

    private sealed record ManifestEntry(string Path, long Size, string Sha256);
}
