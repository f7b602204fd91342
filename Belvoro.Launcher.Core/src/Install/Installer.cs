/*
 * Applies an install plan in three steps: it creates the install directory, copies every planned
 * file from the content source, then deletes obsolete files and prunes empty folders. Copies run
 * in parallel, up to 64 at a time. Each copy streams into a temporary file beside its destination
 * and then moves it onto the destination. Workers share one CopyProgressState whose counters are
 * updated with Interlocked and read for progress reports, so reports from different workers may
 * arrive out of order. Deletion starts only after every copy has finished, and a final Completed
 * report closes the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belvoro.Launcher.Core.Content;

namespace Belvoro.Launcher.Core.Install;

/// <summary>
/// Applique un plan d'installation : copie les fichiers depuis la source de contenu,
/// puis supprime les fichiers obsoletes et les dossiers devenus vides.
/// </summary>
public sealed class Installer
{
    /// <summary>
    /// Used both as the FileStream buffer size and as the size of each copy's read buffer.
    /// </summary>
    private const int CopyBufferSize = 128 * 1024;
    /// <summary>
    /// Each concurrent copy allocates its own buffer, so 64 copies × 128 KiB is about 8 MiB of copy
    /// buffers at peak.
    /// </summary>
    private const int MaxParallelCopies = 64;

    private readonly IContentSource source;

    public Installer(IContentSource source) =>
        this.source = source ?? throw new ArgumentNullException(nameof(source));

    public async Task<InstallResult> ExecuteAsync(
        InstallPlan plan,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var root = plan.InstallDirectory;
        // Ensures the root exists even when the plan has nothing to copy; an existing directory is
        // left as is.
        Directory.CreateDirectory(root);

        var (filesCopied, bytesCopied) = await CopyAsync(plan, root, progress, cancellationToken)
            .ConfigureAwait(false);
        // Reached only after CopyAsync completes, so a failed or cancelled copy leaves
        // ExecuteAsync before any obsolete file is removed.
        var filesDeleted = Delete(plan, root, progress, cancellationToken);

        // Copy counts are passed as both done and total, so the final report always shows the copy
        // as complete.
        progress?.Report(new InstallProgress(
            InstallPhase.Completed,
            string.Empty,
            filesCopied,
            filesCopied,
            bytesCopied,
            bytesCopied));
        return new InstallResult(filesCopied, bytesCopied, filesDeleted);
    }

    /// <summary>
    /// Copie en parallele les fichiers du plan. Les progressions tolerent des invocations desordonnees.
    /// </summary>
    private async Task<(int FilesCopied, long BytesCopied)> CopyAsync(
        InstallPlan plan,
        string root,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Materialized once so that Length gives the file total used in every progress report.
        var toCopy = plan.FilesToCopy.ToArray();
        var bytesTotal = plan.BytesToCopy;
        var state = new CopyProgressState();

        await Parallel.ForEachAsync(
                toCopy,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = MaxParallelCopies,
                    CancellationToken = cancellationToken,
                },
                async (file, ct) =>
                {
                    // Sent before the file's copy begins, with counters that other workers may be
                    // changing at the same moment.
                    progress?.Report(new InstallProgress(
                        InstallPhase.Copying,
                        file.RelativePath,
                        Volatile.Read(ref state.FilesCopied),
                        toCopy.Length,
                        Interlocked.Read(ref state.BytesCopied),
                        bytesTotal));
                    await CopyOneAsync(
                            file.RelativePath,
                            root,
                            state,
                            bytesTotal,
                            toCopy.Length,
                            progress,
                            ct)
                        .ConfigureAwait(false);
                    // Counted only after CopyOneAsync returns, that is, after the move onto the
                    // destination has succeeded.
                    Interlocked.Increment(ref state.FilesCopied);
                })
            .ConfigureAwait(false);

        // Parallel.ForEachAsync has returned, so every worker has finished and these reads see the
        // final totals.
        return (state.FilesCopied, state.BytesCopied);
    }

    /// <summary>
    /// Copie un fichier dans un temporaire voisin de sa destination, puis le deplace
    /// sur la destination. Le temporaire est supprime en cas d'echec.
    /// </summary>
    private async Task<long> CopyOneAsync(
        string relativePath,
        string root,
        CopyProgressState state,
        long bytesTotal,
        int filesTotal,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var destination = ContentPath.ToLocalPath(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The random 32-hex-digit suffix keeps parallel workers from colliding, and keeping the
        // file in the destination's folder keeps the later move within one folder.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";

        var written = 0L;
        try
        {
            await using (var input = await source.OpenAsync(relativePath, cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(
                             temporary,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             CopyBufferSize,
                             FileOptions.Asynchronous))
            {
                var buffer = new byte[CopyBufferSize];
                while (true)
                {
                    // Checked before each chunk, so cancellation can stop a large file partway
                    // through.
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    // ReadAsync returning 0 marks the end of the source stream.
                    if (read == 0)
                    {
                        break;
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    written += read;
                    // Interlocked.Add returns the global total, including other workers' bytes, so
                    // the report shows overall progress rather than progress for this file only.
                    var totalBytes = Interlocked.Add(ref state.BytesCopied, read);
                    progress?.Report(new InstallProgress(
                        InstallPhase.Copying,
                        relativePath,
                        Volatile.Read(ref state.FilesCopied),
                        filesTotal,
                        totalBytes,
                        bytesTotal));
                }
            }

            // Runs after both using blocks have disposed the streams, so the temporary file is
            // complete and closed; overwrite replaces a file from an earlier install.
            File.Move(temporary, destination, overwrite: true);
            return written;
        }
        catch
        {
            // Also runs on cancellation. File.Delete does not throw for a missing file, which
            // covers a failure in OpenAsync before the temporary file was created.
            File.Delete(temporary);
            throw;
        }
    }

    private static int Delete(
        InstallPlan plan,
        string root,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var deleted = 0;
        foreach (var relativePath in plan.ObsoletePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(ContentPath.ToLocalPath(root, relativePath));
            deleted++;
            progress?.Report(new InstallProgress(
                InstallPhase.Deleting,
                relativePath,
                deleted,
                plan.ObsoletePaths.Count,
                0,
                0));
        }

        // Pruning walks the whole tree, so it is skipped when nothing was removed.
        if (deleted > 0)
        {
            RemoveEmptyDirectories(root);
        }

        return deleted;
    }

    /// <summary>
    /// Post-order recursion: children are pruned first, so a folder that holds only empty
    /// subfolders becomes empty and is removed in the same pass. The root passed in is never
    /// deleted itself.
    /// </summary>
    private static void RemoveEmptyDirectories(string directory)
    {
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            RemoveEmptyDirectories(child);
            if (!Directory.EnumerateFileSystemEntries(child).Any())
            {
                Directory.Delete(child);
            }
        }
    }

    /// <summary>Progression de la copie coordonnee entre plusieurs workers.</summary>
    private sealed class CopyProgressState
    {
        public int FilesCopied;
        public long BytesCopied;
    }
}
