/*
 * Drives the launcher's main screen end to end on the Godot loop, each test in its own sandbox. A
 * test activates the screen, presses the primary button or an option, waits until the screen is
 * idle, then checks the stage, the button label, the status text and the install folder on disk.
 * Tests that need work to stay in flight serve the source through StaticServer and hold one path,
 * which freezes an analysis or a copy until the test cancels, restarts or releases it. Assertions
 * match the French labels and the byte counts the screen shows for the sample source.
 */
using Belvoro.Launcher.Ui;
using Belvoro.Launcher.Ui.Services;
using BrabeVio.App.UI.Chronique;
using Godot;

namespace Belvoro.Tests.Ui;

public class WorkflowTests
{
    /// <summary>
    /// An empty install folder gives NotInstalled; base holds three files of 297 bytes, the figure
    /// shown in the status, and audio-retro holds two unverifiable files.
    /// </summary>
    [Fact]
    public void AnalysisOfAnEmptyFolderOffersToInstallWithSizeAndPacks()
    {
        using var sandbox = new Sandbox();

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);

            Assert.Equal(LauncherStage.NotInstalled, screen.LastAnalysis!.Stage);
            Assert.Equal("INSTALLER", screen.PrimarySlot.ActionButton.Text);
            Assert.Contains("297 o", screen.StatusText);
            Assert.Equal(["base", "hd", "4k", "audio-retro"], screen.LastAnalysis.Packs.Select(pack => pack.Id));
            Assert.Equal((3, 297L, 0), (screen.LastAnalysis.Packs[0].FileCount, screen.LastAnalysis.Packs[0].KnownBytes, screen.LastAnalysis.Packs[0].UnverifiableCount));
            Assert.Equal(2, screen.LastAnalysis.Packs[3].UnverifiableCount);
            Assert.False(screen.WarningShown);
        });
    }

    [Fact]
    public void AFailedFirstAnalysisIsRetriedFromTheButton()
    {
        using var sandbox = new Sandbox();
        var index = Path.Combine(sandbox.SourcePath, "index.json");
        // Hiding index.json makes the first analysis fail; the wait ends once the button is
        // enabled again for a retry.
        File.Move(index, index + ".absent");

        StandIn.RunScreen(sandbox, async screen =>
        {
            screen.Activate();
            await StandIn.Until(() => !screen.HasWorkInFlight && !screen.PrimarySlot.ActionButton.Disabled, "echec de l'analyse");
            Assert.StartsWith("Verification du jeu impossible", screen.StatusText);

            // Restored before the press so the retry succeeds; IsWorking must already be true
            // right after the press, because the handler runs synchronously with the signal.
            File.Move(index + ".absent", index);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            Assert.True(screen.PrimarySlot.IsWorking);
            await StandIn.Idle(screen);
            Assert.Equal(LauncherStage.NotInstalled, screen.LastAnalysis!.Stage);
        });
    }

    [Fact]
    public void ARestartOrAShutdownDuringAnAnalysisSettles()
    {
        using var sandbox = new Sandbox();
        // Holding index.json stalls every analysis at its first download, because the source is
        // reachable only through this server.
        using var server = new StaticServer(sandbox.SourcePath) { HeldPath = "index.json" };
        sandbox.WriteSettings(settings => (settings.SourceDirectory, settings.SourceUrl) = (string.Empty, server.Url));

        StandIn.RunScreen(sandbox, async screen =>
        {
            screen.Activate();
            await StandIn.Until(() => server.Held.Task.IsCompleted, "analyse en cours");
            // The replaced analysis ends as cancelled and leaves the screen to the new one.
            screen.RestartAnalysis();
            // The restarted analysis is held on index.json too, so after ten frames the screen
            // still shows the verifying status and not an outcome from the cancelled run.
            await StandIn.Frames(10);
            Assert.Equal("Verification du jeu…", screen.StatusText);

            screen.RequestShutdown();
            // Shutdown has to end the held work within five seconds, even though the server never
            // answers.
            await StandIn.Until(() => !screen.HasWorkInFlight, "travail arrete", 5);
        });
    }

    [Fact]
    public void InstallCopiesTheSelectedPacksThenOffersToPlayWhichStartsTheGame()
    {
        using var sandbox = new Sandbox();
        // Both fields are set because WriteSettings starts from defaults; only audio-retro is
        // chosen, and base is installed with it.
        sandbox.WriteSettings(settings => (settings.SelectedPackIds, settings.GameExecutablePath) = (["audio-retro"], "base/jeu.sh"));

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            Assert.True(screen.PrimarySlot.IsWorking);
            // The details panel shows as soon as the install starts.
            Assert.True(screen.Details.Visible);
            await StandIn.Idle(screen);

            Assert.Equal("Termine — 402 o telecharges.", screen.StatusText);
            Assert.Equal("JOUER", screen.PrimarySlot.ActionButton.Text);
            Assert.True(File.Exists(Path.Combine(sandbox.InstallPath, "audio-retro", "combat.txt")));
            // hd was not selected, so its folder must not exist.
            Assert.False(Directory.Exists(Path.Combine(sandbox.InstallPath, "hd")));

            StandIn.Press(screen.PrimarySlot.ActionButton);
            Assert.StartsWith("Jeu lance", screen.StatusText);
            // Waits for jeu-lance.txt to appear in the installed base folder as the sign that the
            // game ran.
            await StandIn.Until(() => File.Exists(Path.Combine(sandbox.InstallPath, "base", "jeu-lance.txt")), "trace du jeu");
        });
    }

    [Fact]
    public void CancelLeavesAResumableInstallThatResumeFinishes()
    {
        using var sandbox = new Sandbox();
        // Holding a base file freezes the install partway through its copy, which leaves a partial
        // install to cancel.
        using var server = new StaticServer(sandbox.SourcePath) { HeldPath = "base/data/regles.txt" };
        sandbox.WriteSettings(settings => (settings.SourceDirectory, settings.SourceUrl) = (string.Empty, server.Url));

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            await StandIn.Until(() => server.Held.Task.IsCompleted, "copie en cours");
            StandIn.Press(screen.Details.CancelButton);
            // Waits for the cancel message first, then uses Idle to wait for the follow-up
            // analysis that reports Interrupted.
            await StandIn.Until(() => screen.StatusText == "Operation annulee.", "annulation");
            await StandIn.Idle(screen);

            Assert.Equal(LauncherStage.Interrupted, screen.LastAnalysis!.Stage);
            Assert.Equal("REPRENDRE", screen.PrimarySlot.ActionButton.Text);

            // Released before resuming so the held file can be downloaded.
            server.Release();
            StandIn.Press(screen.PrimarySlot.ActionButton);
            // Both conditions together mark the end of the resume and of the analysis that closes
            // it.
            await StandIn.Until(() => !screen.HasWorkInFlight && screen.LastAnalysis?.Stage == LauncherStage.UpToDate, "reprise");
            Assert.StartsWith("Termine", screen.StatusText);
        });
    }

    [Fact]
    public void AChangedSourceOffersAnUpdateThatCopiesOnlyTheChangeAndDropsRemovedFiles()
    {
        using var sandbox = new Sandbox();

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            await StandIn.Idle(screen);
            // After a full install, one file is rewritten and one deleted, and the manifest is
            // rebuilt each time.
            sandbox.ChangeSource("base/data/carte.txt", "carte: desert\n");
            sandbox.ChangeSource("base/data/regles.txt", null);
            screen.RestartAnalysis();
            await StandIn.Idle(screen);

            Assert.Equal("METTRE A JOUR", screen.PrimarySlot.ActionButton.Text);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            await StandIn.Idle(screen);

            // Only the changed file is downloaded, since "carte: desert\n" is 14 bytes, and the
            // removed file is deleted from the install.
            Assert.Equal("Termine — 14 o telecharges.", screen.StatusText);
            Assert.Equal("carte: desert\n", File.ReadAllText(Path.Combine(sandbox.InstallPath, "base", "data", "carte.txt")));
            Assert.False(File.Exists(Path.Combine(sandbox.InstallPath, "base", "data", "regles.txt")));
            Assert.Equal("JOUER", screen.PrimarySlot.ActionButton.Text);
        });
    }

    [Fact]
    public void PlayWithoutAConfiguredExecutableSaysWhy()
    {
        using var sandbox = new Sandbox();
        // With an empty path the install can still finish, but the play button has nothing to
        // start.
        sandbox.WriteSettings(settings => settings.GameExecutablePath = string.Empty);

        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);
            StandIn.Press(screen.PrimarySlot.ActionButton);
            await StandIn.Idle(screen);
            // The second press plays; the status explains the failure and the button stays on
            // JOUER.
            StandIn.Press(screen.PrimarySlot.ActionButton);

            Assert.Contains("Aucun executable", screen.StatusText);
            Assert.Equal("JOUER", screen.PrimarySlot.ActionButton.Text);
        });
    }

    [Fact]
    public void OptionsSaveThePackSelectionTheFolderAndTheTheme()
    {
        using var sandbox = new Sandbox();
        var otherFolder = Path.Combine(sandbox.SourcePath, "..", "ailleurs");
        // Reassigned each time the scene factory runs, so it differs from the first screen once
        // the theme change rebuilds the scene.
        MainScreen? reloaded = null;

        StandIn.Run(() =>
        {
            var root = new Control();
            root.AddChild(new MainScreen(new LauncherWorkflow(sandbox.SettingsPath)));
            reloaded = root.GetChildren().OfType<MainScreen>().Single();
            return root;
        }, async root =>
        {
            var screen = root.GetChildren().OfType<MainScreen>().Single();
            await StandIn.ActivateAsync(screen);
            StandIn.Press(screen.OptionsButton);
            var rows = screen.Options.DescribePackRows();
            // The base switch is disabled, so base cannot be turned off.
            Assert.True(rows.Single(row => row.Id == "base").Switch.Disabled);

            // Toggling the switch saves at once, and the settings then hold only hd, with base not
            // stored.
            rows.Single(row => row.Id == "hd").Switch.ButtonPressed = true;
            Assert.Equal(["hd"], sandbox.ReadSettings().SelectedPackIds);
            await StandIn.Idle(screen);
            Assert.True(screen.LastAnalysis!.Packs.Single(pack => pack.Id == "hd").Selected);
            // The first test counts three files in base, so five files to copy leaves two for hd.
            Assert.Equal(5, screen.LastAnalysis.FilesToCopy);

            // Simulates the folder dialog's choice; the new install folder is saved before the
            // next analysis uses it.
            StandIn.Descendants<FileDialog>(screen.Options).Single().EmitSignal(FileDialog.SignalName.DirSelected, otherFolder);
            Assert.Equal(otherFolder, sandbox.ReadSettings().InstallDirectory);
            await StandIn.Idle(screen);
            Assert.Equal(otherFolder, screen.InstallDirectory);

            var picker = StandIn.Descendants<OptionButton>(screen.Options).Single();
            // Item 0 is Onyx; choosing it saves the theme and rebuilds the scene, after which the
            // new picker shows item 0 selected.
            picker.EmitSignal(OptionButton.SignalName.ItemSelected, 0L);
            Assert.Equal("Onyx", sandbox.ReadSettings().ThemeName);
            await StandIn.Until(() => !ReferenceEquals(reloaded, screen), "scene rechargee");
            Assert.Equal("Onyx", ChroniqueTheme.Active.Name);
            Assert.Equal(0, StandIn.Descendants<OptionButton>(reloaded!.Options).Single().Selected);
        });
        // The theme is process-wide, so it is set back for later tests.
        ChroniqueTheme.SetTheme("Parchemin");
    }

    [Fact]
    public void UnreadableSettingsWarnAndAMissingSourceDisablesTheButton()
    {
        using var sandbox = new Sandbox();
        // Invalid JSON takes the place of the settings file.
        File.WriteAllText(sandbox.SettingsPath, "ceci n'est pas du JSON");

        StandIn.RunScreen(sandbox, async screen =>
        {
            // One frame is enough: the warning and the default install folder come from loading
            // the settings, without Activate.
            await StandIn.Frames();

            Assert.True(screen.WarningShown);
            Assert.Equal(LauncherWorkflow.DefaultInstallDirectory, screen.InstallDirectory);
        });

        // Writes valid settings with a source folder that does not exist, then runs a second loop
        // on the same sandbox.
        sandbox.WriteSettings(settings => settings.SourceDirectory = Path.Combine(sandbox.SourcePath, "absent"));
        StandIn.RunScreen(sandbox, async screen =>
        {
            await StandIn.ActivateAsync(screen);

            Assert.True(screen.PrimarySlot.ActionButton.Disabled);
            // The status names the missing folder, whose path ends in absent.
            Assert.Contains("absent", screen.StatusText);
            Assert.Equal(LauncherStage.SourceMissing, screen.LastAnalysis!.Stage);
        });
    }
}
