namespace Belvoro.Launcher.Ui;

using System;
using Godot;
using BrabeVio.App.UI.Chronique;
using BrabeVio.Core.Settings;

/// <summary>
/// Racine du Launcher Belvoro : pose le fond, applique le thème Chronique et affiche l'écran principal.
/// </summary>
public partial class LauncherRoot : Control
{
    public static readonly Vector2I MinimumWindowSize = new(1000, 620);
    private const string BackgroundTexturePath = "res://Assets/Ui/background.png";
    private const double FontPrewarmBudgetMilliseconds = 2;
    private const int FrameBorderWidth = 1;
    private const float FrameFillAlpha = 0f;

    /// <summary>Installation et mise à jour du launcher déjà vérifiées ce lancement.</summary>
    private static bool startupChecksDone;

    /// <summary>
    /// Construit l'interface après l'ajout au SceneTree.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        GetWindow().MinSize = MinimumWindowSize;

        var background = new TextureRect
        {
            Texture = GD.Load<Texture2D>(BackgroundTexturePath),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(background);

        bool selfTest = SelfTest.IsRequested();
        string settingsPath = selfTest ? SelfTest.PrepareSettings() : Core.Settings.LauncherSettings.DefaultFilePath;
        var workflow = new Services.LauncherWorkflow(settingsPath);
        ChroniqueTheme.SetTheme(ClientSettingsThemeCatalog.NormalizeThemeName(workflow.Settings.ThemeName));
        var screen = new MainScreen(workflow);
        screen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(screen);

        var frame = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        var frameStyle = ChroniqueTheme.CreateBox(
            ChroniqueTheme.Bronze with { A = FrameFillAlpha },
            ChroniqueTheme.Bronze,
            0,
            FrameBorderWidth);
        frame.AddThemeStyleboxOverride("panel", frameStyle);
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(frame);

        ChroniqueFontPrewarm.Begin();

        // Self-test : pas d'installation ni de mise à jour, le test pilote l'écran principal.
        if (selfTest)
        {
            // In self-test mode the screen is left for the test to drive, so it is never activated
            // here.
            AddChild(new SelfTest(screen));
            return;
        }

        StartWithSelfUpdate(screen, settingsPath);
    }

    /// <summary>
    /// Hors éditeur et une seule fois par lancement : déplace le launcher vers son emplacement installé
    /// si besoin, puis vérifie sa mise à jour. Quitte si une relance est prévue, sinon active l'écran.
    /// </summary>
    private async void StartWithSelfUpdate(MainScreen screen, string settingsPath)
    {
        // The static flag outlives this node, so a reloaded scene goes straight to an active
        // screen instead of repeating the relocation and the update check.
        if (OS.HasFeature("editor") || startupChecksDone)
        {
            screen.Activate();
            return;
        }
        // The flag is set before any await, so a second call made while the first is still
        // checking also skips the checks.
        startupChecksDone = true;

        try
        {
            // A true result means another copy of the launcher will run from the installed
            // location, so this one quits without showing the screen.
            if (Services.SelfInstaller.RelocateIfNeeded())
            {
                GetTree().Quit();
                return;
            }
        }
        catch (Exception e)
        {
            // A failed relocation is not fatal: the launcher keeps running from where it is and
            // goes on to the update check.
            GD.PushWarning("Auto-installation du launcher impossible : " + e.Message);
        }

        // The overlay is added last, so it covers the screen and the frame while the check runs.
        var overlay = new ColorRect { Color = new Color(0f, 0f, 0f, 0.6f) };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var label = new Label
        {
            Text = "Verification des mises a jour…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(label);
        AddChild(overlay);

        try
        {
            string url = Core.Settings.LauncherSettings.Load(settingsPath).SourceUrl;
            var updater = new Services.SelfUpdater(url);
            // The progress callback may run off the main thread, so the label text is set through
            // CallDeferred rather than directly.
            var outcome = await updater.RunAsync(message => label.CallDeferred(Label.MethodName.SetText, message), System.Threading.CancellationToken.None);
            if (outcome == Services.SelfUpdateOutcome.Restarting)
            {
                GetTree().Quit();
                return;
            }
        }
        catch (Exception e)
        {
            // Any update failure is only logged, and the overlay is then removed and the screen
            // activated as if no update were found.
            GD.PushWarning("Mise a jour du launcher impossible : " + e.Message);
        }

        overlay.QueueFree();
        screen.Activate();
    }

    /// <summary>
    /// Réchauffe les polices par petites tranches, entre les images.
    /// </summary>
    public override void _Process(double delta)
    {
        // Each frame spends at most 2 ms warming fonts, which keeps the warm-up from stalling
        // rendering.
        ChroniqueFontPrewarm.Pump(FontPrewarmBudgetMilliseconds);
    }
}
