/*
 * Reads the remote index, either from a path in a content source or straight from a stream. It
 * deserializes the index with the shared read options, rejects a literal JSON null, and validates
 * it before returning. Validation fails fast by throwing on the first problem it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Json;

namespace Belvoro.Launcher.Core.Remote;

/// <summary>
/// Lecture et validation de l'index distant.
/// </summary>
public static class RemoteIndexReader
{
    /// <summary>Version de schema de l'index geree par ce launcher.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>Nom de fichier par defaut de l'index a la racine du contenu.</summary>
    public const string DefaultFileName = "index.json";

    public static async Task<RemoteIndex> ReadAsync(
        IContentSource source, string relativePath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The stream stays open until the stream overload has finished deserializing, and is
        // disposed when this method returns.
        await using var stream = await source.OpenAsync(relativePath, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<RemoteIndex> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Properties missing from the JSON keep RemoteIndex's defaults; for example, a missing
        // schemaVersion becomes 0 and is then rejected by Validate.
        var index = await JsonSerializer
                        .DeserializeAsync<RemoteIndex>(stream, LauncherJson.Read, cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new InvalidDataException("Index distant vide (JSON « null »).");
        Validate(index);
        return index;
    }

    /// <summary>
    /// Rejette un index de schema inconnu, sans pack, aux identifiants vides ou en double,
    /// ou dont les chemins ne sont pas relatifs.
    /// </summary>
    private static void Validate(RemoteIndex index)
    {
        // Requires an exact match: version 2 is rejected just like version 0.
        if (index.SchemaVersion != SupportedSchemaVersion)
        {
            throw new NotSupportedException(
                $"Version de schema de l'index non geree : {index.SchemaVersion} " +
                $"(attendu {SupportedSchemaVersion}).");
        }

        if (index.Packs.Count == 0)
        {
            throw new InvalidDataException("Index distant sans aucun pack.");
        }

        // Ordinal comparison, so "Core" and "core" count as two distinct ids.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pack in index.Packs)
        {
            if (string.IsNullOrWhiteSpace(pack.Id))
            {
                throw new InvalidDataException("Pack sans identifiant dans l'index distant.");
            }

            // HashSet.Add returns false on the second occurrence of an id.
            if (!seenIds.Add(pack.Id))
            {
                throw new InvalidDataException(
                    $"Identifiant de pack en double dans l'index distant : « {pack.Id} ».");
            }

            // Each pack must name at least one source of files: a path prefix or a file list.
            if (pack.PathPrefixes.Count == 0 && pack.FileListPath == null)
            {
                throw new InvalidDataException(
                    $"Pack « {pack.Id} » sans aucun prefixe de chemin ni liste de fichiers.");
            }

            foreach (var prefix in pack.PathPrefixes)
            {
                ContentPath.EnsureRelative(prefix);
            }

            // Always checked, because ManifestPath defaults to "manifest.json" when the JSON omits
            // it.
            ContentPath.EnsureRelative(pack.ManifestPath);
            if (pack.FileListPath != null)
            {
                ContentPath.EnsureRelative(pack.FileListPath);
                // The target prefix is checked only for packs that publish a file list.
                ContentPath.EnsureRelative(pack.FileListTargetPrefix);
            }
        }
    }
}
