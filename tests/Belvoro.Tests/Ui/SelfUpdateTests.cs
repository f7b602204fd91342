/*
 * Checks the launcher's self-relocation and self-update against scratch folders and a local
 * StaticServer. Launcher is a shell script used both as the running executable and as the
 * download; running it leaves started.txt, which WaitForFile polls for to show that a copied or
 * updated launcher was started.
 */
using Belvoro.Launcher.Core.Update;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Tests.Ui;

public class SelfUpdateTests
{
    /// <summary>A launcher stand-in that, once started, leaves started.txt beside itself.</summary>
    private const string Launcher = "#!/bin/sh\ntouch \"$(dirname \"$0\")/started.txt\"\n";

    [Fact]
    public async Task RelocationCopiesTheFolderStartsTheCopyAndHappensOnce()
    {
        using var build = new TempFolder();
        using var installed = new TempFolder();
        var executable = build.Write("launcher", Launcher);
        build.Write("data/lib.txt", "bibliotheque");
        // Mode 0755 (rwxr-xr-x), so the script can be executed.
        File.SetUnixFileMode(executable, (UnixFileMode)0b111_101_101);

        // Run from the build folder, the launcher copies the whole folder, data/ included, into
        // the install path and starts the copy.
        Assert.True(SelfInstaller.RelocateIfNeeded(executable, installed.Path));

        Assert.Equal("bibliotheque", installed.Read("data/lib.txt"));
        await WaitForFile(Path.Combine(installed.Path, "started.txt"));
        // Run from the install path itself, given with a trailing slash, nothing happens and false
        // is returned.
        Assert.False(SelfInstaller.RelocateIfNeeded(Path.Combine(installed.Path, "launcher"), installed.Path + "/"));
        // Only the copy was started, never the original.
        Assert.False(build.Exists("started.txt"));
    }

    [Fact]
    public async Task UpToDateOrWithoutAnArtifactForThisPlatformTheLauncherContinues()
    {
        using var source = new TempFolder();
        using var server = new StaticServer(source.Path);
        var messages = new List<string>();
        // The remote version equals CurrentVersion, so the updater continues.
        source.Write("launcher-version.json", $$"""{"version":"{{SelfUpdateChecker.CurrentVersion}}"}""");

        Assert.Equal(SelfUpdateOutcome.Continue, await new SelfUpdater(server.Url, platform: "windows").RunAsync(messages.Add, CancellationToken.None));
        Assert.StartsWith("Launcher a jour", messages[^1]);

        // 99.0.0 is newer but has only a windows artifact, so a linuxbsd updater continues.
        source.Write("launcher-version.json", """{"version":"99.0.0","windows":{"url":"l.exe","sha256":"00"}}""");
        Assert.Equal(SelfUpdateOutcome.Continue, await new SelfUpdater(server.Url, platform: "linuxbsd").RunAsync(messages.Add, CancellationToken.None));
        Assert.Contains("pas pour cette plateforme", messages[^1]);
    }

    [Fact]
    public async Task ANewerLauncherReplacesTheRunningOneAndAWrongHashIsRefused()
    {
        using var source = new TempFolder();
        using var running = new TempFolder();
        using var server = new StaticServer(source.Path);
        var executable = running.Write("launcher", "ancien");
        File.SetUnixFileMode(executable, (UnixFileMode)0b111_101_101);
        source.Write("launcher-2.sh", Launcher);
        // The listed hash does not match the script, so the download is refused.
        source.Write("launcher-version.json", """{"version":"99.0.0","windows":{"url":"launcher-2.sh","sha256":"0000"}}""");

        await Assert.ThrowsAsync<InvalidDataException>(() => new SelfUpdater(server.Url, executable, "windows").RunAsync(_ => { }, CancellationToken.None));
        // The running executable is left as it was, and no launcher.update file remains beside it.
        Assert.Equal("ancien", running.Read("launcher"));
        Assert.False(running.Exists("launcher.update"));

        // With $$$, only {{{...}}} interpolates and the JSON braces stay literal; the hash now
        // matches the script.
        source.Write("launcher-version.json", $$$"""{"version":"99.0.0","windows":{"url":"launcher-2.sh","sha256":"{{{TempFolder.Sha256(Launcher)}}}"}}""");
        Assert.Equal(SelfUpdateOutcome.Restarting, await new SelfUpdater(server.Url, executable, "windows").RunAsync(_ => { }, CancellationToken.None));
        // The running file is replaced by the downloaded script, and the new launcher is then
        // started.
        Assert.Equal(Launcher, running.Read("launcher"));
        await WaitForFile(Path.Combine(running.Path, "started.txt"));
    }

    private static async Task WaitForFile(string path)
    {
        // Polls up to 100 times with 50 ms pauses, about 5 seconds, then asserts with the path as
        // the failure message.
        for (var attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(File.Exists(path), path);
    }
}
