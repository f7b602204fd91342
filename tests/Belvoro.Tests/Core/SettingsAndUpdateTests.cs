/*
 * Covers three launcher pieces: settings that round-trip through a JSON file, the self-update
 * version comparison with release parsing, and ThrottledProgress delivery. The throttling test
 * makes RecordingContext current only while ThrottledProgress is constructed, so deliveries that
 * still go through it show the context was captured at construction. RecordingContext runs each
 * posted callback inline and counts the posts.
 */
using Belvoro.Launcher.Core;
using Belvoro.Launcher.Core.Remote;
using Belvoro.Launcher.Core.Settings;
using Belvoro.Launcher.Core.Update;

namespace Belvoro.Tests.Core;

public class SettingsAndUpdateTests
{
    [Fact]
    public void SettingsSaveAndLoadBackAndAMissingFileGivesDefaults()
    {
        using var folder = new TempFolder();
        // The sous folder does not exist, so the first load sees a missing file and Save has to
        // create the folder.
        var path = Path.Combine(folder.Path, "sous", "settings.json");
        Assert.Empty(LauncherSettings.Load(path).SourceDirectory);

        new LauncherSettings { SourceDirectory = "/src", SelectedPackIds = ["hd"], ThemeName = "Onyx" }.Save(path);
        var loaded = LauncherSettings.Load(path);

        Assert.Equal(("/src", "Onyx", "hd"), (loaded.SourceDirectory, loaded.ThemeName, loaded.SelectedPackIds.Single()));
        // Property names are written in camelCase.
        Assert.Contains("\"selectedPackIds\"", File.ReadAllText(path));
        Assert.EndsWith(Path.Combine("Belvoro", "launcher", "settings.json"), LauncherSettings.DefaultFilePath);
        File.WriteAllText(path, "pas du json");
        // Malformed JSON raises a JsonException or a subclass instead of falling back to defaults.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => LauncherSettings.Load(path));
    }

    [Fact]
    public void SelfUpdateCheckComparesVersions()
    {
        // The first argument is the running version: System.Version ranks 1.2, whose build is
        // undefined, below 1.2.0, so an update is reported, while 1.1.9 below 1.2.0 is up to date.
        Assert.Equal(SelfUpdateStatus.UpdateAvailable, SelfUpdateChecker.Check(new Version(1, 2), new Version(1, 2, 0)).Status);
        Assert.Equal(SelfUpdateStatus.UpToDate, SelfUpdateChecker.Check(new Version(1, 2, 0), new Version(1, 1, 9)).Status);
        var newer = new Version(SelfUpdateChecker.CurrentVersion.Major + 1, 0, 0);
        // The one-argument form compares the index's LauncherVersion with CurrentVersion; one
        // major version higher is newer whatever CurrentVersion is.
        Assert.Equal(SelfUpdateStatus.UpdateAvailable, SelfUpdateChecker.Check(new RemoteIndex { LauncherVersion = newer.ToString() }).Status);
        // A version string that does not parse is refused.
        Assert.Throws<InvalidDataException>(() => SelfUpdateChecker.Check(new RemoteIndex { LauncherVersion = "bientot" }));

        var release = LauncherRelease.Parse("""{"version":"2.0.0","windows":{"url":"https://x/l.exe","sha256":"ab"}}""");
        // A platform entry absent from the JSON comes back null.
        Assert.Equal(("2.0.0", "ab", null), (release.Version, release.Windows!.Sha256, release.Macos));
        Assert.Throws<InvalidDataException>(() => LauncherRelease.Parse("null"));
    }

    [Fact]
    public async Task ThrottledProgressHandsOnFirstAndLastReportOnItsContext()
    {
        var received = new List<int>();
        var context = new RecordingContext();
        SynchronizationContext.SetSynchronizationContext(context);
        ThrottledProgress<int> progress;
        try
        {
            // Built while RecordingContext is current; the context is then cleared, so the reports
            // below run with none set.
            progress = new ThrottledProgress<int>(received.Add, 80);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        for (var value = 1; value <= 50; value++)
        {
            progress.Report(value);
        }

        // Fifty reports in a tight loop yield only the first and the last, each through one Post;
        // the delay leaves time for the trailing report.
        await Task.Delay(300);
        Assert.Equal([1, 50], received);
        Assert.Equal(2, context.Posts);
    }

    private sealed class RecordingContext : SynchronizationContext
    {
        public int Posts;

        public override void Post(SendOrPostCallback callback, object? state)
        {
            // Interlocked in case Post is called from a thread other than the test's.
            Interlocked.Increment(ref Posts);
            lock (this)
            {
                // Runs the callback inline, one at a time, so received is filled by the time it is
                // checked.
                callback(state);
            }
        }
    }
}
