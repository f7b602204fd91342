/*
 * Works out, without writing anything, what an install of the selected packs must do.
 * InstallPlanner.CreatePlanAsync resolves the chosen packs from the remote index into expected
 * files. It then classifies each file against the install directory as missing, corrupt or up to
 * date. It also lists files that are recorded as previously installed, are no longer expected and
 * still exist on disk. InstallPlan holds that result and recomputes its counts and byte totals
 * from the file list on every access.
 */
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Remote;

namespace Belvoro.Launcher.Core.Install;

public sealed class InstallPlan
{
    public required string InstallDirectory { get; init; }

    public required VerificationMode Mode { get; init; }

    public required IReadOnlyList<string> SelectedPackIds { get; init; }

    public required IReadOnlyList<PlannedFile> Files { get; init; }

    public required IReadOnlyList<string> ObsoletePaths { get; init; }

    /// <summary>
    /// Corrupt files are copied again along with missing ones, while up-to-date files are left
    /// alone.
    /// </summary>
    public IEnumerable<PlannedFile> FilesToCopy =>
        Files.Where(file => file.State is FileState.Missing or FileState.Corrupt);

    public int MissingCount => Files.Count(file => file.State == FileState.Missing);

    public int CorruptCount => Files.Count(file => file.State == FileState.Corrupt);

    public int UpToDateCount => Files.Count(file => file.State == FileState.UpToDate);

    /// <summary>
    /// Only missing and corrupt files count toward this total. For example, one missing 100-byte
    /// file and one corrupt 50-byte file give 150.
    /// </summary>
    public long BytesToCopy => FilesToCopy.Sum(file => file.Size);

    /// <summary>
    /// Counts files that have no known hash, which DetermineStateAsync can only check for presence.
    /// </summary>
    public int UnknownSizeFileCount => Files.Count(file => !file.HashVerifiable);

    public bool FullyHashVerifiable => UnknownSizeFileCount == 0;

    /// <summary>
    /// Obsolete paths count as work on their own, so a plan whose files are all up to date still
    /// has work when old files remain on disk.
    /// </summary>
    public bool HasWork => MissingCount > 0 || CorruptCount > 0 || ObsoletePaths.Count > 0;
}

public sealed class InstallPlanner
{
    private readonly PackContentResolver resolver;

    /// <summary>
    /// Wraps the source in a new resolver and delegates to the other constructor, so both
    /// constructors end with a non-null resolver.
    /// </summary>
    public InstallPlanner(IContentSource source)
        : this(new PackContentResolver(source))
    {
    }

    public InstallPlanner(PackContentResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        this.resolver = resolver;
    }

    /// <summary>
    /// Builds the plan for the selected packs without writing anything.
    /// </summary>
    public async Task<InstallPlan> CreatePlanAsync(
        RemoteIndex index,
        IEnumerable<string> selectedPackIds,
        string installDirectory,
        VerificationMode mode = VerificationMode.Full,
        IReadOnlyCollection<string>? previouslyInstalledFiles = null,
        IReadOnlyDictionary<string, string>? installedHashes = null,
        IProgress<PlanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);

        IReadOnlyList<RemotePack> selectedPacks = index.ResolveSelection(selectedPackIds);
        IReadOnlyList<ExpectedFile> expected = await resolver.ResolveAsync(selectedPacks, progress, cancellationToken).ConfigureAwait(false);

        // The directory is normalized to a full path, so the stored InstallDirectory and every
        // local path built from it are absolute regardless of the working directory.
        string root = Path.GetFullPath(installDirectory);
        IReadOnlyList<PlannedFile> files = await VerifyAsync(expected, root, mode, installedHashes, progress, cancellationToken).ConfigureAwait(false);

