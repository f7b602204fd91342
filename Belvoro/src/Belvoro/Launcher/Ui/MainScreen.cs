/*
 * Builds and drives the launcher's main window in Godot. It has a wood top bar with account,
 * options, minimize and close buttons that also drags the borderless window, a branding block, and
 * a card with the status line, the primary action button, a message pad, a warning label and a
 * details panel. Long work (game analysis, install, server probe, account creation) runs on
 * thread-pool tasks, and Observe brings each outcome back to the main thread through a deferred
 * call. ApplyAnalysis turns a finished analysis into the button label and message. OpenWorkScope
 * keeps one cancellable analysis or install at a time, each linked to a lifetime token that
 * shutdown cancels. Activate needs the node already in the tree, since it reaches the window and
 * starts the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belvoro.Launcher.Core;
using Belvoro.Launcher.Core.Accounts;
using Belvoro.Launcher.Core.Game;
using Belvoro.Launcher.Core.Install;
using Belvoro.Launcher.Ui.Services;
using Godot;
using BrabeVio.App.UI;
using BrabeVio.App.UI.Chronique;
using Timer = Godot.Timer;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// Main scene of the launcher: the Belvoro branding, a small status card and a top bar
/// that moves the window.
/// </summary>
/// <remarks>
/// Behaviour lives in <see cref="LauncherWorkflow"/>, design lives in
/// <see cref="ChroniqueTheme"/>. This class only assembles controls and routes events;
/// every long-running action runs off the main thread and reports back through callbacks.
/// The window is borderless, so the top bar doubles as the drag handle.
/// </remarks>
internal sealed partial class MainScreen : Control
{
    /// <summary>
    /// Layout sizes in pixels; the float margins are cast to int in NewMargin, so they must stay
    /// whole numbers to keep their value.
    /// </summary>
    private const float SideMargin = 26;
    private const float TopBarHeight = 46;
    private const float BodyTopMargin = 12;
    private const float BodyBottomMargin = 12;
    private const int BlockSpacing = 12;
    private const float CardSideMargin = 20;
    private const float CardVerticalMargin = 12;
    private const int CardLineSpacing = 10;
    private const int DotSpacing = 10;
    private const int StatusLinkSpacing = 16;
    private const int TopBarSpacing = 14;
    private const int WindowButtonSpacing = 6;
    private const int HeroRuleSpacing = 18;
    private const int HeroLineSpacing = 6;
    private const float MessagePadding = 10;
    private const int BandUnderlineWidth = 2;
    /// <summary>
    /// Amounts by which the wood and header colours are darkened to form the two ends of the top
    /// bar's vertical gradient.
    /// </summary>
    private const float WoodBandHighlight = 0.14f;
    private const float WoodBandShadow = 0.16f;
    private const int CardBorderWidth = 2;
    private const float BarButtonSize = 30;
    private const float BarGlyphInset = 6;
    private const int BarButtonBorderWidth = 1;
    private const float BarSeparatorWidth = 1;
    private const float BarSeparatorHeight = 18;
    private const float SeparatorAlpha = 0.45f;
    private const float WindowGlyphArm = 5;
    private const float WindowGlyphThickness = 1.6f;
    private const int BrandFontSize = 54;
    private const float BrandLogoHeight = 110;
    private const int SignatureFontSize = 15;
    private const int StatusFontSize = 17;
    private const int MessageFontSize = 15;
    private const int CaptionFontSize = 14;
    private const float MutedOnWoodAlpha = 0.72f;
    private const float FaultyWashAlpha = 0.18f;
    /// <summary>
    /// Number of text lines of height that the message and warning labels keep even when empty or
    /// short, so the card does not jump as messages change.
    /// </summary>
    private const int WrappedLineReserve = 2;
    /// <summary>
    /// A probe that has no answer after this long is left to ServerProbe to end; the 60-second
    /// timer then tries again.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2.5);
    private const double ProbeIntervalSeconds = 60;
    private const string StatusSeparator = " · ";

    private readonly LauncherWorkflow workflow;
    private readonly OptionsDialog options;
    private readonly AccountCreationScreen accountScreen;
    private readonly string settingsWarning;

    private readonly VBoxContainer layout = new();
    private readonly PanelContainer topBar = new();
    private readonly Control dragHandle = new();
    private readonly Button accountButton = new();
    private readonly Button optionsButton = new();
    private readonly Button minimizeButton = new();
    private readonly Button closeButton = new();
    private readonly VBoxContainer hero = new();
    private readonly TextureRect brandLogo = new();
    private readonly Label brandLabel = new();
    private readonly Label signatureLabel = new();
    private readonly PanelContainer card = new();
    private readonly StatusDot serverDot = new();
    private readonly Label statusLine = new();
    private readonly Button detailsLink = new();
    private readonly PrimaryActionSlot primarySlot = new();
    private readonly PanelContainer messagePad = new();
    private readonly Label messageLabel = new();
    private readonly Label warningLabel = new();
    private readonly DetailsPanel details = new();
    private readonly Timer probeTimer = new();

    private bool dragging;
    private Vector2I dragGrip;
    /// <summary>
    /// Token source of the current analysis or install, linked to lifetime; OpenWorkScope replaces
    /// it, and OnWorkCancelled compares against it to tell a superseded operation from a live one.
    /// </summary>
    private CancellationTokenSource? workScope;
    private AnalysisResult? lastAnalysis;
    /// <summary>
    /// The status line is always these two parts joined by StatusSeparator, so the probe and the
    /// analysis can each update their half without erasing the other.
    /// </summary>
    private string serverStatusPart = "Serveur : verification…";
    private string serverStatusDetail = string.Empty;
    private string installStatusPart = "verification du jeu…";
    /// <summary>
    /// Set while a probe task runs, so the recurring timer never starts a second overlapping probe.
    /// </summary>
    private bool probeInFlight;
    /// <summary>
    /// Incremented by Observe when a task is handed to it and decremented in its main-thread
    /// continuation; both run on the main thread, so no lock is used.
    /// </summary>
    private int pendingOperations;
    /// <summary>
    /// Cancelled only at shutdown; probes and account requests use it directly, and each work scope
    /// is linked to it, so one Cancel reaches every task started by this screen.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly IAccountService accountService =
        new HttpAccountService(AccountApiSettings.ResolveBaseUri());

    /// <summary>What <see cref="messageLabel"/>'s tone runs as.</summary>
    private enum MessageTone
    {
        /// <summary>Regular ink.</summary>
        Neutral,

        /// <summary>Muted on the wood: nothing happened.</summary>
        Quiet,

        /// <summary>Red, with a red wash: an operation failed.</summary>
        Faulty,
    }

    /// <summary>
    /// The top-bar button handlers read options and accountScreen only when pressed, so BuildTopBar
    /// can run before those readonly fields are assigned.
    /// </summary>
    internal MainScreen(LauncherWorkflow workflow)
    {
        // Throws on null before anything is built, so a screen never exists without its workflow.
        ArgumentNullException.ThrowIfNull(workflow);
        this.workflow = workflow;
        // Captured once: SetWarning prepends this text to every warning for the life of the
        // screen.
        settingsWarning = workflow.SettingsLoadError;

        Name = nameof(MainScreen);
        MouseFilter = MouseFilterEnum.Ignore;

        layout.Name = "Layout";
        layout.MouseFilter = MouseFilterEnum.Ignore;
        layout.AddThemeConstantOverride("separation", 0);
        AddChild(layout);
        // FullRect after AddChild makes the layout column fill the whole screen control.
        layout.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        BuildTopBar();
        BuildBody();

        options = new OptionsDialog(workflow, this);
        AddChild(options);

        accountScreen = new AccountCreationScreen(this);
        AddChild(accountScreen);

        // Repeats every 60 seconds once started; Activate starts it, so nothing probes before the
        // screen is armed.
        probeTimer.WaitTime = ProbeIntervalSeconds;
        probeTimer.Autostart = false;
        probeTimer.OneShot = false;
        probeTimer.Timeout += OnProbeTimerTimeout;
        AddChild(probeTimer);

        // Starts disabled with an "INSTALLER" label and an empty message until the first analysis
        // reaches ApplyAnalysis.
        ShowNotAnalysed();
    }

    internal AnalysisResult? LastAnalysis => lastAnalysis;
    internal OptionsDialog Options => options;
    internal AccountCreationScreen AccountScreen => accountScreen;
    internal Control LayoutRoot => layout;
    internal Button OptionsButton => optionsButton;
    internal Button AccountButton => accountButton;
    internal Button WindowMinimizeButton => minimizeButton;
    internal Button WindowCloseButton => closeButton;
    internal Control DragHandle => dragHandle;
    internal Button DetailsLink => detailsLink;
    internal bool WarningShown => warningLabel.Visible;
    internal bool MessageShown => messagePad.Visible;
    internal string SettingsFilePath => workflow.SettingsFilePath;
    internal string InstallDirectory => workflow.InstallDirectory;
    internal PrimaryActionSlot PrimarySlot => primarySlot;
    internal DetailsPanel Details => details;
    internal string ServerText => statusLine.Text;
    internal bool ServerProbePending => probeInFlight;
    internal string StatusText => messageLabel.Text;

    /// <summary>Every root control with its screen-reader name, in reading order.</summary>
    internal IReadOnlyList<(string Name, Control Node)> DescribeNodes()
    {
        // Order follows the visual reading order: bar, then branding, then the card top to bottom,
        // ending with the details panel's cancel button.
        return
        [
            ("barre superieure", topBar),
            ("poignee de deplacement", dragHandle),
            ("bouton compte", accountButton),
            ("bouton options", optionsButton),
            ("bouton reduire", minimizeButton),
            ("bouton fermer", closeButton),
            ("heros", hero),
            ("marque", brandLabel),
            ("signature", signatureLabel),
            ("carte principale", card),
            ("pastille serveur", serverDot),
            ("ligne d'etat", statusLine),
            ("lien details", detailsLink),
            ("emplacement primaire", primarySlot),
            ("bouton primaire", primarySlot.ActionButton),
            ("pave de message", messagePad),
            ("libelle de message", messageLabel),
            ("avertissement", warningLabel),
            ("panneau details", details),
            ("bouton annuler", details.CancelButton),
        ];
    }

    /// <summary>Whether a download, install or account creation still runs.</summary>
    internal bool HasWorkInFlight => pendingOperations > 0;

    /// <summary>Arms the screen: initial probe, recurring probe and first analysis.</summary>
    internal void Activate()
    {
        // Hooked here rather than in the constructor because GetWindow needs the node in the tree;
        // it ends the macOS minimize workaround.
        GetWindow().FocusEntered += RestoreBorderlessAfterMinimize;
        // The first probe runs immediately; the timer only covers later ones.
        StartServerProbe();
        probeTimer.Start();
        StartAnalysis();
    }

    /// <summary>Stops timers and cancels all in-flight work before teardown.</summary>
    internal void RequestShutdown()
    {
        probeTimer.Stop();
        // Cancelling lifetime would already reach the linked scope; cancelling it first is
        // harmless because Cancel can be called again on a cancelled source.
        workScope?.Cancel();
        lifetime.Cancel();
    }

    /// <summary>Applies a finished analysis and rereads the state through the settings.</summary>
    /// <remarks>
    /// This is the only place that changes the actionable state, so every path that can change
    /// what to do — startup, after an install, after a cancellation, after a settings fix —
    /// goes through it.
    /// </remarks>
    internal void ApplyAnalysis(AnalysisResult analysis)
    {
        // The stage decides everything below: SourceMissing disables the button and shows the
        // message in the red faulty tone, while every other stage gets an enabled button and
        // neutral ink.
        ArgumentNullException.ThrowIfNull(analysis);

        lastAnalysis = analysis;
        // Ends the details panel's busy state before showing the result, since each analysis or
        // install reaches this point when it finishes.
        details.EndOperation();

        var actionable = analysis.Stage != LauncherStage.SourceMissing;
        // ActionTextFor and TooltipFor throw on an unknown stage, so a new LauncherStage value
        // must be added to both switches.
        primarySlot.ShowAction(ActionTextFor(analysis.Stage), actionable, TooltipFor(analysis.Stage));
        SetMessage(analysis.Message,
            actionable ? MessageTone.Neutral : MessageTone.Faulty,
            detail: null);
        SetInstallStatus(DescribeInstallation(analysis));

        // The options dialog gets the same analysis so its own state matches the card.
        options.ApplyAnalysis(analysis);
    }

    /// <summary>Restarts the analysis after something outside the launcher changed its state.</summary>
    internal void RestartAnalysis()
    {
        StartAnalysis();
    }

    /// <summary>
    /// Creates an account while reporting the <b>outcome of this one request</b> back
    /// to its own screen.
    /// </summary>
    /// <remarks>
    /// Success and transport failure must flow to different callbacks: a failed request must not
    /// reset a form that may already have been reopened, nor play the success sound.
    /// </remarks>
    internal void SubmitAccountCreation(
        string login,
        string password,
        Action<AccountCreationResult> onAnswered,
        Action<Exception> onFailure)
    {
        ArgumentNullException.ThrowIfNull(onAnswered);
        ArgumentNullException.ThrowIfNull(onFailure);

        // Uses the lifetime token rather than a work scope, so starting an analysis or install
        // never cancels a pending account request; only shutdown does.
        var cancellation = lifetime.Token;
        // No onCancelled is passed, so a request cancelled at shutdown calls neither callback.
        Observe(
            Task.Run(() => accountService.CreateAccountAsync(login, password, cancellation), cancellation),
            onAnswered,
            onFailure);
    }

    /// <summary>Puts the card in a busy state while an operation runs off the thread.</summary>
    internal void BeginWork(string activity)
    {
        SetMessage(activity, MessageTone.Neutral);
        // Shows the progress bar at zero; ApplyPlanProgress and ApplyInstallProgress then move it.
        primarySlot.ShowProgress(0);
        details.BeginOperation();
        SetDetailsVisible(true);
    }

    /// <summary>Busy state for an operation the launcher does not meter byte by byte.</summary>
    internal void BeginIndeterminateWork(string activity, string buttonLabel)
    {
        SetMessage(activity, MessageTone.Neutral);
        // Keeps a disabled action button instead of a progress bar, with the activity text as its
        // hint, since no ratio will arrive.
        primarySlot.ShowAction(buttonLabel, enabled: false, hint: activity);
        details.BeginOperation();
        SetDetailsVisible(true);
    }

    internal void ApplyPlanProgress(PlanProgress progress)
    {
        // Bytes take precedence over file counts; see RatioOf for the fallback.
        primarySlot.ShowProgress(RatioOf(
            progress.BytesDone, progress.BytesTotal, progress.FilesDone, progress.FilesTotal));
        details.Report(progress.CurrentFile, progress.BytesDone, progress.BytesTotal,
            progress.FilesDone, progress.FilesTotal);
    }

    internal void ApplyInstallProgress(InstallProgress progress)
    {
        // Deleting passes zero bytes so the ratio counts files removed; Verifying shows a full
        // bar; copy phases use bytes, or files when no byte total is known.
        var ratio = progress.Phase switch
        {
            InstallPhase.Deleting => RatioOf(0, 0, progress.FilesDone, progress.FilesTotal),
            InstallPhase.Verifying => 1,
            _ => RatioOf(progress.BytesDone, progress.BytesTotal, progress.FilesDone, progress.FilesTotal),
        };

        primarySlot.ShowProgress(ratio);
        // During deletion the details line is prefixed with "Suppression : " so a removed file is
        // not mistaken for one being copied.
        details.Report(
            progress.Phase == InstallPhase.Deleting ? $"Suppression : {progress.CurrentFile}" : progress.CurrentFile,
            progress.BytesDone, progress.BytesTotal, progress.FilesDone, progress.FilesTotal);
    }

    public override void _ExitTree()
    {
        // Teardown runs the same stop as an explicit shutdown, so tasks cannot outlive the node
        // even if RequestShutdown was never called.
        RequestShutdown();
    }

    // --- Assembly --------------------------------------------------------------------------

    private void BuildTopBar()
    {
        topBar.Name = "TopBar";
        topBar.CustomMinimumSize = new Vector2(0, TopBarHeight);
        topBar.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        topBar.AddThemeStyleboxOverride("panel", ChroniqueMaterialStyleBox.Linear(
            ChroniqueTheme.Wood.Darkened(WoodBandHighlight),
            ChroniqueTheme.HeaderLine.Darkened(WoodBandShadow),
            180f));
        // The bar is the first child of the zero-spacing column, followed directly by the thin
        // underline and then the body.
        layout.AddChild(topBar);

        // Thin line under the wood band.
        var bandEdge = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        bandEdge.CustomMinimumSize = new Vector2(0, BandUnderlineWidth);
        bandEdge.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateBox(
            ChroniqueTheme.Filet, ChroniqueTheme.Filet, 0, 0, 0));
        layout.AddChild(bandEdge);

        // The drag handle is added to the PanelContainer before the margin, so both fill the same
        // rectangle and the button row draws on top; the row's containers ignore the mouse, so a
        // press anywhere except a button reaches the handle.
        dragHandle.Name = "DragHandle";
        dragHandle.MouseFilter = MouseFilterEnum.Stop;
        dragHandle.TooltipText = "Glisser pour deplacer la fenetre.";
        dragHandle.GuiInput += OnDragHandleInput;
        topBar.AddChild(dragHandle);

        var margin = NewMargin(left: SideMargin, top: 0, right: SideMargin, bottom: 0);
        topBar.AddChild(margin);

        var row = NewRow(TopBarSpacing);
        margin.AddChild(row);
        // An expanding spring before the buttons pushes them to the right end of the bar.
        row.AddChild(NewSpring());

        var buttons = NewRow(WindowButtonSpacing);
        buttons.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        buttons.AddThemeConstantOverride("separation", WindowButtonSpacing);
        row.AddChild(buttons);
        buttons.CustomMinimumSize = new Vector2(0, BarButtonSize);

        BuildGlyphButton(accountButton, HudGlyph.Kind.Person, "Creer un compte");
        // The lambda reads accountScreen at press time, after the constructor has assigned it.
        accountButton.Pressed += () => accountScreen.Open();
        buttons.AddChild(accountButton);

        BuildIconButton(optionsButton, ChromeButtons.GearIcon, "Options du jeu");
        optionsButton.Pressed += () => options.Open();
        buttons.AddChild(optionsButton);

        buttons.AddChild(NewBarSeparator());

        BuildWindowButton(minimizeButton, close: false, tooltip: "Reduire dans la barre des taches");
        minimizeButton.Pressed += MinimizeWindow;
        buttons.AddChild(minimizeButton);

        BuildWindowButton(closeButton, close: true, tooltip: "Fermer le launcher");
        // Quits the scene tree directly; _ExitTree then runs RequestShutdown for the in-flight
        // work.
        closeButton.Pressed += () => GetTree().Quit();
        buttons.AddChild(closeButton);
    }

    private void MinimizeWindow()
    {
        var window = GetWindow();
        // Outside macOS the window is minimized with its borderless flag unchanged.
        if (OS.HasFeature("macos"))
        {
            // On macOS the borderless flag is cleared before minimizing;
            // RestoreBorderlessAfterMinimize puts it back.
            window.Borderless = false;
        }

        window.Mode = Window.ModeEnum.Minimized;
    }

    private void RestoreBorderlessAfterMinimize()
    {
        // Focus comes back only once the window is up again; putting the flag back here
        // completes the macOS workaround started in MinimizeWindow.
        var window = GetWindow();
        // Runs on every focus gain, so it checks that the flag is actually cleared and the window
        // is no longer minimized before restoring it; other focus events leave the window alone.
        if (OS.HasFeature("macos") && !window.Borderless && window.Mode != Window.ModeEnum.Minimized)
        {
            window.Borderless = true;
        }
    }

    private void BuildBody()
    {
        var body = NewMargin(SideMargin, BodyTopMargin, SideMargin, BodyBottomMargin);
        // The body takes all height below the bar, so the hero can expand and the card sits at the
        // bottom.
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        layout.AddChild(body);

        var column = NewColumn(BlockSpacing);
        body.AddChild(column);

        BuildHero(column);
        BuildCard(column);
    }

    private void BuildHero(Container parent)
    {
        hero.Name = "Hero";
        hero.MouseFilter = MouseFilterEnum.Ignore;
        // ExpandFill on the hero and ShrinkEnd on the card make the hero absorb spare height,
        // keeping the card pinned to the bottom of the window.
        hero.SizeFlagsVertical = SizeFlags.ExpandFill;
        parent.AddChild(hero);

        var row = NewRow(HeroRuleSpacing);
        row.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hero.AddChild(row);

        var text = NewColumn(HeroLineSpacing);
        row.AddChild(text);

        // Loaded from the project resources at build time; the label "BELVORO" is shown under it
        // as well.
        brandLogo.Texture = GD.Load<Texture2D>("res://Assets/Ui/logo.png");
        // IgnoreSize lets the minimum height set below decide the logo's size, with the aspect
        // kept and centred.
        brandLogo.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        brandLogo.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        brandLogo.CustomMinimumSize = new Vector2(0, BrandLogoHeight);
        text.AddChild(brandLogo);

        ConfigureLabel(brandLabel, "BELVORO", BrandFontSize, ChroniqueTheme.OnWood, ChroniqueTheme.Display);
        text.AddChild(brandLabel);
        ConfigureLabel(signatureLabel, "LAUNCHER", SignatureFontSize,
            new Color(ChroniqueTheme.OnWood, MutedOnWoodAlpha), ChroniqueTheme.BarlowSemiBold);
        text.AddChild(signatureLabel);
    }

    private void BuildCard(Container parent)
    {
        card.Name = "Card";
        card.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        card.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateSurfaceBox(
            ChroniqueTheme.Surface, ChroniqueTheme.Filet, ChroniqueTheme.PrimaryCardCornerRadius, CardBorderWidth, 0f, ChroniqueTheme.SurfaceGradient));
        parent.AddChild(card);

        var margin = NewMargin(CardSideMargin, CardVerticalMargin, CardSideMargin, CardVerticalMargin);
        card.AddChild(margin);

        var column = NewColumn(CardLineSpacing);
        margin.AddChild(column);

        var statusRow = NewRow(DotSpacing);
        column.AddChild(statusRow);
        serverDot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        statusRow.AddChild(serverDot);
        ConfigureLabel(statusLine, string.Empty, StatusFontSize, ChroniqueTheme.Ink, ChroniqueTheme.BarlowSemiBold);
        // The status line can be long, so it is trimmed with an ellipsis; the full text and probe
        // detail are in its tooltip via RefreshStatusLine.
        statusLine.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        statusLine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        statusRow.AddChild(statusLine);

        detailsLink.Alignment = HorizontalAlignment.Right;
        detailsLink.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        detailsLink.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        detailsLink.CustomMinimumSize = new Vector2(0, 16);
        ChroniqueTheme.StyleLink(detailsLink, CaptionFontSize);
        // Toggles the panel and, through SetDetailsVisible, keeps the link text in step with it.
        detailsLink.Pressed += () => SetDetailsVisible(!details.Visible);
        statusRow.AddChild(detailsLink);

        column.AddChild(primarySlot);
        // Every press routes through OnPrimaryPressed, which picks analysis, launch or install
        // from lastAnalysis.
        primarySlot.ActionButton.Pressed += OnPrimaryPressed;

        messagePad.Name = "MessagePad";
        messagePad.MouseFilter = MouseFilterEnum.Ignore;
        // Hidden until SetMessage gets a non-empty text.
        messagePad.Visible = false;
        column.AddChild(messagePad);

        ConfigureLabel(messageLabel, string.Empty, MessageFontSize, ChroniqueTheme.Ink);
        messageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        messageLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // ReserveLines reads the theme font, so it must run after ConfigureLabel has styled the
        // label.
        ReserveLines(messageLabel, MessageFontSize, WrappedLineReserve);
        messagePad.AddChild(messageLabel);

        ConfigureLabel(warningLabel, string.Empty, MessageFontSize, ChroniqueTheme.AccentDeep);
        warningLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        warningLabel.VerticalAlignment = VerticalAlignment.Top;
        warningLabel.Visible = false;
        ReserveLines(warningLabel, MessageFontSize, WrappedLineReserve);
        column.AddChild(warningLabel);

        details.Visible = false;
        column.AddChild(details);
        details.CancelButton.Pressed += OnCancelPressed;

        // Sets the initial link text as well as hiding the panel.
        SetDetailsVisible(false);
    }

    /// <summary>Round HUD button holding one glyph; the whole disc is the clickable area.</summary>
    private static void BuildGlyphButton(Button button, HudGlyph.Kind glyph, string tooltip)
    {
        // The glyph is drawn in the wood text colour and inset by PlaceBarIcon.
        PlaceBarIcon(button, new HudGlyph(glyph, ChroniqueTheme.OnWood), tooltip);
    }

    /// <summary>Round button holding a themed icon, tinted in the wood text colour.</summary>
    private static void BuildIconButton(Button button, Texture2D texture, string tooltip)
    {
        var icon = new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = ChroniqueTheme.OnWood,
        };

        PlaceBarIcon(button, icon, tooltip);
    }

    private static void PlaceBarIcon(Button button, Control icon, string tooltip)
    {
        // Skinning first sets the 30 by 30 size; the icon then fills the button minus
        // BarGlyphInset on each side, an 18 by 18 area.
        SkinBarButton(button, tooltip);

        // Ignore lets clicks on the icon reach the button underneath.
        icon.MouseFilter = MouseFilterEnum.Ignore;
        icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        icon.OffsetLeft = BarGlyphInset;
        icon.OffsetTop = BarGlyphInset;
        icon.OffsetRight = -BarGlyphInset;
        icon.OffsetBottom = -BarGlyphInset;
        button.AddChild(icon);
    }

    private static void BuildWindowButton(Button button, bool close, string tooltip)
    {
        SkinBarButton(button, tooltip);

        if (close)
        {
            // The close button gets its look from ChromeButtons and returns early, so only the
            // minimize button draws its own glyph.
            ChromeButtons.StyleClose(button);
            return;
        }

        // Drawn on every redraw of the button, so the dash follows any size change.
        button.Draw += () => PaintMinimizeGlyph(button);
    }

    /// <summary>Dash across the centre: drawn rather than typed, so it sits on the disc centre.</summary>
    private static void PaintMinimizeGlyph(Control target)
    {
        // For a 30 by 30 button the centre is (15, 15) and the dash runs from x 10 to x 20 at y
        // 15.
        var centre = target.Size / 2;
        target.DrawLine(
            new Vector2(centre.X - WindowGlyphArm, centre.Y),
            new Vector2(centre.X + WindowGlyphArm, centre.Y),
            ChroniqueTheme.OnWood, WindowGlyphThickness, antialiased: true);
    }

    /// <summary>Empty face and an accent fill on hover: the family of every bar button.</summary>
    private static void SkinBarButton(Button button, string tooltip)
    {
        button.Text = string.Empty;
        button.TooltipText = tooltip;
        button.CustomMinimumSize = new Vector2(BarButtonSize, BarButtonSize);
        // No focus mode, so bar buttons never take keyboard focus or show a focus ring.
        button.FocusMode = Control.FocusModeEnum.None;
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        button.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        // Normal, focus and disabled faces are empty, so only hover and pressed draw the rounded
        // accent fill.
        button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("disabled", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("hover", ChroniqueMaterialStyleBox.Linear(
            ChroniqueTheme.AccentHover, ChroniqueTheme.Accent, 180f,
            7, 0f, (BarButtonBorderWidth, ChroniqueTheme.AccentBorder)));
        button.AddThemeStyleboxOverride("pressed", ChroniqueMaterialStyleBox.Linear(
            ChroniqueTheme.AccentDeep, ChroniqueTheme.AccentBorder, 180f,
            7, 0f, (BarButtonBorderWidth, ChroniqueTheme.AccentBorder)));
    }

    /// <summary>Thin low-contrast rule between two buttons of the same bar.</summary>
    private static PanelContainer NewBarSeparator()
    {
        var separator = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(BarSeparatorWidth, BarSeparatorHeight),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };

        // Color is a struct, so changing the alpha here affects only this copy, not
        // ChroniqueTheme.Filet.
        var mark = ChroniqueTheme.Filet;
        mark.A = SeparatorAlpha;
        separator.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateBox(mark, mark, 0, 0, 0));
        return separator;
    }

    private void OnDragHandleInput(InputEvent @event)
    {
        // A left press records the grip and starts dragging; its release sets dragging back to
        // false; both return without moving.
        if (@event is InputEventMouseButton press && press.ButtonIndex == MouseButton.Left)
        {
            dragging = press.Pressed;
            if (press.Pressed)
            {
                // The grip is the pointer's offset from the window's corner, in screen
                // coordinates: pointer (500, 300) with the window at (400, 250) gives (100, 50).
                dragGrip = DisplayServer.MouseGetPosition() - GetWindow().Position;
            }

            return;
        }

        if (dragging && @event is InputEventMouseMotion)
        {
            // Keeps that offset fixed: the pointer moving to (520, 310) puts the window at (420,
            // 260).
            GetWindow().Position = DisplayServer.MouseGetPosition() - dragGrip;
        }
    }

    // --- Helpers ---------------------------------------------------------------------------

    private static void ConfigureLabel(
        Label label,
        string text,
        int fontSize,
        Color color,
        FontFile? font = null,
        HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        label.Text = text;
        ChroniqueTheme.StyleLabel(label, fontSize, color, font, alignment);
        // Labels ignore the mouse so they never block clicks on what lies beneath; tooltips set on
        // them still need that filter to change.
        label.MouseFilter = MouseFilterEnum.Ignore;
    }

    private static void ReserveLines(Label label, int fontSize, int lines)
    {
        var font = label.GetThemeFont("font");
        // Height of one line is the font's height at this size plus the theme line spacing; with a
        // 20-pixel line and no extra spacing, two lines reserve 40 pixels.
        var height = font.GetHeight(fontSize) + label.GetThemeConstant("line_spacing");
        // Only the height changes; any minimum width already set is kept.
        label.CustomMinimumSize = new Vector2(label.CustomMinimumSize.X, height * lines);
    }

    private static MarginContainer NewMargin(float left, float top, float right, float bottom)
    {
        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", (int)left);
        margin.AddThemeConstantOverride("margin_top", (int)top);
        margin.AddThemeConstantOverride("margin_right", (int)right);
        margin.AddThemeConstantOverride("margin_bottom", (int)bottom);
        return margin;
    }

    private static HBoxContainer NewRow(int separation)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", separation);
        return row;
    }

    private static VBoxContainer NewColumn(int separation)
    {
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", separation);
        return column;
    }

    private static Control NewSpring() => new() { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };

    private void ShowNotAnalysed()
    {
        // Same look as the first stage before an analysis exists: disabled, with a hint that the
        // check is running.
        primarySlot.ShowAction("INSTALLER", enabled: false, hint: "Verification du jeu en cours.");
        SetMessage(string.Empty, MessageTone.Quiet);
        // Passing null still shows the settings load error, if any, since SetWarning always
        // includes it.
        SetWarning(null);
        SetInstallStatus("verification du jeu…");
    }

    private void SetMessage(string text, MessageTone tone, string? detail = null)
    {
        messageLabel.Text = text;
        // The tooltip carries the detail after a blank line, so a failure shows its exception text
        // on hover while the label stays short.
        messageLabel.TooltipText = detail is { Length: > 0 } ? $"{text}\n\n{detail}" : text;
        messagePad.Visible = text.Length > 0;
        // An empty text hides the pad and skips styling, so the tone has no effect for empty
        // messages.
        if (text.Length == 0)
        {
            return;
        }

        messageLabel.AddThemeColorOverride("font_color", tone switch
        {
            MessageTone.Faulty => ChroniqueTheme.Danger,
            MessageTone.Quiet => ChroniqueTheme.InkMuted,
            _ => ChroniqueTheme.Ink,
        });

        // A faulty tone gets a translucent red wash with a red border; every other tone uses the
        // inset panel colours.
        messagePad.AddThemeStyleboxOverride("panel", tone is MessageTone.Faulty
            ? ChroniqueTheme.CreateBox(
                new Color(ChroniqueTheme.Danger, FaultyWashAlpha), ChroniqueTheme.Danger,
                7, 1, MessagePadding)
            : ChroniqueTheme.CreateBox(
                ChroniqueTheme.Inset, ChroniqueTheme.Border,
                7, 1, MessagePadding));
    }

    private void SetInstallStatus(string text)
    {
        installStatusPart = text;
        RefreshStatusLine();
    }

    private void SetServerStatus(string text, string detail = "")
    {
        serverStatusPart = text;
        serverStatusDetail = detail;
        RefreshStatusLine();
    }

    private void RefreshStatusLine()
    {
        // Yields for example "Serveur en ligne · jeu a jour".
        statusLine.Text = string.Join(StatusSeparator, serverStatusPart, installStatusPart);
        // The probe detail, when present, goes on a second tooltip line below the visible text.
        statusLine.TooltipText = serverStatusDetail.Length > 0
            ? $"{statusLine.Text}\n{serverStatusDetail}"
            : statusLine.Text;
    }

    private void SetWarning(string? warning)
    {
        var lines = new List<string>();
        // The settings load error always comes first and survives every call, so a later warning
        // cannot hide it.
        if (!string.IsNullOrEmpty(settingsWarning))
        {
            lines.Add(settingsWarning);
        }

        if (!string.IsNullOrEmpty(warning))
        {
            lines.Add(warning);
        }

        warningLabel.Text = string.Join('\n', lines);
        // Hidden when both sources are null or empty, so the label takes no space.
        warningLabel.Visible = lines.Count > 0;
    }

    private void SetDetailsVisible(bool visible)
    {
        details.Visible = visible;
        detailsLink.Text = visible ? "Masquer les details" : "Afficher les details";
    }

    private static string ActionTextFor(LauncherStage stage)
    {
        return stage switch
        {
            LauncherStage.SourceMissing => "INSTALLER",
            LauncherStage.NotInstalled => "INSTALLER",
            LauncherStage.Interrupted => "REPRENDRE",
            LauncherStage.UpdateAvailable => "METTRE A JOUR",
            LauncherStage.UpToDate => "JOUER",
            _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "Etat d'installation inconnu."),
        };
    }

    private static string TooltipFor(LauncherStage stage)
    {
        return stage switch
        {
            LauncherStage.SourceMissing => "Le contenu du jeu est introuvable : voir le message ci-dessous.",
            LauncherStage.NotInstalled => "Installer le jeu.",
            LauncherStage.Interrupted => "Reprendre l'installation la ou elle s'est arretee.",
            LauncherStage.UpdateAvailable => "Telecharger la mise a jour.",
            LauncherStage.UpToDate => "Lancer le jeu.",
            _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "Etat d'installation inconnu."),
        };
    }

    private static string DescribeInstallation(AnalysisResult analysis)
    {
        return analysis.Stage switch
        {
            LauncherStage.SourceMissing => "installation indisponible",
            LauncherStage.NotInstalled => $"jeu non installe ({ByteFormat.Describe(analysis.BytesToCopy)})",
            LauncherStage.Interrupted => $"installation a reprendre ({ByteFormat.Describe(analysis.BytesToCopy)})",
            LauncherStage.UpdateAvailable => $"mise a jour disponible ({ByteFormat.Describe(analysis.BytesToCopy)})",
            _ => "jeu a jour",
        };
    }

    private static double RatioOf(long bytesDone, long bytesTotal, int filesDone, int filesTotal)
    {
        // With 50 of 200 bytes done the ratio is 0.25; with no byte total, 3 of 12 files also
        // gives 0.25, and with neither total it is 0.
        if (bytesTotal > 0)
        {
            return (double)bytesDone / bytesTotal;
        }

        return filesTotal > 0 ? (double)filesDone / filesTotal : 0;
    }

    // --- Actions ---------------------------------------------------------------------------

    private void OnPrimaryPressed()
    {
        // Before the first analysis finishes the button is disabled; once it has failed, the
        // re-enabled button retries it.
        if (lastAnalysis is null)
        {
            StartAnalysis();
            return;
        }

        if (lastAnalysis.Stage == LauncherStage.UpToDate)
        {
            LaunchGame();
            return;
        }

        StartInstall(VerificationMode.SizeOnly, activity: "Mise a jour en cours…");
    }

    private void OnCancelPressed()
    {
        var scope = workScope;
        // No scope means nothing to cancel; an already-cancelled scope is ignored so repeated
        // presses do not rewrite the message.
        if (scope is null || scope.IsCancellationRequested)
        {
            return;
        }

        SetMessage("Annulation demandee…", MessageTone.Quiet);
        // The worker sees the token and the task ends as cancelled; OnWorkCancelled then reruns
        // the analysis.
        scope.Cancel();
    }

    private void OnProbeTimerTimeout()
    {
        // A probe still running when the timer fires is left to finish; the next tick tries again.
        if (!probeInFlight)
        {
            StartServerProbe();
        }
    }

    private void StartServerProbe()
    {
        probeInFlight = true;
        // The dot and text show the checking state until the task reports back.
        serverDot.SetStatus(ServerStatus.Unknown);
        SetServerStatus("Serveur : verification…");

        // Probes use the lifetime token, so cancelling an install or analysis leaves them running.
        var cancellation = lifetime.Token;
        var probe = Task.Run(
            () => ServerProbe.ProbeAsync(ProbeTimeout, workflow.InstallDirectory, cancellation), cancellation);

        Observe(probe,
            result =>
            {
                // Each of the three endings clears probeInFlight, so a failed or cancelled probe
                // never blocks later ticks.
                probeInFlight = false;
                serverDot.SetStatus(result.Status);
                var label = result.Status switch
                {
                    ServerStatus.Online => "Serveur en ligne",
                    ServerStatus.Offline => "Serveur hors ligne",
                    _ => "Serveur : etat inconnu",
                };
                // The tooltip detail reads as the probed address, a dash, then the probe's own
                // detail text.
                SetServerStatus(label, $"{result.Address} — {result.Detail}");
            },
            exception =>
            {
                probeInFlight = false;
                serverDot.SetStatus(ServerStatus.Unknown);
                SetServerStatus("Serveur : etat inconnu", exception.Message);
                GD.PushError($"[Belvoro] Sonde du serveur : {exception}");
            },
            onCancelled: () => probeInFlight = false);
    }

    private void StartAnalysis()
    {
        // A source problem is shown at once without opening a scope, so any operation already
        // running is not cancelled by it.
        var problem = workflow.DescribeSourceProblem();
        if (problem is not null)
        {
            ApplyAnalysis(SourceMissingAnalysis(problem));
            return;
        }

        // Opening the scope cancels any previous analysis or install before this one starts.
        var scope = OpenWorkScope();
        BeginWork("Verification du jeu…");
        // Progress reports go through the safe wrapper so late reports after teardown are dropped.
        var progress = new ThrottledProgress<PlanProgress>(ApplyPlanProgressSafely, 80);
        var cancellation = scope.Token;

        var analysis = Task.Run(() => workflow.AnalyseAsync(progress, cancellation), cancellation);

        // Success goes straight to ApplyAnalysis, which ends the busy state and sets the button.
        Observe(analysis, ApplyAnalysis,
            onFailure: exception => ReportFailure("Verification du jeu impossible", exception),
            onCancelled: OnWorkCancelled);
    }

    private void StartInstall(VerificationMode mode, string activity)
    {
        var scope = OpenWorkScope();
        BeginWork(activity);
        var planProgress = new ThrottledProgress<PlanProgress>(ApplyPlanProgressSafely, 80);
        var installProgress = new ThrottledProgress<InstallProgress>(ApplyInstallProgressSafely, 80);
        var cancellation = scope.Token;

        var install = Task.Run(
            () => workflow.InstallAsync(mode, planProgress, installProgress, cancellation), cancellation);

        Observe(install,
            outcome =>
            {
                ApplyAnalysis(outcome.Analysis);
                // FilesCopied decides the wording; a run that copied nothing reports there was
                // nothing to download.
                SetMessage(outcome.Result.FilesCopied > 0
                    ? $"Termine — {ByteFormat.Describe(outcome.Result.BytesCopied)} telecharges."
                    : "Termine — rien a telecharger.", MessageTone.Neutral);
            },
            onFailure: exception => ReportFailure("L'installation a echoue", exception),
            onCancelled: OnWorkCancelled);
    }

    private void LaunchGame()
    {
        GameStartResult result;
        try
        {
            // Runs on the main thread; any exception is shown as a failure with its text in the
            // tooltip.
            result = workflow.Play();
        }
        catch (Exception exception)
        {
            ReportFailure("Lancement impossible", exception);
            return;
        }

        // A refusal leaves the scene on screen: the message says why and the offer stays
        // in place.
        SetMessage(result.Message, result.Started ? MessageTone.Neutral : MessageTone.Faulty);
        // Only a refusal is also logged as a warning; a started game just shows its message.
        if (!result.Started)
        {
            GD.PushWarning($"[Belvoro] Lancement refuse : {result.Message}");
        }
    }

    /// <summary>
    /// After a cancel the analysis reruns so the button reflects what remains on disk;
    /// StartAnalysis opens a new scope, so it must come after the cancelled one ended. The
    /// message follows it, so the busy state does not overwrite it before the analysis ends.
    /// A scope replaced by a newer operation, or cancelled by shutdown, reruns nothing: the
    /// screen belongs to that operation, or to teardown.
    /// </summary>
    private void OnWorkCancelled()
    {
        // A scope that is not cancelled belongs to a newer operation, and a cancelled lifetime
        // means teardown; in both cases this late cancellation is ignored. A null scope passes
        // through.
        if (workScope is { IsCancellationRequested: false } || lifetime.IsCancellationRequested)
        {
            return;
        }

        details.EndOperation();
        StartAnalysis();
        SetMessage("Operation annulee.", MessageTone.Quiet);
    }

    private void ReportFailure(string what, Exception exception)
    {
        // Leaves the busy state and re-enables the button with the last known stage's label, or
        // the install label if no analysis has finished, so pressing it retries.
        details.EndOperation();
        primarySlot.ShowAction(ActionTextFor(lastAnalysis?.Stage ?? LauncherStage.NotInstalled),
            enabled: true, hint: "Relancer l'operation.");
        // The short text asks the user to retry; the exception message is kept for the hover
        // tooltip only.
        SetMessage($"{what}. Reessaie ; le detail s'affiche au survol.", MessageTone.Faulty, exception.Message);
        GD.PushError($"[Belvoro] {what} : {exception}");
    }

    /// <summary>
    /// Opens the token for the next operation and cancels the previous one: only one
    /// long-running action runs at a time, so the opened scope is the only live one.
    /// </summary>
    private CancellationTokenSource OpenWorkScope()
    {
        // Cancelling first means a late result of the previous operation arrives as cancelled and
        // goes to its onCancelled, not to the success path. Disposing it drops its link to
        // lifetime.
        workScope?.Cancel();
        workScope?.Dispose();
        // Linking to lifetime means shutdown cancels this operation without needing the field.
        workScope = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        return workScope;
    }

    private static AnalysisResult SourceMissingAnalysis(string problem)
    {
        // Carries the problem text as its message with no packs and zero counts, so
        // DescribeInstallation shows the installation as unavailable without a size.
        return new AnalysisResult(
            LauncherStage.SourceMissing,
            problem,
            Array.Empty<PackSummary>(),
            0,
            0,
            0,
            0,
            string.Empty,
            string.Empty,
            null);
    }

    /// <summary>Drops a progress report that a late worker sends after teardown.</summary>
    private void ApplyPlanProgressSafely(PlanProgress progress)
    {
        // Checks the node is still valid and the slot is still in progress mode, so a report
        // arriving after the operation ended does not redraw the progress bar.
        if (GodotObject.IsInstanceValid(this) && primarySlot.IsWorking)
        {
            ApplyPlanProgress(progress);
        }
    }

    /// <summary>Drops a progress report that a late worker sends after teardown.</summary>
    private void ApplyInstallProgressSafely(InstallProgress progress)
    {
        // Same guard as the plan variant, for install reports.
        if (GodotObject.IsInstanceValid(this) && primarySlot.IsWorking)
        {
            ApplyInstallProgress(progress);
        }
    }

    /// <summary>
    /// Routes a task's outcome to exactly one of the three callbacks, on the main thread.
    /// Cancellation is told apart from failure because they demand different endings: one is
    /// a button the user pressed, the other an exception to surface.
    /// </summary>
    private void Observe<T>(Task<T> task, Action<T> onSuccess, Action<Exception> onFailure, Action? onCancelled = null)
    {
        // Counted before the task can finish, so HasWorkInFlight is true from the moment work is
        // handed here.
        pendingOperations++;

        // The continuation runs synchronously on whatever thread completes the task and only
        // queues a deferred call, so all three callbacks run on the main thread.
        task.ContinueWith(
            completed => Callable.From(() =>
            {
                // Decremented before the validity check, so the count still balances when the node
                // was freed in between.
                pendingOperations--;
                if (!GodotObject.IsInstanceValid(this))
                {
                    return;
                }

                // Cancellation is checked first; a task that threw OperationCanceledException for
                // its own token ends as canceled, not faulted.
                if (completed.IsCanceled)
                {
                    onCancelled?.Invoke();
                    return;
                }

                var failure = completed.Exception;
                if (failure is not null)
                {
                    // The AggregateException wrapper is unwrapped to its innermost exception, so
                    // messages and logs show the real error.
                    onFailure(failure.GetBaseException());
                    return;
                }

                // Reading Result is safe here because the task is neither canceled nor faulted.
                onSuccess(completed.Result);
            }).CallDeferred(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
