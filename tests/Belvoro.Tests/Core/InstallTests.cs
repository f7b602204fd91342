/*
 * Exercises planning and applying a content install against a scratch source built by
 * TempFolder.Source. Its index makes base required and hd optional, and it makes music a file-list
 * pack whose files have no size or hash in manifest.json. OpenAsync reads index.json once and
 * hands the same content source to both InstallPlanner and Installer, so a plan and its execution
 * see the same files. Planning compares the target folder with the selected packs, giving each
 * file a state such as up to date, corrupt or missing, and lists obsolete paths from earlier
 * installs. ExecuteAsync then copies and deletes by that plan, while SyncProgress collects the
 * reports.
 */
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Install;
using Belvoro.Launcher.Core.Remote;

namespace Belvoro.Tests.Core;

public class InstallTests
{
    /// <summary>
    /// Keys are slash-separated paths relative to the content root; the music/ entry goes into
    /// music.txt rather than manifest.json, so it has no recorded size or hash.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["base/game.txt"] = "jeu",
        ["base/data/level.txt"] = "niveau",
        ["hd/tex.txt"] = "texture",
        ["music/theme.ogg"] = "musique",
    };

    private static async Task<(RemoteIndex Index, InstallPlanner Planner, Installer Installer)> OpenAsync(TempFolder source)
    {
        var content = new DirectoryContentSource(source.Path);
        var index = await RemoteIndexReader.ReadAsync(content, "index.json", CancellationToken.None);
        return (index, new InstallPlanner(content), new Installer(content));
    }

    [Fact]
    public async Task PlansTheSelectedPacksWithTheirStates()
    {
        using var source = TempFolder.Source(Files);
        using var target = new TempFolder();
        target.Write("base/game.txt", "jeu");
        target.Write("base/data/level.txt", "abime");
        target.Write("old/gone.txt", "ancien");
        var (index, planner, _) = await OpenAsync(source);
        var reports = new List<PlanProgress>();

        // Only music is asked for, yet base joins because the index marks it required.
        // old/gone.txt was installed before, still exists and belongs to no selected pack, so it
        // is obsolete; old/never.txt is absent from disk and base/game.txt is still wanted, so
        // neither is listed.
        var plan = await planner.CreatePlanAsync(index, ["music"], target.Path, VerificationMode.Full,
            previouslyInstalledFiles: ["base/game.txt", "old/gone.txt", "old/never.txt"], progress: new SyncProgress<PlanProgress>(reports.Add));

        Assert.Equal(["base", "music"], plan.SelectedPackIds);
        Assert.Equal(FileState.UpToDate, plan.Files.Single(file => file.RelativePath == "base/game.txt").State);
        // level.txt exists with other content, so in Full mode its hash mismatch makes it corrupt
        // rather than missing.
        Assert.Equal(FileState.Corrupt, plan.Files.Single(file => file.RelativePath == "base/data/level.txt").State);
        var music = plan.Files.Single(file => file.RelativePath == "music/theme.ogg");
        // The music file is not on disk and, lacking a manifest hash, cannot be checked by hash,
        // which is also why FullyHashVerifiable is false below.
        Assert.Equal((FileState.Missing, false, "music"), (music.State, music.HashVerifiable, music.PackId));
        Assert.Equal((1, 1, 1), (plan.MissingCount, plan.CorruptCount, plan.UpToDateCount));
        Assert.Equal(["old/gone.txt"], plan.ObsoletePaths);
        Assert.False(plan.FullyHashVerifiable);
        // Only the corrupt level.txt counts, 6 bytes for niveau; the missing music file, which has
        // no recorded size, adds nothing even though it must be copied.
        Assert.Equal("niveau".Length, plan.BytesToCopy);
        // Three files are planned because hd is not selected, and the final report must show all
        // three checked.
        Assert.Equal(plan.Files.Count, reports[^1].FilesDone);
    }

    [Fact]
    public async Task SizeOnlyTrustsRecordedHashesAndHashesTheRest()
    {
        using var source = TempFolder.Source(Files);
        using var target = new TempFolder();
        // JEU has the same 3-byte length as jeu and altere the same 6 bytes as niveau, so a size
        // check alone cannot tell either apart.
        target.Write("base/game.txt", "JEU");
        target.Write("base/data/level.txt", "altere");
        target.Write("music/theme.ogg", "autre chose");
        var (index, planner, _) = await OpenAsync(source);
        // Only base/game.txt gets a recorded hash, taken from the source content rather than from
        // what is on disk.
        var recorded = new Dictionary<string, string> { ["base/game.txt"] = TempFolder.Sha256("jeu") };

        var sizeOnly = await planner.CreatePlanAsync(index, ["music"], target.Path, VerificationMode.SizeOnly, installedHashes: recorded);
        var full = await planner.CreatePlanAsync(index, ["music"], target.Path, VerificationMode.Full, installedHashes: recorded);

        FileState StateOf(InstallPlan plan, string path) => plan.Files.Single(file => file.RelativePath == path).State;
        // SizeOnly accepts game.txt on its matching size and recorded hash, while level.txt has no
        // recorded hash, gets hashed and shows its different content.
        Assert.Equal(FileState.UpToDate, StateOf(sizeOnly, "base/game.txt"));
        Assert.Equal(FileState.Corrupt, StateOf(sizeOnly, "base/data/level.txt"));
        // Full mode hashes game.txt despite the recorded hash and finds that JEU differs.
        Assert.Equal(FileState.Corrupt, StateOf(full, "base/game.txt"));
        // A presence-only file is up to date whatever it holds.
        Assert.Equal(FileState.UpToDate, StateOf(full, "music/theme.ogg"));
        // A recorded hash does not vouch for a file cut short since.
        target.Write("base/game.txt", "je");
        // je is 2 bytes where the manifest says 3; the empty selection still plans base because it
        // is required.
        Assert.Equal(FileState.Corrupt, StateOf(await planner.CreatePlanAsync(index, [], target.Path, VerificationMode.SizeOnly, installedHashes: recorded), "base/game.txt"));
    }

    [Fact]
    public async Task AppliesAPlanAndRemovesObsoleteFilesAndEmptyFolders()
    {
        using var source = TempFolder.Source(Files);
        using var target = new TempFolder();
        target.Write("old/deep/gone.txt", "ancien");
        var (index, planner, installer) = await OpenAsync(source);
        // hd and music plus the required base cover all four source files; no verification mode is
        // passed, so the default applies.
        var plan = await planner.CreatePlanAsync(index, ["hd", "music"], target.Path, previouslyInstalledFiles: ["old/deep/gone.txt"]);
        var reports = new List<InstallProgress>();

        var result = await installer.ExecuteAsync(plan, new SyncProgress<InstallProgress>(reports.Add), CancellationToken.None);

        // Expected: 4 files copied, 3 + 6 + 7 + 7 = 23 bytes including the music file, and 1
        // obsolete file deleted.
        Assert.Equal(new InstallResult(4, Files.Values.Sum(value => (long)value.Length), 1), result);
        Assert.All(Files, file => Assert.Equal(file.Value, target.Read(file.Key)));
        // Deleting old/deep/gone.txt empties old/deep and then old, and both folders must be gone.
        Assert.False(Directory.Exists(Path.Combine(target.Path, "old")));
        Assert.Contains(reports, report => report.Phase == InstallPhase.Deleting && report.CurrentFile == "old/deep/gone.txt");
        Assert.Equal(InstallPhase.Completed, reports[^1].Phase);
        Assert.Empty(Directory.GetFiles(target.Path, "*.tmp", SearchOption.AllDirectories));
        // A fresh plan over the finished target finds nothing to copy, and with no previously
        // installed files passed it has nothing obsolete either.
        Assert.False((await planner.CreatePlanAsync(index, ["hd", "music"], target.Path)).HasWork);
    }

    [Fact]
    public async Task ACancelledInstallLeavesNoPartialFileAndKeepsObsoleteOnes()
    {
        using var source = TempFolder.Source(Files);
        using var target = new TempFolder();
        target.Write("old.txt", "ancien");
        var (index, planner, installer) = await OpenAsync(source);
        // The empty selection still plans the required base files, and old.txt becomes obsolete.
        var plan = await planner.CreatePlanAsync(index, [], target.Path, previouslyInstalledFiles: ["old.txt"]);
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled before ExecuteAsync starts, and no progress sink is given.
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.ExecuteAsync(plan, null, cancellation.Token));

        // The obsolete file survives the cancellation, and neither a base file nor a *.tmp
        // leftover appears.
        Assert.True(target.Exists("old.txt"));
        Assert.False(target.Exists("base/game.txt"));
        Assert.Empty(Directory.GetFiles(target.Path, "*.tmp", SearchOption.AllDirectories));
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// Serialises handler calls, since the handlers here are List.Add, which is not
        /// thread-safe, in case reports arrive from more than one thread.
        /// </summary>
        private readonly object gate = new();

        public void Report(T value)
        {
            lock (gate)
            {
                handler(value);
            }
        }
    }
}