        return new InstallPlan
        {
            InstallDirectory = root,
            Mode = mode,
            SelectedPackIds = selectedPacks.Select(pack => pack.Id).ToArray(),
            Files = files,
            ObsoletePaths = FindObsolete(expected, root, previouslyInstalledFiles, cancellationToken),
        };
    }

    private static async Task<IReadOnlyList<PlannedFile>> VerifyAsync(
        IReadOnlyList<ExpectedFile> expected,
        string root,
        VerificationMode mode,
        IReadOnlyDictionary<string, string>? installedHashes,
        IProgress<PlanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var planned = new List<PlannedFile>(expected.Count);
        // Progress is measured in expected sizes, not bytes actually read, so a file checked only
        // for presence or size still advances bytesDone by its full size.
        long bytesTotal = expected.Sum(file => file.Size);
        long bytesDone = 0;
        int filesDone = 0;

        foreach (ExpectedFile file in expected)
        {
            cancellationToken.ThrowIfCancellationRequested();

            FileState state = await DetermineStateAsync(file, root, mode, installedHashes, cancellationToken).ConfigureAwait(false);
            planned.Add(new PlannedFile(file.RelativePath, file.Size, file.Sha256, file.PackId, file.HashVerifiable, state));

            filesDone++;
            bytesDone += file.Size;
            // For example, with four files of 10, 20, 30 and 40 bytes, the report after the second
            // file is 2 of 4 files and 30 of 100 bytes.
            progress?.Report(new PlanProgress(file.RelativePath, filesDone, expected.Count, bytesDone, bytesTotal));
        }

        return planned;
    }

    private static async Task<FileState> DetermineStateAsync(
        ExpectedFile file,
        string root,
        VerificationMode mode,
        IReadOnlyDictionary<string, string>? installedHashes,
        CancellationToken cancellationToken)
    {
        string localPath = ContentPath.ToLocalPath(root, file.RelativePath);
        var info = new FileInfo(localPath);

        // The presence check runs first, so an absent file is Missing even when it has no known
        // hash.
        if (!info.Exists)
            return FileState.Missing;

        // Files without a known hash can only be checked for presence.
        if (!file.HashVerifiable)
            return FileState.UpToDate;

        // In SizeOnly mode the size on disk and a recorded hash stand in for reading the file: the
        // size must be the expected one and the record must match the expected hash. Without a
        // record for this path, the file is hashed in full as in Full mode.
        if (mode == VerificationMode.SizeOnly
            && installedHashes is not null
            && installedHashes.TryGetValue(file.RelativePath, out string? recorded))
        {
            // The hash comparison ignores case, so hex digests written in upper or lower case
            // compare equal.
            return info.Length == file.Size && string.Equals(recorded, file.Sha256, StringComparison.OrdinalIgnoreCase)
                ? FileState.UpToDate
                : FileState.Corrupt;
        }

        string actual = await FileHasher.ComputeAsync(localPath, cancellationToken).ConfigureAwait(false);
        return string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase)
            ? FileState.UpToDate
            : FileState.Corrupt;
    }

    private static IReadOnlyList<string> FindObsolete(
        IReadOnlyList<ExpectedFile> expected,
        string root,
        IReadOnlyCollection<string>? previouslyInstalledFiles,
        CancellationToken cancellationToken)
    {
        // A null or empty previous list, or a root directory that does not exist, gives an empty
        // result without scanning anything.
        if (previouslyInstalledFiles is not { Count: > 0 } || !Directory.Exists(root))
            return [];

        // Membership is tested with ContentPath.Comparer, the comparer used for content paths
        // elsewhere, rather than the default string comparison.
        var wanted = new HashSet<string>(expected.Select(file => file.RelativePath), ContentPath.Comparer);
        var obsolete = new List<string>();

        foreach (string relativePath in previouslyInstalledFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (wanted.Contains(relativePath))
                continue;

            string localPath = ContentPath.ToLocalPath(root, relativePath);
            // Only entries that still exist on disk are reported, so files that were already
            // removed do not appear as obsolete.
            if (File.Exists(localPath))
                obsolete.Add(relativePath);
        }

        return obsolete;
    }
}
