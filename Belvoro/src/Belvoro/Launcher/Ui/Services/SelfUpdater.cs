/*
 * Reads launcher-version.json under the source URL and returns Continue when the running launcher
 * is current or nothing is published for this platform. Otherwise it downloads the platform's
 * artifact beside the executable, checks its SHA-256, swaps it in, starts it and returns
 * Restarting. The optional constructor arguments override the executable path and the platform
 * detection.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Update;
using Godot;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// Replaces the running launcher by the version published beside the content
/// (<c>launcher-version.json</c>) when it is newer and built for this platform.
/// </summary>
internal sealed class SelfUpdater(string sourceUrl, string? executablePath = null, string? platform = null)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Uri root = new(sourceUrl.TrimEnd('/') + "/");

    public async Task<SelfUpdateOutcome> RunAsync(Action<string> progress, CancellationToken cancellationToken)
    {
        progress("Verification des mises a jour…");
        var release = LauncherRelease.Parse(await Http.GetStringAsync(new Uri(root, "launcher-version.json"), cancellationToken).ConfigureAwait(false));
        // An unparsable version throws rather than counting as up to date.
        if (!Version.TryParse(release.Version, out var published))
        {
            throw new InvalidDataException($"Version de launcher illisible : « {release.Version} ».");
        }

        var check = SelfUpdateChecker.Check(SelfUpdateChecker.CurrentVersion, published);
        if (check.Status == SelfUpdateStatus.UpToDate)
        {
            progress($"Launcher a jour (version {check.CurrentVersion}).");
            return SelfUpdateOutcome.Continue;
        }

        // An explicit platform wins; otherwise Godot's feature tags choose windows or macos, and
        // any other platform gets no artifact.
        var artifact = (platform ?? (OS.HasFeature("windows") ? "windows" : OS.HasFeature("macos") ? "macos" : string.Empty)) switch
        {
            "windows" => release.Windows,
            "macos" => release.Macos,
            _ => null,
        };
        if (artifact is not { Url.Length: > 0 })
        {
            progress($"Version {published} publiee, mais pas pour cette plateforme : le launcher continue en {check.CurrentVersion}.");
            return SelfUpdateOutcome.Continue;
        }

        progress($"Telechargement du launcher {published}…");
        var executable = executablePath ?? OS.GetExecutablePath();
        // The download goes to a sibling file, so the running executable stays untouched until the
        // hash matches.
        var download = executable + ".update";
        await using (var input = await Http.GetStreamAsync(new Uri(root, artifact.Url), cancellationToken).ConfigureAwait(false))
        await using (var output = File.Create(download))
        {
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        var hash = await FileHasher.ComputeAsync(download, cancellationToken).ConfigureAwait(false);
        // Case is ignored because the published hash may be uppercase while FileHasher returns
        // lowercase.
        if (!string.Equals(hash, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(download);
            throw new InvalidDataException($"Launcher telecharge refuse : empreinte {hash} au lieu de {artifact.Sha256}.");
        }

        // A running executable can be renamed but not overwritten: it moves aside first.
        var previous = executable + ".old";
        // An earlier .old file is removed first so the following move has a free destination.
        File.Delete(previous);
        File.Move(executable, previous);
        File.Move(download, executable);
        if (!OperatingSystem.IsWindows())
        {
            // The new file takes the old one's Unix permissions, execute bit included.
            File.SetUnixFileMode(executable, File.GetUnixFileMode(previous));
        }

        progress($"Redemarrage sur le launcher {published}…");
        SelfInstaller.Restart(executable);
        return SelfUpdateOutcome.Restarting;
    }
}
