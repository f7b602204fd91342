using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belvoro.Launcher.Core.Content;
using Belvoro.Launcher.Core.Game;
using Belvoro.Launcher.Core.Install;
using Belvoro.Launcher.Core.Json;
using Belvoro.Launcher.Core.Remote;
using Belvoro.Launcher.Core.Settings;
using Belvoro.Launcher.Core.Update;

namespace Belvoro.Launcher.Ui.Services;

/// <summary>
/// One analysis: the stage and its message, one summary per pack of the index, what the selection
/// still needs (files and bytes to copy, files to delete, files without a hash), the published
/// client version, the client version of the last install ("" when none) and the self-update note.
/// </summary>
internal sealed record AnalysisResult(
    LauncherStage Stage,
    string Message,
    IReadOnlyList<PackSummary> Packs,
    int FilesToCopy,
    long BytesToCopy,
    int FilesToDelete,
    int UnverifiableCount,
    string ClientVersion,
    string InstalledClientVersion,
    string? SelfUpdateMessage);

/// <summary>What an install copied and deleted, and the analysis made right after it.</summary>
internal sealed record InstallOutcome(InstallResult Result, AnalysisResult Analysis);

/// <summary>
/// The launcher's behaviour behind the screens: settings, analysis, install and play. Long calls
/// run off the main thread and report through their progress.
/// </summary>
internal sealed class LauncherWorkflow
{
    public LauncherWorkflow(string settingsPath)
    {
        SettingsFilePath = settingsPath;
        try
        {
            Settings = LauncherSettings.Load(settingsPath);
        }
        catch (Exception exception) when (exception is JsonException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the defaults in use; the screen shows why.
            Settings = new LauncherSettings();
            SettingsLoadError = $"Reglages illisibles ({settingsPath}) : valeurs par defaut utilisees. {exception.Message}";
        }
    }

    /// <summary>Under the user's local application data, so writable without elevation.</summary>
    public static string DefaultInstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvoro", "jeu");

    public LauncherSettings Settings { get; }

    public string SettingsFilePath { get; }

    public string? SettingsLoadError { get; }

    public string InstallDirectory => string.IsNullOrWhiteSpace(Settings.InstallDirectory) ? DefaultInstallDirectory : Settings.InstallDirectory;

    public void Save() => Settings.Save(SettingsFilePath);

