/*
 * Builds and runs a full-window options modal for the launcher. It has a veil over the screen, a
 * card with a header, and a left column of three toggle buttons, each showing one scrolling page.
 * A footer carries the version and the last status message. All controls are built once in the
 * constructor. Open and ApplyAnalysis then refresh them from workflow.Settings and the screen's
 * latest AnalysisResult. Theme, pack and install-directory changes are written to
 * workflow.Settings and saved at once. Pack and directory changes then restart the screen's
 * analysis, and RefreshAvailability locks the controls while screen.HasWorkInFlight is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using BrabeVio.App.UI;
using BrabeVio.App.UI.Chronique;
using BrabeVio.Core.Settings;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// Le dialogue des options — GENERAL, PACKS, REPERTOIRE DU JEU — dans son contenant
/// de modale Chronique : voile qui matifie le fond, carte, en-tete avec roue dentee et croix,
/// navigation a onglets. Les reglages du launcher — dossier d'installation, theme — y vivent et
/// se changent sur place. Le dialogue ne telecharge rien : il affiche ce que l'index publie et
/// l'analyse deja faite, persiste les choix sur chaque changement, puis demande une nouvelle
/// analyse apres un changement de selection ou de dossier. Fermer sans rien changer
/// n'ecrit aucun fichier.
/// </summary>
internal sealed partial class OptionsDialog : Control
{
    /// <summary>
    /// These two caps go to the BoundedCenterBox that hosts the card, so the card never grows past
    /// 1320 by 600.
    /// </summary>
    private const float CardMaximumWidth = 1320.0f;
    private const float CardMaximumHeight = 600.0f;

    /// <summary>
    /// Le plafond de hauteur d'une page : au-dela, son contenu defile.
    /// </summary>
    internal const float PageMaximumHeight = 430.0f;

    /// <summary>
    /// CardPadding pads the left, top and right of the body and the sides and bottom of the footer.
    /// FooterSpacing is both the body's bottom margin and the gap between the footer labels.
    /// </summary>
    private const int CardPadding = 28;
    private const int BodySpacing = 24;
    private const float NavWidth = 248.0f;
    private const float NavHeight = 48.0f;
    private const int NavSpacing = 12;
    private const float FiletWidth = 3.0f;
    private const float PageMinimumWidth = 600.0f;
    private const int RowSpacing = 10;
    private const int FooterSpacing = 16;
    /// <summary>
    /// Only the alpha channel of the theme's Wood colour is replaced by this value when the veil is
    /// built.
    /// </summary>
    private const float VeilOpacity = 0.62f;

    /// <summary>
    /// workflow owns the settings, Save, the install directory and free-space checks. screen
    /// supplies the last analysis, the busy flag and RestartAnalysis.
    /// </summary>
    private readonly LauncherWorkflow workflow;
    private readonly MainScreen screen;
    private readonly ColorRect veil = new ColorRect();
    private readonly MarginContainer frame = new MarginContainer();
    private readonly PanelContainer card = new PanelContainer();
    private readonly HBoxContainer bodyRow = new HBoxContainer();
    private readonly Panel header;
    private readonly TextureRect gear = new TextureRect
    {
        Texture = ChromeButtons.GearIcon,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        Modulate = ChroniqueTheme.OnWood,
        MouseFilter = MouseFilterEnum.Ignore
    };
    private readonly CloseCrossButton close = new CloseCrossButton("Fermer les options (Echap)");
    private readonly Panel navFilet = new Panel();
    private readonly Label versionLabel = new Label();
    private readonly Label statusLabel = new Label();
    /// <summary>
    /// These three dictionaries are keyed by tab and filled by BuildNavButton and BuildPage.
    /// NavButtonFor, PageFor and PageContentFor index them directly, so asking for a tab that was
    /// never built throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<OptionsTab, Button> navButtons = new Dictionary<OptionsTab, Button>();
    private readonly Dictionary<OptionsTab, ScrollContainer> pages = new Dictionary<OptionsTab, ScrollContainer>();
    private readonly Dictionary<OptionsTab, VBoxContainer> pageContents = new Dictionary<OptionsTab, VBoxContainer>();
    private readonly OptionRow updateRow;
    private readonly OptionRow themeRow;
    private readonly OptionButton themePicker = new OptionButton();
    private readonly Label packsSummary = new Label();
    /// <summary>
    /// Rows are kept in the same order as the last PackLine list they were rebuilt from. SameIds
    /// depends on that order to decide whether a rebuild is needed.
    /// </summary>
    private readonly List<PackRow> packRows = new List<PackRow>();
    private readonly OptionPathRow installRow;
    private readonly FileDialog browser = new FileDialog();
    /// <summary>
    /// Only SelectTab writes this field.
    /// </summary>
    private OptionsTab active;
    /// <summary>
    /// Set only by ApplyAnalysis. While it is null, the directory note falls back to catalogue
    /// sizes and the update note reports an unknown published version.
    /// </summary>
    private AnalysisResult? lastAnalysis;

    internal OptionsDialog(LauncherWorkflow workflow, MainScreen screen)
    {
        // Both dependencies are used throughout, from the first refresh calls at the end of this
        // constructor, so null is rejected up front.
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(screen);

        this.workflow = workflow;
        this.screen = screen;

        Name = nameof(OptionsDialog);
        Visible = false;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Le dialogue arrete les clics destines a l'ecran qu'il recouvre.
        MouseFilter = MouseFilterEnum.Stop;

        // The header has to exist before BuildFrame runs, because BuildFrame adds it as the first
        // child of the card's column.
        header = ModalLayout.CreateHeader("OPTIONS DU JEU", gear, close);

        // The three rows are created before the page builders run, because those builders attach
        // controls to them and add them to the pages.
        updateRow = new OptionRow(
            "Mise a jour du launcher",
            "Le launcher compare sa version a celle annoncee par l'index publie. Hors editeur, il se remplace au demarrage " +
                "par la version publiee pour sa plateforme, puis redemarre.");
        themeRow = new OptionRow(
            "Theme de l'interface",
            "Habillage du launcher. Il lui est propre : changer le theme du jeu ne le suit pas, et changer celui-ci ne touche pas au jeu.");

        installRow = new OptionPathRow(
            "Dossier d'installation",
            "Ou le jeu est copie. Par defaut sous le profil local de l'utilisateur, donc inscriptible sans elevation de privileges.",
            LauncherWorkflow.DefaultInstallDirectory);

        // Order matters here. BuildFrame adds the nav column and the divider to bodyRow, so each
        // page added later by BuildPage lands to their right.
        BuildFrame();
        BuildGeneralPage();
        BuildPacksPage();
        BuildDirectoryPage();
        BuildBrowser();

        // This makes General the only visible page, and its button the only pressed one.
        SelectTab(OptionsTab.General);
        // A null analysis builds the pack rows from the local catalogue and the saved selection.
        // RefreshAvailability can then lock them, including the required base pack.
        RefreshPacks(null);
        RefreshFromSettings();
        RefreshAvailability();
    }

    /// <summary>L'onglet affiche.</summary>
    internal OptionsTab ActiveTab => active;

    /// <summary>La plaque pleine fenetre qui porte la carte.</summary>
    internal Control LayoutRoot => frame;

    /// <summary>La croix de fermeture.</summary>
    internal CloseCrossButton CloseButton => close;

    /// <summary>La version affichee en pied.</summary>
    internal string VersionText => versionLabel.Text;

    /// <summary>La ligne d'etat.</summary>
    internal string StatusText => statusLabel.Text;

    /// <summary>La synthese des packs.</summary>
    internal string PacksSummaryText => packsSummary.Text;

    /// <summary>Les controles a inspecter.</summary>
    internal IReadOnlyList<(string Label, Control Node)> DescribeNodes()
    {
        // Pack rows are not listed here; DescribePackRows exposes them separately. Nav buttons and
        // pages are appended in the dictionaries' enumeration order.
        var nodes = new List<(string Label, Control Node)>
        {
            ("modale — voile", veil),
            ("modale — carte", card),
            ("modale — bandeau", header),
            ("modale — roue dentee", gear),
            ("modale — croix de fermeture", close),
            ("modale — filet de navigation", navFilet),
            ("modale — version", versionLabel),
            ("modale — ligne de retour", statusLabel),
            ("general — mise a jour", updateRow),
            ("packs — synthese", packsSummary),
            ("repertoire — installation", installRow)
        };
        foreach (KeyValuePair<OptionsTab, Button> navButton in navButtons)
        {
            nodes.Add(($"navigation — {navButton.Key}", navButton.Value));
        }
        foreach (KeyValuePair<OptionsTab, ScrollContainer> page in pages)
        {
            nodes.Add(($"page — {page.Key}", page.Value));
        }
        return nodes;
    }

    /// <summary>Les lignes de l'onglet PACKS : identifiant, obligation, ligne et commande.</summary>
    internal IReadOnlyList<(string Id, bool Required, OptionRow Row, ChroniqueSwitch Switch)> DescribePackRows()
    {
        // ToArray takes a snapshot, so a later RebuildPackRows does not change a list that was
        // already returned.
        return packRows
            .Select(row => (row.Id, row.Required, row.Row, row.Toggle))
            .ToArray();
    }

    /// <summary>Le bouton de navigation d'un onglet.</summary>
    internal Button NavButtonFor(OptionsTab tab)
    {
        // Throws KeyNotFoundException for a tab without a button.
        return navButtons[tab];
    }

    /// <summary>La page d'un onglet.</summary>
    internal ScrollContainer PageFor(OptionsTab tab)
    {
        return pages[tab];
    }

    /// <summary>Le contenu defilable d'un onglet.</summary>
    internal Control PageContentFor(OptionsTab tab)
    {
        return pageContents[tab];
    }

    /// <summary>Ouvre le dialogue sur le dernier etat connu.</summary>
    internal void Open()
    {
        // Settings are read first. ApplyAnalysis then recomputes the directory note with the
        // screen's latest analysis, which may be null if none has finished yet.
        RefreshFromSettings();
        ApplyAnalysis(screen.LastAnalysis);
        // Clearing the status means a message from an earlier session does not reappear when the
        // dialog is reopened.
        SetStatus(string.Empty, ChroniqueTheme.InkMuted);
        Visible = true;
        // MoveToFront draws the dialog above the other children of its parent.
        MoveToFront();
    }

    /// <summary>Ferme le dialogue sans rien changer.</summary>
    internal void RequestClose()
    {
        // The native folder browser is hidden along with the dialog, so it does not stay open
        // after its owner has closed.
        browser.Hide();
        Visible = false;
    }

    /// <summary>Applique un nouveau resultat d'analyse.</summary>
    internal void ApplyAnalysis(AnalysisResult? analysis)
    {
        lastAnalysis = analysis;
        RefreshPacks(analysis);
        RefreshDirectoryNotes();
        RefreshUpdateNote();
        RefreshAvailability();
    }

    /// <inheritdoc />
    public override void _Input(InputEvent @event)
    {
        // _Input still receives events while the dialog is hidden. Returning early leaves Escape
        // to the rest of the UI.
        if (!Visible)
        {
            return;
        }
        // Only key-down events match, because Pressed must be true. AcceptEvent then stops Escape
        // from reaching any other handler.
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            RequestClose();
            AcceptEvent();
        }
    }

    private void BuildFrame()
    {
        // Le voile capture les clics du fond et matifie l'ecran derriere la boite.
        Color veilColour = ChroniqueTheme.Wood;
        // Godot's Color is a struct, so this changes the local copy and not the shared theme
        // colour.
        veilColour.A = VeilOpacity;
        veil.Color = veilColour;
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop means clicks on the darkened background are consumed here and never reach the main
        // screen.
        veil.MouseFilter = MouseFilterEnum.Stop;
        AddChild(veil);

        ModalLayout.StyleFrame(frame);
        AddChild(frame);
        // The full-rect preset is applied after the frame is added as a child, so the anchors are
        // set against the frame's parent.
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var sizer = new BoundedCenterBox { MaximumSize = new Vector2(CardMaximumWidth, CardMaximumHeight) };
        frame.AddChild(sizer);

        card.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateWindowFrameBox());
        // The close cross and the Escape key both go through RequestClose.
        close.Pressed += RequestClose;
        sizer.AddChild(ModalLayout.CreateShell(card));

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Zero separation keeps the body directly below the header, with no gap between them.
        column.AddThemeConstantOverride("separation", 0);
        card.AddChild(column);

        column.AddChild(header);

        // The bottom margin is only FooterSpacing, because the footer adds its own side and bottom
        // margins below the body.
        MarginContainer content = ModalLayout.CreateMargin(CardPadding, CardPadding, CardPadding, FooterSpacing);
        content.SizeFlagsVertical = SizeFlags.ExpandFill;
        column.AddChild(content);

        bodyRow.MouseFilter = MouseFilterEnum.Ignore;
        bodyRow.AddThemeConstantOverride("separation", BodySpacing);
        content.AddChild(bodyRow);

        // BuildNav must run before the divider is added so that the row reads nav, divider, then
        // pages.
        BuildNav();

        navFilet.CustomMinimumSize = new Vector2(FiletWidth, 0.0f);
        navFilet.SizeFlagsVertical = SizeFlags.ExpandFill;
        navFilet.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateHudDividerBox());
        navFilet.MouseFilter = MouseFilterEnum.Ignore;
        bodyRow.AddChild(navFilet);

        // The footer is added to the column after the body, so it always sits at the bottom of the
        // card.
        BuildFooter(column);
    }

    private void BuildNav()
    {
        var nav = new VBoxContainer();
        nav.MouseFilter = MouseFilterEnum.Ignore;
        nav.AddThemeConstantOverride("separation", NavSpacing);
        nav.CustomMinimumSize = new Vector2(NavWidth, 0.0f);
        bodyRow.AddChild(nav);

        BuildNavButton(nav, OptionsTab.General, "GENERAL");
        BuildNavButton(nav, OptionsTab.Packs, "PACKS");
        BuildNavButton(nav, OptionsTab.GameDirectory, "REPERTOIRE DU JEU");
        // This expanding spacer takes the leftover height, which keeps the three buttons packed at
        // the top of the column.
        nav.AddChild(new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill });
    }

    private void BuildFooter(VBoxContainer column)
    {
        var margin = ModalLayout.CreateMargin(CardPadding, 0, CardPadding, CardPadding);
        column.AddChild(margin);

        var footer = new HBoxContainer();
        footer.MouseFilter = MouseFilterEnum.Ignore;
        footer.AddThemeConstantOverride("separation", FooterSpacing);
        margin.AddChild(footer);

        // The version is read once, at build time. The assembly attributes it reads do not change
        // while the launcher is running.
        versionLabel.Text = $"Launcher Belvoro — version {LauncherVersion()}";
        ChroniqueTheme.StyleLabel(versionLabel, 13, ChroniqueTheme.InkFaint);
        versionLabel.MouseFilter = MouseFilterEnum.Ignore;
        versionLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footer.AddChild(versionLabel);

        ChroniqueTheme.StyleLabel(statusLabel, 14, ChroniqueTheme.InkMuted, null, HorizontalAlignment.Right);
        statusLabel.MouseFilter = MouseFilterEnum.Ignore;
        // Long messages are trimmed with an ellipsis. SetStatus copies the full text into the
        // tooltip.
        statusLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        statusLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        statusLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footer.AddChild(statusLabel);
    }

    private void BuildNavButton(VBoxContainer nav, OptionsTab tab, string text)
    {
        // ToggleMode lets the button stay pressed, which uses the pressed styles to mark the
        // active tab.
        var button = new Button { Text = text, ToggleMode = true, Alignment = HorizontalAlignment.Left, CustomMinimumSize = new Vector2(NavWidth, NavHeight) };
        ChroniqueTheme.StyleButton(button, false, 17, ChroniqueTheme.ButtonFormat.Compact);
        button.AddThemeStyleboxOverride("normal", NavBox(false, false));
        button.AddThemeStyleboxOverride("hover", NavBox(true, false));
        button.AddThemeStyleboxOverride("pressed", NavBox(false, true));
        button.AddThemeStyleboxOverride("hover_pressed", NavBox(true, true));
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        // The lambda captures this call's tab parameter, so each button selects its own page.
        button.Pressed += () => SelectTab(tab);
        navButtons[tab] = button;
        nav.AddChild(button);
    }

    private static StyleBox NavBox(bool hovered, bool pressed)
    {
        StyleBox box = ChroniqueTheme.CreateHudNavBox(hovered, pressed);
        // Every nav state box gets the same 18-pixel left content margin, so the button text does
        // not shift between normal, hover and pressed.
        box.SetContentMargin(Side.Left, 18.0f);
        return box;
    }

    private VBoxContainer BuildPage(OptionsTab tab)
    {
        var page = new ScrollContainer();
        page.Name = $"{tab}Page";
        // Horizontal scrolling is off, so content must wrap or shrink to the page width; only
        // vertical overflow scrolls.
        page.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        page.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        // FollowFocus scrolls the page to bring a focused control into view.
        page.FollowFocus = true;
        page.CustomMinimumSize = new Vector2(PageMinimumWidth, 0.0f);
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        page.SizeFlagsVertical = SizeFlags.ExpandFill;
        var content = new VBoxContainer();
        content.Name = $"{tab}Content";
        // Le contenu laisse passer les clics de son fond au conteneur de defilement.
        content.MouseFilter = MouseFilterEnum.Pass;
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        content.AddThemeConstantOverride("separation", RowSpacing);
        page.AddChild(content);
        // HugContent is given PageMaximumHeight, the cap above which the page content scrolls.
        ModalLayout.HugContent(page, content, PageMaximumHeight);
        // All three pages stay children of bodyRow, and SelectTab toggles their visibility.
        bodyRow.AddChild(page);
        pages[tab] = page;
        pageContents[tab] = content;
        return content;
    }

    private void BuildGeneralPage()
    {
        VBoxContainer page = BuildPage(OptionsTab.General);
        BuildThemePicker();
        // The picker is attached at a fixed 156 by 36 size.
        themeRow.Attach(themePicker, ThemePickerSize);
        page.AddChild(themeRow);
        updateRow.HideFilet();
        page.AddChild(updateRow);
    }

    private void BuildThemePicker()
    {
        ChroniqueTheme.StyleOptionPopup(themePicker, 14);
        // Sans focus, le bouton n'entre pas dans la navigation au clavier ou a la manette.
        themePicker.FocusMode = FocusModeEnum.None;
        themePicker.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Items are added in catalogue order, and SyncThemePicker later finds the current one by
        // its text.
        foreach (string theme in ClientSettingsThemeCatalog.ThemeNames)
        {
            themePicker.AddItem(theme);
        }
        themePicker.ItemSelected += OnThemeSelected;
    }

    private void OnThemeSelected(long index)
    {
        // The signal passes a long index, which is cast to int for GetItemText. The name is
        // normalised the same way as CurrentThemeName, so picking the theme already in use returns
        // without saving.
        string selected = ClientSettingsThemeCatalog.NormalizeThemeName(themePicker.GetItemText((int)index));
        if (string.Equals(selected, CurrentThemeName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The raw stored value is kept, not the normalised one, so a failed save restores exactly
        // what was there before.
        string previous = workflow.Settings.ThemeName;
        workflow.Settings.ThemeName = selected;
        try
        {
            workflow.Save();
        }
        catch (Exception exception)
        {
            SetStatus($"Theme non enregistre : {exception.Message}", ChroniqueTheme.Danger);
            GD.PushError($"[Belvoro] Enregistrement du theme : {exception}");
            // After a failed save the settings and the picker go back to the theme in use, so
            // neither shows nor later saves a theme that was not applied.
            workflow.Settings.ThemeName = previous;
            SyncThemePicker();
            return;
        }
        // The theme is only applied after Save succeeds. The scene is then reloaded, so it is
        // rebuilt under the new theme.
        ChroniqueTheme.SetTheme(selected);
        GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// These labels are used only when there is no analysis with packs. A catalogue id missing from
    /// this table is shown as its raw id.
    /// </summary>
    private static readonly (string Id, string Label)[] FallbackLabels = new[]
    {
        ("base", "Socle du jeu"),
        ("hd", "Textures HD"),
        ("4k", "Textures 4K"),
        ("audio-retro", "Musiques retro")
    };

    private static readonly Vector2 ThemePickerSize = new Vector2(156.0f, 36.0f);

    /// <summary>
    /// Normalised on every read, so the comparisons in OnThemeSelected and SyncThemePicker look at
    /// the same form of the name.
    /// </summary>
    private string CurrentThemeName => ClientSettingsThemeCatalog.NormalizeThemeName(workflow.Settings.ThemeName);

    private void SyncThemePicker()
    {
        string selected = CurrentThemeName;
        // This is a case-insensitive linear search. If no item matches, the picker keeps whatever
        // selection it had.
        for (int index = 0; index < themePicker.ItemCount; index++)
        {
            if (string.Equals(themePicker.GetItemText(index), selected, StringComparison.OrdinalIgnoreCase))
            {
                themePicker.Selected = index;
                return;
            }
        }
    }

    private void BuildPacksPage()
    {
        VBoxContainer page = BuildPage(OptionsTab.Packs);
        ChroniqueTheme.StyleLabel(packsSummary, 14, ChroniqueTheme.InkMuted);
        packsSummary.MouseFilter = MouseFilterEnum.Ignore;
        ModalLayout.Follow(packsSummary);
        page.AddChild(packsSummary);
    }

    private void BuildDirectoryPage()
    {
        VBoxContainer page = BuildPage(OptionsTab.GameDirectory);
        // Only the Browse button can change the install directory, by way of the folder browser.
        installRow.BrowseButton.Pressed += OpenBrowser;
        installRow.HideFilet();
        page.AddChild(installRow);
    }

    private void BuildBrowser()
    {
        // The dialog can browse the whole filesystem and asks for the platform's native dialog.
        // Picking a folder raises DirSelected, which is handled by OnDirectoryChosen.
        browser.Access = FileDialog.AccessEnum.Filesystem;
        browser.UseNativeDialog = true;
        browser.DirSelected += OnDirectoryChosen;
        AddChild(browser);
    }

    internal void SelectTab(OptionsTab tab)
    {
        active = tab;
        foreach (KeyValuePair<OptionsTab, Button> pair in navButtons)
        {
            // SetPressedNoSignal updates each button's look without emitting toggled. The state
            // comes from the chosen tab alone, so only the active tab's button shows as pressed.
            pair.Value.SetPressedNoSignal(pair.Key == tab);
        }
        foreach (KeyValuePair<OptionsTab, ScrollContainer> pair in pages)
        {
            pair.Value.Visible = pair.Key == tab;
        }
    }

    private void RefreshPacks(AnalysisResult? analysis)
    {
        IReadOnlyList<PackLine> lines = DescribePacks(analysis);
        // Rows are rebuilt only when the id sequence changes. For example, a catalogue fallback of
        // base, hd, 4k and audio-retro followed by an analysis of base, hd and 4k fails the count
        // check and triggers a rebuild. The same ids in the same order keep the existing switches.
        if (!SameIds(lines))
        {
            RebuildPackRows(lines);
        }
        // Captions, notes and switch states are refreshed on every call, whether the rows were
        // rebuilt or kept.
        UpdatePackRows(lines);

        // There are three cases: no analysis yet; some selected files checkable only by presence,
        // shown with their count; or every selected file checkable by hash.
        packsSummary.Text = analysis is null
            ? "Tailles annoncees : la source n'a pas encore ete lue."
            : analysis.UnverifiableCount > 0
                ? $"{analysis.UnverifiableCount} fichier(s) selectionne(s) ne sont verifiables que par presence, " +
                    "jamais par empreinte."
                : "Tous les fichiers selectionnes sont verifiables par empreinte.";
        packsSummary.AddThemeColorOverride(
            "font_color",
            analysis is not null && analysis.UnverifiableCount > 0 ? ChroniqueTheme.AccentDeep : ChroniqueTheme.InkMuted);
    }

    private IReadOnlyList<PackLine> DescribePacks(AnalysisResult? analysis)
    {
        // An analysis with a null or empty pack list falls back to the catalogue, just as when
        // there is no analysis at all.
        if (analysis is not null && analysis.Packs is { Count: > 0 })
        {
            return analysis.Packs
                .Select(pack => new PackLine(
                    pack.Id,
                    pack.Label,
                    pack.Required,
                    pack.Selected,
                    pack,
                    PackCatalog.Find(pack.Id)))
                .ToArray();
        }

        // Sans analyse : le catalogue local, la selection connue par les reglages.
        var selected = new HashSet<string>(workflow.Settings.SelectedPackIds, StringComparer.Ordinal);
        // In the fallback, base is both required and selected whatever the settings say. Other
        // packs are selected when their id appears in SelectedPackIds under ordinal comparison.
        return PackCatalog.All
            .Select(facts => new PackLine(
                facts.Id,
                FallbackLabelFor(facts.Id),
                Required: string.Equals(facts.Id, "base", StringComparison.Ordinal),
                Selected: string.Equals(facts.Id, "base", StringComparison.Ordinal) ||
                          selected.Contains(facts.Id),
                Summary: null,
                Facts: facts))
            .ToArray();
    }

    private static string FallbackLabelFor(string id)
    {
        // When no entry matches, FirstOrDefault returns a default tuple whose Label is null, so
        // the raw id is shown as the label.
        return FallbackLabels.FirstOrDefault(entry => string.Equals(entry.Id, id, StringComparison.Ordinal)).Label ?? id;
    }

    private bool SameIds(IReadOnlyList<PackLine> lines)
    {
        // The count check runs first and skips the element-by-element comparison when the lengths
        // already differ.
        return packRows.Count == lines.Count &&
               packRows.Select(row => row.Id).SequenceEqual(lines.Select(line => line.Id), StringComparer.Ordinal);
    }

    private void RebuildPackRows(IReadOnlyList<PackLine> lines)
    {
        VBoxContainer column = pageContents[OptionsTab.Packs];
        foreach (PackRow existing in packRows)
        {
            // The row is removed from its parent at once, so it leaves the layout straight away.
            // QueueFree then frees the node later, once it is safe to do so.
            column.RemoveChild(existing.Row);
            existing.Row.QueueFree();
        }
        packRows.Clear();

        foreach (PackLine line in lines)
        {
            var row = new OptionRow(line.Label, string.Empty);
            var toggle = new ChroniqueSwitch();
            // id and required are copied into locals so that each switch's lambda captures its own
            // pack.
            string id = line.Id;
            bool required = line.Required;
            toggle.Toggled += pressed => OnPackToggled(id, required, pressed);
            row.Attach(toggle, ChroniqueSwitch.SwitchSize);
            column.AddChild(row);
            packRows.Add(new PackRow(id, required, row, toggle));
        }
    }

    private void UpdatePackRows(IReadOnlyList<PackLine> lines)
    {
        foreach (PackLine line in lines)
        {
            // A linear search by id. Right after a rebuild every line has a row, so the skip only
            // covers rows that were kept.
            PackRow? row = packRows.FirstOrDefault(candidate => string.Equals(candidate.Id, line.Id, StringComparison.Ordinal));
            if (row is null)
            {
                continue;
            }
            row.Row.SetCaption(CaptionFor(line));
            row.Row.SetDescription(DescriptionFor(line));
            (string Text, Color Colour) note = NoteFor(line);
            row.Row.SetNote(note.Text, note.Colour);
            // The state is set without a signal. Emitting Toggled would run OnPackToggled, which
            // could save the settings and restart the analysis in the middle of a refresh.
            row.Toggle.SetPressedNoSignal(line.Selected);
        }
    }

    /// <summary>
    /// Le nom du pack, sa taille annoncee a cote. La taille vient d'abord du catalogue local
    /// (<see cref="PackFacts.AnnouncedSize"/>), sinon des octets declares mesures dans la source
    /// (<see cref="PackSummary.KnownBytes"/>).
    /// </summary>
    private static string CaptionFor(PackLine line)
    {
        // The catalogue's announced size wins. Failing that, KnownBytes is used if it is positive;
        // otherwise the label is shown alone. For example, an unknown pack with KnownBytes of 0 is
        // shown by its label only.
        string? size = line.Facts?.AnnouncedSize
            ?? (line.Summary is { KnownBytes: > 0 } summary ? ByteFormat.Describe(summary.KnownBytes) : null);

        return size is null ? line.Label : $"{line.Label} — {size}";
    }

    /// <summary>
    /// La description vient du catalogue local ; a defaut, un texte generique. Jamais laissee vide.
    /// </summary>
    private static string DescriptionFor(PackLine line)
    {
        // Unknown packs, whose Facts are null, get the generic text, so the description is never
        // null.
        return line.Facts?.Audience
            ?? "Pack annonce par l'index publie ; le launcher n'en connait pas le public vise.";
    }

    /// <summary>
    /// Ce que le catalogue declare sur la verifiabilite (toujours, meme sans analyse),
    /// puis ce que la source contient reellement.
    /// </summary>
    private static (string Text, Color Colour) NoteFor(PackLine line)
    {
        var notes = new List<string>();
        // The catalogue's note takes priority. The generic presence-only note appears only for a
        // pack the catalogue does not know and whose summary reports unverifiable files.
        if (line.Facts is { } facts)
        {
            notes.Add(PackCatalog.DescribeVerifiability(facts));
        }
        else if (line.Summary is { UnverifiableCount: > 0 })
        {
            notes.Add("Verifiable par presence seulement : le manifeste ne declare pas ces fichiers.");
        }

        // When there is no summary, which is before any analysis, the size sentence is replaced by
        // a not-yet-read message.
        if (line.Summary is { } summary)
        {
            string mesure = $"Mesure dans la source : {summary.FileCount} fichier(s)";
            if (summary.KnownBytes > 0)
            {
                mesure += $", {ByteFormat.Describe(summary.KnownBytes)} declares au manifeste";
            }
            if (summary.UnverifiableCount > 0)
            {
                mesure += $", dont {summary.UnverifiableCount} sans empreinte";
            }
            notes.Add(mesure + ".");
        }
        else
        {
            notes.Add("Taille annoncee : la source configuree n'a pas encore ete lue.");
        }

        // The note turns to the warning colour when the catalogue says the pack cannot be checked
        // by hash, or when the source has files without a hash.
        bool warn = (line.Facts is { HashVerifiable: false }) || line.Summary is { UnverifiableCount: > 0 };
        return (string.Join(' ', notes), warn ? ChroniqueTheme.AccentDeep : ChroniqueTheme.InkFaint);
    }

    private void OnPackToggled(string packId, bool required, bool enabled)
    {
        // Toggles on required rows are ignored here as well as being locked by
        // RefreshAvailability.
        if (required)
        {
            return;
        }
        List<string> selected = workflow.Settings.SelectedPackIds;
        // Turning a pack on adds it only if it is absent; turning it off removes every ordinal
        // match. If nothing changed, for example turning on an id already listed, the method
        // returns with no save and no new analysis.
        bool changed = enabled ? AddPack(selected, packId) : selected.RemoveAll(id => string.Equals(id, packId, StringComparison.Ordinal)) > 0;
        if (!changed)
        {
            return;
        }
        try
        {
            workflow.Save();
        }
        catch (Exception exception)
        {
            // If the save fails, the method returns before restarting the analysis, and the status
            // line shows the exception message.
            SetStatus($"Reglages non enregistres : {exception.Message}", ChroniqueTheme.Danger);
            GD.PushError($"[Belvoro] Enregistrement des reglages : {exception}");
            return;
        }
        SetStatus($"Selection enregistree : « {packId} » {(enabled ? "ajoute" : "retire")}. Nouvelle analyse en cours…", ChroniqueTheme.InkMuted);
        // The analysis is restarted before RefreshAvailability, so the lock state reads the
        // screen's busy flag after the new work has been requested.
        screen.RestartAnalysis();
        RefreshAvailability();
    }

    private static bool AddPack(List<string> selected, string packId)
    {
        // The ordinal Contains check keeps duplicate ids out of the saved selection.
        if (selected.Contains(packId, StringComparer.Ordinal))
        {
            return false;
        }
        selected.Add(packId);
        return true;
    }

    private void OpenBrowser()
    {
        browser.Title = "Choisir le dossier d'installation";
        browser.FileMode = FileDialog.FileModeEnum.OpenDir;
        string current = workflow.InstallDirectory;
        // The browser starts in the current folder only when that path is non-empty and exists.
        // Otherwise it opens wherever the dialog defaults to.
        if (current.Length > 0 && System.IO.Directory.Exists(current))
        {
            browser.CurrentDir = current;
        }
        // The browser is popped up centred at 1100 by 720.
        browser.PopupCentered(new Vector2I(1100, 720));
    }

    private void OnDirectoryChosen(string directory)
    {
        // The setting is written before PersistPaths saves it, and it stays set even if the save
        // throws.
        workflow.Settings.InstallDirectory = directory;
        PersistPaths();
    }

    private void PersistPaths()
    {
        try
        {
            workflow.Save();
        }
        catch (Exception exception)
        {
            SetStatus($"Reglages non enregistres : {exception.Message}", ChroniqueTheme.Danger);
            GD.PushError($"[Belvoro] Enregistrement des reglages : {exception}");
            return;
        }
        // After a successful save, the path row, theme picker and directory note are re-read from
        // the workflow.
        RefreshFromSettings();
        SetStatus("Reglages enregistres. Nouvelle analyse en cours…", ChroniqueTheme.InkMuted);
        // As for a pack, the controls lock while the new analysis runs.
        screen.RestartAnalysis();
        RefreshAvailability();
    }

    private void RefreshFromSettings()
    {
        // The row shows workflow.InstallDirectory, which is the value OpenBrowser also starts
        // from.
        installRow.SetValue(workflow.InstallDirectory);
        SyncThemePicker();
        RefreshDirectoryNotes();
    }

    /// <summary>
    /// Le poids de l'installation compare a l'espace libre. Le poids vient de l'analyse si elle
    /// existe (octets reellement a copier), sinon des tailles annoncees au catalogue.
    /// </summary>
    private void RefreshDirectoryNotes()
    {
        // When free space cannot be measured, the note reads non mesurable and keeps the neutral
        // colour. The danger colour appears only when a measured value is below the requirement;
        // for example, 8 GB required against 5 GB free.
        long? free = workflow.AvailableFreeSpace();
        // After an analysis, the remaining bytes to write are used. Before one, the sum of
        // announced sizes for base plus the selected packs is used.
        long required = lastAnalysis?.BytesToCopy ?? AnnouncedBytesOfSelection();
        string source = lastAnalysis is null ? "taille annoncee des packs coches" : "reste a ecrire d'apres la derniere analyse";
        installRow.SetNote(
            $"Espace requis : {ByteFormat.Describe(required)} ({source}) · " +
            $"disponible : {(free.HasValue ? ByteFormat.Describe(free.Value) : "non mesurable")}.",
            free.HasValue && free.Value < required ? ChroniqueTheme.Danger : ChroniqueTheme.InkFaint);
    }

    private long AnnouncedBytesOfSelection()
    {
        var selected = new HashSet<string>(workflow.Settings.SelectedPackIds, StringComparer.Ordinal);
        // Base is always counted, matching the fallback in DescribePacks that keeps it selected
        // whatever the settings say.
        return PackCatalog.All
            .Where(facts => string.Equals(facts.Id, "base", StringComparison.Ordinal) ||
                            selected.Contains(facts.Id))
            .Sum(facts => facts.AnnouncedBytes);
    }

    private void RefreshUpdateNote()
    {
        // The update note shows the analysis's self-update message, or a fallback text when there
        // is no analysis or no message.
        updateRow.SetNote(
            lastAnalysis?.SelfUpdateMessage ?? "Version publiee inconnue : aucune analyse n'a encore abouti.",
            ChroniqueTheme.InkFaint);
    }

    /// <summary>
    /// Verrouille les commandes le temps d'un travail. Les packs obligatoires le
    /// restent sans condition : ils ne se retirent jamais.
    /// </summary>
    private void RefreshAvailability()
    {
        // Required rows are always locked. The tooltip explains why in order of priority: the pack
        // is required, work is running, or otherwise how toggling behaves.
        bool busy = screen.HasWorkInFlight;
        string busyReason = busy ? "Une operation est en cours : attendez qu'elle se termine ou annulez-la." : string.Empty;
        foreach (PackRow row in packRows)
        {
            row.Toggle.SetLocked(
                row.Required || busy,
                row.Required
                    ? "Pack obligatoire : le jeu ne fonctionne pas sans lui."
                    : busy ? busyReason : "Cocher ou decocher ce pack relance une analyse.");
        }

        // The theme picker and the Browse button are disabled together while work is running, and
        // their cursor changes to match.
        SetButtonEnabled(themePicker, !busy);
        themePicker.TooltipText = busy ? busyReason : "Change l'habillage du launcher, lui seul.";
        SetButtonEnabled(installRow.BrowseButton, !busy);
    }

    private static void SetButtonEnabled(Button button, bool enabled)
    {
        button.Disabled = !enabled;
        // The arrow cursor on a disabled button means it no longer looks clickable.
        button.MouseDefaultCursorShape = enabled ? CursorShape.PointingHand : CursorShape.Arrow;
    }

    /// <summary>
    /// Ecrit la ligne d'etat : seul le dernier message survit.
    /// </summary>
    private void SetStatus(string text, Color colour)
    {
        // The tooltip repeats the text because the label may trim it with an ellipsis.
        statusLabel.Text = text;
        statusLabel.TooltipText = text;
        statusLabel.AddThemeColorOverride("font_color", colour);
    }

    private static string LauncherVersion()
    {
        Assembly assembly = typeof(OptionsDialog).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is { Length: > 0 })
        {
            int plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "inconnue";
    }

    /// <summary>Une ligne du catalogue : le pack, son etat dans les reglages, et ce que la source dit.</summary>
    /// <param name="Required">Pack non desactivable : le base.</param>
    /// <param name="Selected">Etat a afficher et a reporter par la commande.</param>
    /// <param name="Summary">Mesure de la source : null avant toute analyse.</param>
    /// <param name="Facts">Ce que le catalogue local sait du pack, null pour un pack inconnu du launcher.</param>
    private sealed record PackLine(
        string Id,
        string Label,
        bool Required,
        bool Selected,
        PackSummary? Summary,
        PackFacts? Facts);

    /// <summary>
    /// Une ligne de pack et sa commande, retrouvees par identifiant d'une analyse a l'autre.
    /// </summary>
    private sealed record PackRow(string Id, bool Required, OptionRow Row, ChroniqueSwitch Toggle);
}