    /// <summary>Free bytes on the install folder's drive; null when not measurable.</summary>
    public long? AvailableFreeSpace()
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(InstallDirectory))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Null when the configured source can be used (the folder when set, else the URL).</summary>
    public string? DescribeSourceProblem()
    {
        if (Settings.SourceDirectory.Length > 0)
        {
            return Directory.Exists(Settings.SourceDirectory)
                ? null
                : $"Dossier source introuvable : « {Settings.SourceDirectory} ». Corrigez « sourceDirectory » dans {SettingsFilePath}.";
        }

        return Uri.TryCreate(Settings.SourceUrl, UriKind.Absolute, out var url) && url.Scheme is "http" or "https"
            ? null
            : $"Aucune source de contenu utilisable : renseignez « sourceDirectory » ou « sourceUrl » dans {SettingsFilePath}.";
    }

    public async Task<AnalysisResult> AnalyseAsync(IProgress<PlanProgress>? progress, CancellationToken cancellationToken)
    {
        var source = CreateSource();
        var index = await RemoteIndexReader.ReadAsync(source, RemoteIndexReader.DefaultFileName, cancellationToken).ConfigureAwait(false);
        var record = InstallRecord.Load(InstallDirectory);
        var selection = Settings.SelectedPackIds.ToArray();
        // One resolver for the plan and the summaries, so each manifest is read once.
        var resolver = new PackContentResolver(source);
        var plan = await PlanAsync(resolver, index, selection, VerificationMode.SizeOnly, record, progress, cancellationToken).ConfigureAwait(false);
        var everyPack = await resolver.ResolveAsync(index.Packs, null, cancellationToken).ConfigureAwait(false);

        var packs = index.Packs.Select(pack =>
        {
            var files = everyPack.Where(file => file.PackId == pack.Id).ToArray();
            return new PackSummary(pack.Id, pack.Label, pack.Required, pack.Required || selection.Contains(pack.Id),
                files.Length, files.Sum(file => file.Size), files.Count(file => !file.HashVerifiable));
        }).ToArray();

        var stage = record is null ? LauncherStage.NotInstalled
            : !record.Completed ? LauncherStage.Interrupted
            : plan.HasWork ? LauncherStage.UpdateAvailable
            : LauncherStage.UpToDate;
        var files = plan.FilesToCopy.Count();
        var volume = ByteFormat.Describe(plan.BytesToCopy);
        var message = stage switch
        {
            LauncherStage.NotInstalled => $"Pret a installer la version {index.ClientVersion} : {files} fichier(s), {volume} a telecharger.",
            LauncherStage.Interrupted => $"Installation interrompue : {files} fichier(s), {volume} restent a copier.",
            LauncherStage.UpdateAvailable => $"Mise a jour {record!.ClientVersion} vers {index.ClientVersion} : {files} fichier(s), {volume} a copier, {plan.ObsoletePaths.Count} a supprimer.",
            _ => $"Jeu a jour (version {index.ClientVersion}).",
        };

        return new AnalysisResult(stage, message, packs, files, plan.BytesToCopy, plan.ObsoletePaths.Count,
            plan.UnknownSizeFileCount, index.ClientVersion, record?.ClientVersion ?? string.Empty, DescribeSelfUpdate(index));
    }

    /// <summary>
    /// Marks the record as not completed before copying, so a cancel or a failure leaves an
    /// interrupted install behind; the completed record follows the copy.
    /// </summary>
    public async Task<InstallOutcome> InstallAsync(
        VerificationMode mode,
        IProgress<PlanProgress>? planProgress,
        IProgress<InstallProgress>? installProgress,
        CancellationToken cancellationToken)
    {
        var source = CreateSource();
        var index = await RemoteIndexReader.ReadAsync(source, RemoteIndexReader.DefaultFileName, cancellationToken).ConfigureAwait(false);
        var record = InstallRecord.Load(InstallDirectory);
        var plan = await PlanAsync(new PackContentResolver(source), index, Settings.SelectedPackIds.ToArray(), mode, record, planProgress, cancellationToken).ConfigureAwait(false);

        Directory.CreateDirectory(plan.InstallDirectory);
        ((record ?? new InstallRecord(string.Empty, false, new Dictionary<string, string>())) with { Completed = false }).Save(plan.InstallDirectory);
        var result = await new Installer(source).ExecuteAsync(plan, installProgress, cancellationToken).ConfigureAwait(false);
        new InstallRecord(index.ClientVersion, true, plan.Files.ToDictionary(file => file.RelativePath, file => file.Sha256, ContentPath.Comparer))
            .Save(plan.InstallDirectory);

        installProgress?.Report(new InstallProgress(InstallPhase.Verifying, string.Empty, 0, 0, 0, 0));
        return new InstallOutcome(result, await AnalyseAsync(planProgress, cancellationToken).ConfigureAwait(false));
    }

    public GameStartResult Play() => GameLauncher.Start(InstallDirectory, Settings.GameExecutablePath);

    private IContentSource CreateSource() => Settings.SourceDirectory.Length > 0
        ? new DirectoryContentSource(Settings.SourceDirectory)
        : new HttpContentSource(Settings.SourceUrl);

    private Task<InstallPlan> PlanAsync(
        PackContentResolver resolver, RemoteIndex index, IReadOnlyList<string> selection, VerificationMode mode,
        InstallRecord? record, IProgress<PlanProgress>? progress, CancellationToken cancellationToken) =>
        new InstallPlanner(resolver).CreatePlanAsync(index, selection, InstallDirectory, mode,
            record?.Files.Keys.ToArray(), record?.Files, progress, cancellationToken);

    private static string DescribeSelfUpdate(RemoteIndex index)
    {
        try
        {
            var check = SelfUpdateChecker.Check(index);
            return check.Status == SelfUpdateStatus.UpdateAvailable
                ? $"Version {check.RemoteVersion} du launcher publiee (celle-ci : {check.CurrentVersion})."
                : $"Launcher a jour (version {check.CurrentVersion}).";
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// <c>.belvoro-install.json</c> in the install folder: the client version, whether the last
    /// install completed, and each installed path with its SHA-256 ("" for presence-only files).
    /// </summary>
    private sealed record InstallRecord(string ClientVersion, bool Completed, Dictionary<string, string> Files)
    {
        private const string FileName = ".belvoro-install.json";

        public static InstallRecord? Load(string installDirectory)
        {
            var path = Path.Combine(installDirectory, FileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(path), LauncherJson.Read) : null;
        }

        public void Save(string installDirectory) =>
            File.WriteAllText(Path.Combine(installDirectory, FileName), JsonSerializer.Serialize(this, LauncherJson.Write));
    }
}
