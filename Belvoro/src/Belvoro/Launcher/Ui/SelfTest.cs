using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Belvoro.Launcher.Core.Install;
using Belvoro.Launcher.Core.Settings;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// <para>
/// Auto-test visuel du lanceur : il rejoue la matrice d'états que l'utilisateur
/// observe à l'écran et écrit ses constats. Il ne décide rien de métier. Il
/// existe parce que ces mêmes états dépendent du réseau et du disque :
/// impossibles à reproduire à la main à chaque itération.
/// </para>
/// <para>
/// Les contrôles de structure parcourent l'inventaire de
/// <see cref="MainScreen.DescribeNodes"/> : un nœud déclaré mais absent ou détaché
/// de l'arbre de scène y apparaît comme un échec, sans capture à interpréter.
/// </para>
/// </summary>
internal sealed partial class SelfTest : Node
{
    private const string CommandLineFlag = "--smoke";
    private const string EnvironmentVariable = "BELVORO_LAUNCHER_SELFTEST";

    // Délai large : la première analyse mesure le volume réel de la source de
    // démonstration, un travail largement lié aux E/S du poste hôte.
    private const ulong LiveAnalysisTimeoutMilliseconds = 30_000;

    // Borne de l'attente de fermeture : au-delà, du travail de fond reste pendant.
    private const ulong DrainTimeoutMilliseconds = 10_000;

    // Borne de l'attente du verdict de la sonde serveur. Dix secondes suffisent
    // largement à un serveur d'API local ou à un DNS rapide.
    private const ulong ProbeVerdictTimeoutMilliseconds = 10_000;

    // Tolérance lors des comparaisons de géométrie, en pixels : les contrôles
    // portent sur des rectangles issus de mises en page réelles.
    private const float GeometryTolerance = 1f;

    // Borne de l'attente d'une demande de création de compte bouclée côté réseau.
    private const ulong AccountSubmissionTimeoutMilliseconds = 10_000;

    // Aucun serveur d'API de compte n'existe encore : un envoi attendu se solde
    // donc par un échec honnête. Les valeurs n'ont pas besoin de refléter un
    // compte valide — l'auto-test vérifie en revanche qu'elles ne sont pas
    // écrites dans les réglages.
    private const string AccountTestLogin = "joueur-essai-autotest";
    private const string AccountTestPassword = "mot-de-passe-essai-autotest";

    // Pack optionnel dont l'auto-test bascule l'interrupteur, puis remet en état.
    // « hd » figure dans la source de démonstration, se cumule sur le socle, et
    // son absence ou sa présence ne masque rien d'autre à l'écran.
    private const string ToggledPackId = "hd";

    private static readonly AccountField[] AccountFieldsInOrder =
    [
        AccountField.Login,
        AccountField.Password,
        AccountField.Confirmation,
    ];

    private readonly MainScreen screen;
    private int failures;

    /// <summary>Crée l'auto-test ; l'arbre détenu par <paramref name="screen"/> est sondé.</summary>
    /// <param name="screen">Écran principal du lanceur.</param>
    internal SelfTest(MainScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        this.screen = screen;
        Name = "SelfTest";
    }

    /// <summary>Indique si l'application a été lancée en mode auto-test.</summary>
    internal static bool IsRequested() =>
        OS.GetCmdlineUserArgs().Contains(CommandLineFlag, StringComparer.Ordinal)
        || string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable), "1", StringComparison.Ordinal);

    // N'importe où pourvu qu'il n'accueille ni source ni réglages réels.
    private static string SandboxRoot =>
        Path.Combine(Path.GetTempPath(), "belvoro-launcher-selftest");

    /// <summary>
    /// Prépare un dossier d'installation vide pointant sur la source de démonstration,
    /// sinon l'écran ne visiterait que l'état source absente. Renvoie le fichier de
    /// réglages du sandbox.
    /// </summary>
    internal static string PrepareSettings()
    {
        var settingsPath = Path.Combine(SandboxRoot, "settings.json");
        new LauncherSettings
        {
            SourceDirectory = SampleSourceDirectory(),
            InstallDirectory = Path.Combine(SandboxRoot, "jeu"),
        }.Save(settingsPath);
        return settingsPath;
    }

    public override void _Ready() => Run();

    // Dossier source de la démonstration : deux dossiers au-dessus de res://.
    private static string SampleSourceDirectory() =>
        Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "..", "sample-source"));

    /// <summary>
    /// Runs as async void from _Ready, so any exception is caught inside and turned into a failure
    /// rather than escaping to the engine; the exit code is the only verdict the caller sees.
    /// </summary>
    private async void Run()
    {
        GD.Print("=== AUTO-TEST DE L'ECRAN PRINCIPAL, DE LA MODALE OPTIONS ET DE LA CREATION DE COMPTE ===");
        try
        {
            // Three frames let containers settle their first layout; rectangles read on the very
            // first frame can still be zero-sized or unpositioned.
            await WaitFrames(3);
            // The order of the checks matters: structure and window chrome are read on the
            // untouched screen, forced states come before the live analysis that replaces them,
            // and the options checks need the live analysis in LastAnalysis.
            CheckStructure();
            CheckWindowChrome();
            // The silence check must run before any forced state, since ApplyAnalysis leaves a
            // message shown and the rest state could not be observed afterwards.
            await CheckSilenceAtRestAsync();
            await CheckStagesAsync();
            await CheckWorkingStateAsync();
            // Must stay after CheckWorkingStateAsync and CheckStagesAsync: it detects the new
            // result by reference against whatever forced analysis those left behind.
            await CheckLiveAnalysisAsync();
            // Depends on CheckLiveAnalysisAsync having produced a real analysis: the verifiability
            // and pack-row checks read screen.LastAnalysis and its packs.
            await CheckOptionsDialogAsync();
            await CheckAccountCreationAsync();
            // Runs last because it opens and closes both modals directly, without going through
            // the buttons the earlier checks press.
            await CheckModalGeometryAsync();
        }
        catch (Exception exception)
        {
            // An exception aborts the remaining checks, so it counts as one failure; the counter
            // can therefore never read zero after a crash.
            failures++;
            GD.PrintErr($"[auto-test] exception : {exception}");
        }

        // Drain runs even after an exception, so background work is always asked to stop before
        // the process exits.
        await DrainAsync();
        GD.Print(failures == 0
            ? "BILAN : 0 echec — auto-test reussi."
            : $"BILAN : {failures} echec(s) — auto-test en echec.");
        // Exit code 0 only when no failure was recorded, 1 otherwise; scripts read this code, not
        // the log.
        GetTree().Quit(failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// Reproduit la fermeture demandée par l'utilisateur avant le bilan, puis
    /// attend que le travail de fond rende la main : du travail encore en vol
    /// après la borne est un échec.
    /// </summary>
    private async Task DrainAsync()
    {
        // Shutdown is requested first so that HasWorkInFlight can fall to false; without it, work
        // still running would keep the loop waiting until the deadline.
        screen.RequestShutdown();
        var deadline = Time.GetTicksMsec() + DrainTimeoutMilliseconds;
        // Polls once per frame until the work finishes or ten seconds pass; the check below
        // decides which of the two ended the loop.
        while (screen.HasWorkInFlight && Time.GetTicksMsec() < deadline)
        {
            await WaitFrames(1);
        }
        GD.Print($"[fermeture] travail de fond encore en vol : {(screen.HasWorkInFlight ? "OUI" : "non")}");
        if (screen.HasWorkInFlight)
        {
            Fail("[fermeture] du travail de fond n'a pas rendu la main avant le delai imparti");
        }
    }

    /// <summary>
    /// Inventaire du squelette : chaque nœud déclaré doit exister et être entré
    /// dans l'arbre de scène.
    /// </summary>
    private void CheckStructure()
    {
        var nodes = screen.DescribeNodes();
        // IsInstanceValid catches both null and freed nodes, so a node declared in the inventory
        // but never built counts as missing.
        var missing = nodes.Where(entry => !GodotObject.IsInstanceValid(entry.Node)).ToArray();
        // Only valid nodes are tested for IsInsideTree, so the missing and detached sets are
        // disjoint and no node is reported twice.
        var detached = nodes.Where(entry =>
                GodotObject.IsInstanceValid(entry.Node) && !entry.Node.IsInsideTree())
            .ToArray();
        GD.Print($"[structure] {nodes.Count} noeuds attendus, {nodes.Count - missing.Length} presents, "
                 + $"{missing.Length} manquant(s)");
        GD.Print($"[structure] hors de l'arbre de scene : {detached.Length}");
        foreach (var (name, _) in missing.Concat(detached))
        {
            Fail($"[structure] noeud « {name} » absent ou detache de l'arbre");
        }
    }

    /// <summary>
    /// Habillage de fenêtre : la poignée de déplacement et les boutons réduire et
    /// fermer sont visibles, dans le cadre et réceptifs à la souris ; les boutons
    /// sont posés sur la poignée et restent actionnables.
    /// </summary>
    private void CheckWindowChrome()
    {
        var screenRect = screen.GetGlobalRect();
        (string Name, Control Node)[] chrome =
        [
            ("poignee de deplacement", screen.DragHandle),
            ("bouton reduire", screen.WindowMinimizeButton),
            ("bouton fermer", screen.WindowCloseButton),
        ];
        foreach (var (name, node) in chrome)
        {
            var rect = node.GetGlobalRect();
            // Encloses requires the whole rectangle inside the screen; a control overlapping the
            // edge by one pixel already fails.
            var inside = screenRect.Encloses(rect);
            // Both Stop and Pass still receive the mouse; only Ignore makes the control
            // unreachable by clicks.
            var receivesMouse = node.MouseFilter != Control.MouseFilterEnum.Ignore;
            GD.Print($"[fenetre] {name} : {Describe(rect)} "
                     + $"visible={(node.IsVisibleInTree() ? "oui" : "NON")} "
                     + $"dans le cadre={(inside ? "oui" : "NON")} "
                     + $"recoit la souris={(receivesMouse ? "oui" : "NON")}");
            if (!node.IsVisibleInTree())
            {
                Fail($"[fenetre] {name} : invisible — l'habillage de fenetre est hors d'atteinte");
            }

            if (!inside)
            {
                Fail($"[fenetre] {name} : sort du cadre de l'ecran");
            }

            if (!receivesMouse)
            {
                Fail($"[fenetre] {name} : ignore la souris, donc rien ne peut l'actionner");
            }
        }

        var handleRect = screen.DragHandle.GetGlobalRect();
        // Skip(1) drops the drag handle itself, which is the first entry, and keeps only the two
        // buttons to compare against it.
        foreach (var (name, node) in chrome.Skip(1))
        {
            var buttonRect = node.GetGlobalRect();
            // Only intersection is required, not full containment: a button that merely overlaps
            // the handle passes.
            if (!handleRect.Intersects(buttonRect))
            {
                Fail($"[fenetre] {name} : pose hors de la poignee de deplacement, "
                     + $"bouton {Describe(buttonRect)} contre poignee {Describe(handleRect)}");
            }
        }

        // Checked separately from the loop because DragHandle is a plain Control with no Disabled
        // state; only the two buttons can be disabled.
        if (screen.WindowCloseButton.Disabled || screen.WindowMinimizeButton.Disabled)
        {
            Fail("[fenetre] un bouton de fenetre est desactive : la fenetre serait sans issue");
        }
    }

    /// <summary>
    /// État silencieux : aucun pavé de message n'occupe l'écran au repos.
    /// </summary>
    /// <remarks>
    /// Le silence ne doit pas coûter la même place que la parole : les blocs muets
    /// sont masqués, pas seulement vides. On vérifie donc les deux faces du
    /// contrat : rien d'affiché au repos, et un minimum exigé plus grand dès
    /// qu'un message s'affiche.
    /// </remarks>
    private async Task CheckSilenceAtRestAsync()
    {
        // The rest size is measured before any message is applied; it serves as the baseline for
        // the comparison further down.
        var atRest = screen.LayoutRoot.GetCombinedMinimumSize();
        GD.Print($"[silence] au repos : message affiche={(screen.MessageShown ? "OUI" : "non")} "
                 + $"avertissement affiche={(screen.WarningShown ? "OUI" : "non")} "
                 + $"minimum exige {atRest.X:0}x{atRest.Y:0}");
        if (screen.MessageShown)
        {
            Fail($"[silence] un pave de message occupe l'ecran sans rien dire : « {screen.StatusText} »");
        }
        if (screen.WarningShown)
        {
            Fail("[silence] un avertissement occupe l'ecran alors que les reglages se sont charges");
        }

        // Un message affiché doit agrandir le minimum exigé par rapport au repos.
        screen.ApplyAnalysis(AnalysisFor(LauncherStage.UpdateAvailable));
        await WaitFrames(1);
        var withMessage = screen.LayoutRoot.GetCombinedMinimumSize();
        GD.Print($"[silence] avec message : affiche={(screen.MessageShown ? "oui" : "NON")} "
                 + $"minimum exige {withMessage.X:0}x{withMessage.Y:0} "
                 + $"(soit {withMessage.Y - atRest.Y:0} pixel(s) de plus qu'au repos)");
        if (!screen.MessageShown)
        {
            Fail("[silence] l'analyse porte un message mais rien ne l'affiche");
        }

        // Only the height is compared: a hidden block frees vertical space, while an empty but
        // visible one keeps its height.
        if (withMessage.Y <= atRest.Y)
        {
            Fail($"[silence] le silence coute autant que la parole ({atRest.Y:0} contre {withMessage.Y:0}) : "
                 + "les blocs muets sont vides au lieu d'etre masques");
        }
    }

    /// <summary>
    /// États forcés : texte et activation du bouton d'action, absence de la
    /// progression et fidélité stricte de l'emplacement primaire, vérifiés sur
    /// <em>tous</em> les états avant la vraie analyse.
    /// </summary>
    private async Task CheckStagesAsync()
    {
        // The reference rectangle is taken once, before the loop, so every state is compared to
        // the same initial slot rather than to the previous state.
        var slotRect = screen.PrimarySlot.GetRect();
        foreach (var (stage, expectedText, expectedEnabled) in Expectations())
        {
            screen.ApplyAnalysis(AnalysisFor(stage));
            await WaitFrames(1);
            var button = screen.PrimarySlot.ActionButton;
            var currentRect = screen.PrimarySlot.GetRect();
            // IsEqualApprox tolerates float noise but not a real shift; a slot moving by even one
            // pixel between states fails.
            var identical = currentRect.IsEqualApprox(slotRect);
            var outsideAfter = OutsideScreen();
            GD.Print($"[etat] {stage,-16} bouton « {button.Text} » actif={(button.Disabled ? "non" : "oui")} "
                     + $"slot={Describe(currentRect)} identique={(identical ? "oui" : "NON")} "
                     + $"tout dans le cadre={(outsideAfter.Count == 0 ? "oui" : "NON")}");
            if (!string.Equals(button.Text, expectedText, StringComparison.Ordinal))
            {
                Fail($"[etat] {stage} : libelle « {button.Text} » au lieu de « {expectedText} »");
            }

            // Reads as "enabled differs from expected": !Disabled is the enabled state, so a
            // disabled button expected disabled passes.
            if (!button.Disabled != expectedEnabled)
            {
                Fail($"[etat] {stage} : bouton {(button.Disabled ? "desactive" : "actif")} contre toute attente");
            }

            if (screen.PrimarySlot.IsWorking)
            {
                Fail($"[etat] {stage} : le slot montre la progression au lieu de l'action");
            }

            if (!identical)
            {
                Fail($"[etat] {stage} : le rectangle de l'emplacement primaire a bouge");
            }

            foreach (var id in outsideAfter)
            {
                Fail($"[etat] {stage} : « {id} » sort du cadre de l'ecran");
            }
        }
    }

    /// <summary>
    /// État travail : pendant une installation ou une reprise, la barre et le
    /// pourcentage prennent la place du bouton d'action, à l'identique — et le
    /// plancher de fenêtre déclaré couvre le minimum exigé. Le bouton Annuler,
    /// armé sur le même pilotage de l'état travail, est vérifié au passage.
    /// </summary>
    private async Task CheckWorkingStateAsync()
    {
        // Captured before BeginWork so that the working layout is compared to the rest slot, not
        // to itself.
        var slotRect = screen.PrimarySlot.GetRect();
        screen.BeginWork("Mise a jour en cours…");
        // 3 of 12 files would give 25 %, while 4 500 000 of 12 000 000 bytes gives 37.5 %,
        // displayed as 38 %; the expected text below therefore checks a byte-based percentage
        // rounded to an integer.
        screen.ApplyInstallProgress(new InstallProgress(InstallPhase.Copying, "gfx/icone-1005.png", 3, 12, 4_500_000, 12_000_000));
        await WaitFrames(1);

        var workingRect = screen.PrimarySlot.GetRect();
        var identical = workingRect.IsEqualApprox(slotRect);
        var outside = OutsideScreen();
        GD.Print($"[travail] barre visible={(screen.PrimarySlot.IsWorking ? "oui" : "NON")} "
                 + $"pourcentage ecrit dedans « {screen.PrimarySlot.PercentText} » "
                 + $"slot={Describe(workingRect)} identique={(identical ? "oui" : "NON")} "
                 + $"tout dans le cadre={(outside.Count == 0 ? "oui" : "NON")}");
        GD.Print($"[travail] details : fichier « {screen.Details.CurrentFileText} » "
                 + $"volume « {screen.Details.VolumeText} » debit « {screen.Details.RateText} » "
                 + $"annulation armee={(screen.Details.CancelButton.Disabled ? "NON" : "oui")}");

        if (!screen.PrimarySlot.IsWorking)
        {
            Fail("[travail] l'emplacement primaire ne montre pas la progression");
        }

        // Ordinal comparison: the space before the percent sign is part of the expected text, so a
        // different spacing fails.
        if (!string.Equals(screen.PrimarySlot.PercentText, "38 %", StringComparison.Ordinal))
        {
            Fail($"[travail] pourcentage « {screen.PrimarySlot.PercentText} » au lieu de « 38 % »");
        }

        if (screen.Details.CancelButton.Disabled)
        {
            Fail("[travail] le bouton Annuler n'est pas arme pendant le travail");
        }

        if (!identical)
        {
            Fail("[travail] le rectangle de l'emplacement primaire a bouge");
        }

        foreach (var id in outside)
        {
            Fail($"[travail] « {id} » sort du cadre de l'ecran");
        }

        // Measured while the working state is shown, so the declared window floor is checked
        // against this state's layout.
        var minimumRequired = screen.LayoutRoot.GetCombinedMinimumSize();
        var viewport = GetViewport().GetVisibleRect().Size;
        GD.Print($"[adaptatif] minimum exige : {minimumRequired.X:0}x{minimumRequired.Y:0} — plancher declare : "
                 + $"{LauncherRoot.MinimumWindowSize.X}x{LauncherRoot.MinimumWindowSize.Y} — viewport courant : {viewport.X:0}x{viewport.Y:0}");
        // Either axis below the required minimum fails; the current viewport size is only logged,
        // never compared.
        if (LauncherRoot.MinimumWindowSize.X < minimumRequired.X || LauncherRoot.MinimumWindowSize.Y < minimumRequired.Y)
        {
            Fail($"[adaptatif] plancher trop bas : {LauncherRoot.MinimumWindowSize.X}x{LauncherRoot.MinimumWindowSize.Y} "
                 + $"sous le minimum exige {minimumRequired.X:0}x{minimumRequired.Y:0}");
        }
    }

    /// <summary>
    /// Lance la vraie analyse contre la source de démonstration. Un état
    /// inattendu fait échouer le test — pas un « cas limite acceptable ».
    /// </summary>
    private async Task CheckLiveAnalysisAsync()
    {
        var source = SampleSourceDirectory();
        GD.Print($"[reel] source de demonstration : {source} (presente={(Directory.Exists(source) ? "oui" : "NON")})");
        // Keeps the forced analysis instance so the loop can tell a new result apart by reference,
        // whatever stage it carries.
        var forced = screen.LastAnalysis;
        screen.Activate();
        var deadline = Time.GetTicksMsec() + LiveAnalysisTimeoutMilliseconds;
        // ReferenceEquals rather than a stage comparison: the live result may carry the same stage
        // as the last forced one and must still count as new.
        while (ReferenceEquals(screen.LastAnalysis, forced) && Time.GetTicksMsec() < deadline)
        {
            await WaitFrames(1);
        }

        var analysis = screen.LastAnalysis;
        // A null result or the same instance after the deadline both mean no live analysis came
        // back; the remaining checks would read stale data, hence the return.
        if (analysis is null || ReferenceEquals(analysis, forced))
        {
            Fail("[reel] aucune analyse rendue avant expiration du delai");
            return;
        }

        // Read right after the analysis arrives, before waiting for the probe, so it reflects the
        // layout of the live state itself.
        var outside = OutsideScreen();
        var button = screen.PrimarySlot.ActionButton;
        GD.Print($"[reel] etat={analysis.Stage} bouton « {button.Text} »");
        GD.Print($"[reel] message : {screen.StatusText}");

        GD.Print($"[reel] packs mesures : {analysis.Packs.Count}, a ecrire : {analysis.FilesToCopy} fichier(s) "
                 + $"({ByteFormat.Describe(analysis.BytesToCopy)}), non verifiables : {analysis.UnverifiableCount}");

        // La sonde repart avec chaque analyse : l'auto-test l'attend jusqu'à son
        // verdict ou sa borne.
        var probeDeadline = Time.GetTicksMsec() + ProbeVerdictTimeoutMilliseconds;
        // Waits only while a probe is pending; if none was started, the loop ends at once.
        while (screen.ServerProbePending && Time.GetTicksMsec() < probeDeadline)
        {
            await WaitFrames(1);
        }

        GD.Print($"[reel] {screen.ServerText}");
        if (screen.ServerProbePending)
        {
            Fail("[reel] la sonde serveur n'a pas rendu de verdict avant expiration du delai");
        }

        GD.Print($"[reel] mise en page inchangee={(outside.Count == 0 ? "oui" : "NON")}");

        // The sandbox install folder starts empty, so NotInstalled is the only acceptable stage;
        // any other, even UpToDate, fails.
        if (analysis.Stage != LauncherStage.NotInstalled)
        {
            Fail($"[reel] etat {analysis.Stage} au lieu de NotInstalled sur un dossier d'installation vide");
        }

        foreach (var id in outside)
        {
            Fail($"[reel] « {id} » a bouge");
        }
    }

    /// <summary>
    /// Modale Options : ouverture par la roue dentée, présence de chaque pièce,
    /// les entrées qui ne montrent que leur page, switch du socle réellement
    /// verrouillé, bascule d'un pack qui atteint bien le disque, fermeture par
    /// la croix et par Échap.
    /// </summary>
    /// <remarks>
    /// L'arrangement des packs n'est pas encore fixé : l'auto-test recense les
    /// lignes <em>où qu'elles soient</em> (rôle, pas chemin), cherche le socle
    /// comme un pack requis, et ne juge que ce qu'il affirme — socle verrouillé
    /// et coché.
    /// </remarks>
    private async Task CheckOptionsDialogAsync()
    {
        var options = screen.Options;
        if (options.Visible)
        {
            Fail("[options] la modale est deja visible avant tout appui sur la roue dentee");
        }

        Press("roue dentee de la barre superieure", screen.OptionsButton);
        await WaitFrames(1);
        GD.Print($"[options] appui sur la roue dentee : modale ouverte={(options.Visible ? "oui" : "NON")} "
                 + $"onglet={options.ActiveTab} version affichee « {options.VersionText} »");
        if (!options.Visible)
        {
            Fail("[options] la roue dentee de la barre superieure n'ouvre pas la modale");
            // Every later step in this method needs the open modal.
            return; // Rien de plus à interroger si elle ne s'ouvre pas.
        }

        // La hauteur réservée de la page active doit être juste dès la première
        // ouverture, sans changement d'onglet.
        CheckFirstOpenPageHeight(options);

        CheckOptionsStructure(options);
        await CheckOptionsTabsAsync(options);
        CheckSocleIsLocked(options);
        CheckUnverifiableMention(options);
        await CheckPackSelectionReachesDiskAsync(options);
        await CheckCloseCrossAsync(options);
        await CheckEscapeClosesAsync(options);
    }

    /// <summary>
    /// Inventaire de la modale Options, navigation comprise, et une ligne avec
    /// son interrupteur par pack — où que soient les packs dans l'arrangement.
    /// </summary>
    private void CheckOptionsStructure(OptionsDialog options)
    {
        // Pack rows are added to the inventory with two entries each, so a row without its switch
        // is reported by name.
        var expected = options.DescribeNodes()
            .Concat(options.DescribePackRows().SelectMany(row => new (string Name, Control Node)[]
            {
                ($"packs — ligne {row.Id}", row.Row),
                ($"packs — interrupteur {row.Id}", row.Switch),
            }))
            .ToArray();
        var missing = expected.Where(entry => !GodotObject.IsInstanceValid(entry.Node)).ToArray();
        var detached = expected.Where(entry =>
                GodotObject.IsInstanceValid(entry.Node) && !entry.Node.IsInsideTree())
            .ToArray();
        GD.Print($"[options] structure : {expected.Length} noeuds attendus, "
                 + $"{expected.Length - missing.Length} presents, {missing.Length} manquant(s), "
                 + $"hors de l'arbre de scene : {detached.Length}");
        foreach (var (name, _) in missing.Concat(detached))
        {
            Fail($"[options] noeud « {name} » absent ou detache de l'arbre");
        }
    }

    /// <summary>
    /// On passe par chaque entrée de navigation et on vérifie que seules la page
    /// et l'entrée demandées sont affichées et en évidence, puis que chaque page
    /// garde, après la navigation, exactement le même jeu de nœuds.
    /// </summary>
    private async Task CheckOptionsTabsAsync(OptionsDialog options)
    {
        var tabs = Enum.GetValues<OptionsTab>();
        // Fingerprints are taken before any navigation, so a page rebuilt while switching tabs
        // shows up as different instance ids.
        var before = tabs.ToDictionary(tab => tab, tab => Fingerprint(options.PageFor(tab)));
        foreach (var tab in tabs)
        {
            Press($"entree de navigation {tab}", options.NavButtonFor(tab));
            await WaitFrames(1);
            var pagesVisible = tabs
                .Where(candidate => options.PageFor(candidate).Visible).ToArray();
            var entriesPressed = tabs
                .Where(candidate => options.NavButtonFor(candidate).ButtonPressed).ToArray();
            GD.Print($"[options] onglet {tab,-13} : page(s) affichee(s) [{string.Join(", ", pagesVisible)}] "
                     + $"entree(s) en evidence [{string.Join(", ", entriesPressed)}] "
                     + $"onglet actif={options.ActiveTab}");
            // Fails both when several pages are visible at once and when the single visible page
            // is the wrong one.
            if (pagesVisible.Length != 1 || pagesVisible[0] != tab)
            {
                Fail($"[options] onglet {tab} : pages affichees [{string.Join(", ", pagesVisible)}] "
                     + $"au lieu de la seule {tab}");
            }

            if (entriesPressed.Length != 1 || entriesPressed[0] != tab)
            {
                Fail($"[options] onglet {tab} : entrees en evidence [{string.Join(", ", entriesPressed)}] "
                     + $"au lieu de la seule {tab}");
            }

            if (options.ActiveTab != tab)
            {
                Fail($"[options] onglet {tab} : la modale se croit sur {options.ActiveTab}");
            }
        }

        foreach (var tab in tabs)
        {
            var after = Fingerprint(options.PageFor(tab));
            // SequenceEqual also compares order: the same nodes in a different traversal order
            // count as a change.
            var intact = after.SequenceEqual(before[tab]);
            GD.Print($"[options] page {tab,-13} : {after.Count} noeud(s), "
                     + $"intacte apres etre passee par les autres onglets={(intact ? "oui" : "NON")}");
            if (!intact)
            {
                Fail($"[options] la page {tab} n'a plus les memes noeuds apres la navigation : "
                     + $"{before[tab].Count} avant, {after.Count} apres");
            }
        }

        // Rester sur Packs pour la suite des contrôles.
        Press("entree de navigation Packs", options.NavButtonFor(OptionsTab.Packs));
        await WaitFrames(1);
    }

    /// <summary>
    /// Le socle de la démonstration (« base ») doit être annoncé requis <em>et</em>
    /// verrouillé coché : c'est l'engagement du rendu, observé ici à l'écran.
    /// </summary>
    private void CheckSocleIsLocked(OptionsDialog options)
    {
        // The positional pattern both rejects a null result and unpacks the tuple; the id is
        // discarded because it was just used for the search.
        if (FindPackRow(options, "base") is not var (_, required, _, packSwitch))
        {
            Fail("[options] aucune ligne pour le pack obligatoire « base »");
            return;
        }

        GD.Print($"[options] packs affiches : [{string.Join(", ", options.DescribePackRows().Select(row => row.Id))}]");
        GD.Print($"[options] socle « base » : requis={(required ? "oui" : "NON")} "
                 + $"verrouille={(packSwitch.Disabled ? "oui" : "NON")} "
                 + $"coche={(packSwitch.ButtonPressed ? "oui" : "NON")} "
                 + $"raison « {packSwitch.TooltipText} »");
        if (!required)
        {
            Fail("[options] le pack « base » n'est pas annonce comme obligatoire");
        }

        if (!packSwitch.Disabled)
        {
            Fail("[options] le socle n'est pas verrouille : il pourrait etre decoche");
        }

        // A locked but unchecked switch fails too: being locked alone does not prove the base pack
        // is installed.
        if (!packSwitch.ButtonPressed)
        {
            Fail("[options] le socle n'est pas coche alors qu'il est obligatoire");
        }
    }

    /// <summary>
    /// La ligne de chaque pack mesuré dit s'il n'est vérifiable que par présence,
    /// faute d'empreinte déclarée par la source, et ne le dit que dans ce cas.
    /// </summary>
    private void CheckUnverifiableMention(OptionsDialog options)
    {
        // Without an analysis no pack can be judged, so this counts as one failure rather than
        // being skipped silently.
        if (screen.LastAnalysis is not { } analysis)
        {
            Fail("[options] aucune analyse disponible pour juger la verifiabilite affichee");
            return;
        }

        foreach (var pack in analysis.Packs)
        {
            if (FindPackRow(options, pack.Id) is not var (_, _, row, _))
            {
                Fail($"[options] aucune ligne pour le pack « {pack.Id} »");
                continue;
            }

            var text = row.NoteText;
            // La mention parle à la fois de présence et d'empreinte.
            var affirmesPresence = text.Contains("presence", StringComparison.OrdinalIgnoreCase)
                                   && text.Contains("empreinte", StringComparison.OrdinalIgnoreCase);
            // Any unverifiable file in the pack means it should be described as verified by
            // presence.
            var mesureesPresence = pack.UnverifiableCount > 0;
            GD.Print($"[options] verifiabilite « {pack.Id} » : mesuree {(mesureesPresence ? "par presence" : "par empreinte")}, "
                     + $"dite {(affirmesPresence ? "par presence" : "par empreinte")} : {text}");
            if (affirmesPresence != mesureesPresence)
            {
                Fail(mesureesPresence
                    ? $"[options] la ligne « {pack.Id} » ne dit pas que ces fichiers ne sont verifiables que par presence"
                    : $"[options] la ligne « {pack.Id} » annonce des fichiers sans empreinte alors que la source les declare toutes");
            }
        }
    }

    /// <summary>
    /// Le geste de l'utilisateur doit atteindre le fichier de réglages : l'auto-test
    /// bascule un pack <em>réellement</em> (propriété publique, comme le ferait un
    /// clic), relit les réglages sur le disque, et vérifie que l'analyse relancée
    /// respecte le choix. Puis il remet le pack, <em>aussi par le geste</em>, dans
    /// son état initial.
    /// </summary>
    /// <remarks>
    /// Pendant l'analyse relancée, aucun interrupteur ne doit rester actionnable ;
    /// au retour au repos, seuls les packs obligatoires restent verrouillés.
    /// </remarks>
    private async Task CheckPackSelectionReachesDiskAsync(OptionsDialog options)
    {
        if (FindPackRow(options, ToggledPackId) is not var (_, _, _, packSwitch))
        {
            Fail($"[options] aucune ligne pour le pack optionnel « {ToggledPackId} »");
            return;
        }

        // Nothing runs at this point in the sequence, so a locked optional switch is already a
        // failure; toggling it would prove nothing.
        if (packSwitch.Disabled)
        {
            // Aucun travail ne tourne ici : l'interrupteur doit être actionnable.
            Fail($"[options] l'interrupteur « {ToggledPackId} » est verrouille alors qu'aucun travail de fond ne tourne");
            return;
        }

        // Read from disk, not from the dialog, so the later comparison proves the write reached
        // the file.
        var atStartFromDisk = ReadSelectedPacksFromDisk();
        var wasSelected = packSwitch.ButtonPressed;
        GD.Print($"[options] reglages relus sur le disque : {screen.SettingsFilePath}");
        GD.Print($"[options] selection avant bascule : [{string.Join(", ", atStartFromDisk)}] "
                 + $"interrupteur « {ToggledPackId} » coche={(wasSelected ? "oui" : "non")}");

        // --- Geste : la bascule, exactement comme un clic ---
        packSwitch.ButtonPressed = !wasSelected;
        await WaitFrames(1);
        var afterToggle = ReadSelectedPacksFromDisk();
        var shouldBePresent = !wasSelected;
        // Read right after one frame: the rerun analysis may already have finished, in which case
        // the lock check below is skipped.
        var settling = screen.HasWorkInFlight;
        GD.Print($"[options] apres bascule ({(shouldBePresent ? "coche" : "decoche")}) : "
                 + $"disque [{string.Join(", ", afterToggle)}] — {options.StatusText}");

        if (settling)
        {
            // Un clic pendant l'analyse relancée doit tomber sur un interrupteur
            // encore verrouillé. Lire avant l'attente.
            var stillUnlocked = options.DescribePackRows()
                .Where(candidate => !candidate.Switch.Disabled)
                .Select(candidate => candidate.Id)
                .ToArray();
            GD.Print("[options] pendant l'analyse relancee : interrupteur(s) encore actionnable(s) ["
                     + string.Join(", ", stillUnlocked) + "]");
            foreach (var id in stillUnlocked)
            {
                Fail($"[options] l'interrupteur « {id} » reste actionnable pendant "
                     + "l'analyse : le recocher annulerait le travail en cours par surprise");
            }
        }

        // The file is read one frame after the toggle, so the write must be synchronous with the
        // gesture or within that frame.
        if (afterToggle.Contains(ToggledPackId, StringComparer.Ordinal) != shouldBePresent)
        {
            Fail($"[options] « {ToggledPackId} » {(shouldBePresent ? "n'a pas ete ecrit dans" : "n'a pas ete retire de")} "
                 + "le fichier de reglages");
        }

        // Required packs must stay out of the stored selection, whatever the toggle state.
        if (afterToggle.Contains("base", StringComparer.Ordinal))
        {
            Fail("[options] le pack obligatoire a ete ecrit dans la selection : le planificateur l'ajoute deja de lui-meme");
        }

        // Waits for the analysis triggered by the toggle; the following checks read the switch and
        // summary it produces.
        await WaitForIdleAsync($"analyse relancee par la bascule de « {ToggledPackId} »");

        // --- L'analyse relancée a tenu compte du choix ---
        if (FindPackRow(options, ToggledPackId) is not var (_, _, _, afterSwitch))
        {
            Fail($"[options] la ligne « {ToggledPackId} » a disparu apres l'analyse relancee");
            return;
        }

        GD.Print($"[options] apres l'analyse relancee : « {ToggledPackId} » "
                 + $"coche={(afterSwitch.ButtonPressed ? "oui" : "non")} · "
                 + $"synthese « {options.PacksSummaryText} »");
        if (afterSwitch.ButtonPressed != shouldBePresent)
        {
            Fail($"[options] l'analyse relancee a repositionne l'interrupteur « {ToggledPackId} » contre le choix de l'utilisateur");
        }

        var summaryPorteLaMention = options.PacksSummaryText.Contains("presence", StringComparison.OrdinalIgnoreCase);
        var lastAnalysis = screen.LastAnalysis;
        // A null LastAnalysis counts as no unverifiable files, so a summary mentioning presence
        // then fails.
        var mesurePresence = lastAnalysis is not null && lastAnalysis.UnverifiableCount > 0;
        if (summaryPorteLaMention != mesurePresence)
        {
            Fail(mesurePresence
                ? "[options] la synthese ne signale pas que des fichiers selectionnes ne sont verifiables que par presence"
                : "[options] la synthese signale des fichiers sans empreinte alors que l'analyse n'en mesure aucun");
        }

        // Au repos, seuls les packs obligatoires restent verrouillés.
        var stillLocked = options.DescribePackRows()
            .Where(candidate => candidate.Switch.Disabled)
            .Select(candidate => candidate.Id)
            .ToArray();
        GD.Print("[options] apres retour au repos : interrupteur(s) encore verrouille(s) ["
                 + string.Join(", ", stillLocked) + "]");
        // Two separate rules: optional switches must be unlocked at rest, required ones must stay
        // locked; a row can break only one of them.
        foreach (var candidate in options.DescribePackRows().Where(candidate => candidate.Switch.Disabled && !candidate.Required))
        {
            Fail($"[options] l'interrupteur optionnel « {candidate.Id} » reste verrouille alors que plus aucun travail de fond ne tourne");
        }

        foreach (var candidate in options.DescribePackRows().Where(candidate => !candidate.Switch.Disabled && candidate.Required))
        {
            Fail($"[options] le pack obligatoire « {candidate.Id} » est devenu decochable apres l'analyse");
        }

        // This is only reported; the restore below is still attempted so the sandbox settings end
        // up as close as possible to their start.
        if (afterSwitch.Disabled)
        {
            // Un interrupteur verrouillé au repos refuserait le geste suivant sans
            // cause visible.
            Fail($"[options] impossible de rendre « {ToggledPackId} » a son etat initial par le chemin de l'utilisateur : l'interrupteur est verrouille");
        }

        // --- Remise en état : le même pack, lui aussi par le geste ---
        afterSwitch.ButtonPressed = wasSelected;
        await WaitFrames(1);
        var restored = ReadSelectedPacksFromDisk();
        GD.Print($"[options] selection remise dans son etat initial : [{string.Join(", ", restored)}]");
        // Compared against the switch's initial state, not against the initial file content.
        if (restored.Contains(ToggledPackId, StringComparer.Ordinal) != wasSelected)
        {
            Fail($"[options] la selection de « {ToggledPackId} » n'a pas ete remise dans son etat initial");
        }

        // Attendre le travail que la remise en état peut déclencher.
        await WaitForIdleAsync($"remise en etat de « {ToggledPackId} »");
    }

    /// <summary>La croix ferme la modale ; la roue dentée la rouvre sur le même onglet.</summary>
    private async Task CheckCloseCrossAsync(OptionsDialog options)
    {
        // The active tab is recorded before closing, so reopening can be checked to keep it.
        var tab = options.ActiveTab;
        Press("croix de fermeture", options.CloseButton);
        await WaitFrames(1);
        GD.Print($"[options] croix de fermeture : modale refermee={(options.Visible ? "NON" : "oui")}");
        if (options.Visible)
        {
            Fail("[options] la croix de fermeture ne referme pas la modale");
        }

        Press("roue dentee de la barre superieure (reouverture)", screen.OptionsButton);
        await WaitFrames(1);
        GD.Print($"[options] reouverture : modale ouverte={(options.Visible ? "oui" : "NON")} "
                 + $"onglet={options.ActiveTab}");
        if (!options.Visible)
        {
            Fail("[options] la modale ne se rouvre pas apres avoir ete fermee");
        }

        if (options.ActiveTab != tab)
        {
            Fail($"[options] la reouverture a change d'onglet : {options.ActiveTab} au lieu de {tab}");
        }
    }

    /// <summary>
    /// Échap ferme la modale : on l'injecte sur la fenêtre, le trajet du vrai
    /// clavier, et non un appel direct à <c>RequestClose</c> — ce dernier ne
    /// prouverait rien sur les gestionnaires d'entrée.
    /// </summary>
    private async Task CheckEscapeClosesAsync(OptionsDialog options)
    {
        // Relies on CheckCloseCrossAsync having reopened the modal; if that reopen failed, Escape
        // cannot be tested.
        if (!options.Visible)
        {
            Fail("[options] la modale devrait encore etre ouverte avant l'essai d'Echap");
            return;
        }

        // Only a pressed event is pushed, with no release.
        var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // Le vrai clavier : l'événement traverse la chaîne d'entrée normale.
        GetViewport().PushInput(escape);
        await WaitFrames(1);
        GD.Print($"[options] Echap : modale refermee={(options.Visible ? "NON" : "oui")}");
        if (options.Visible)
        {
            Fail("[options] Echap ne referme pas la modale");
        }
    }

    /// <summary>
    /// Écran de création de compte : ouverture par le bouton compte de la
    /// barre supérieure, présence des pièces, les cas de validation (bornes
    /// exactes comprises), l'envoi avec son issue affichée, la fermeture par la
    /// croix et par Échap.
    /// </summary>
    /// <remarks>
    /// Aucun serveur d'API de compte n'étant joignable pour l'auto-test, l'envoi
    /// se termine par « Aucune donnee n'a quitte votre poste ». L'auto-test relit
    /// ensuite les réglages pour constater que le mot de passe et l'identifiant
    /// n'y ont pas été écrits, puis vérifie que les champs sont vidés à la
    /// fermeture.
    /// </remarks>
    private async Task CheckAccountCreationAsync()
    {
        var account = screen.AccountScreen;
        if (account.Visible)
        {
            Fail("[compte] l'ecran est deja visible avant tout appui sur le bouton compte");
        }

        Press("bouton compte de la barre superieure", screen.AccountButton);
        await WaitFrames(1);
        GD.Print($"[compte] appui sur le bouton compte : ecran ouvert={(account.Visible ? "oui" : "NON")}");
        if (!account.Visible)
        {
            Fail("[compte] le bouton compte de la barre superieure n'ouvre pas l'ecran de creation");
            // Every later step in this method needs the open screen.
            return; // Rien de plus à interroger si l'écran ne s'ouvre pas.
        }

        CheckAccountStructure(account);
        CheckAccountNotices(account);
        CheckPasswordsAreMasked(account);
        await CheckAccountValidationAsync(account);
        await CheckAccountSubmissionAsync(account);
        await CheckAccountClosersAsync(account);
    }

    /// <summary>
    /// Inventaire des pièces de l'écran de compte : chaque nœud enregistré doit
    /// exister et être entré dans l'arbre.
    /// </summary>
    private void CheckAccountStructure(AccountCreationScreen account)
    {
        var nodes = account.DescribeNodes();
        var missing = nodes.Where(entry => !GodotObject.IsInstanceValid(entry.Node)).ToArray();
        var detached = nodes.Where(entry =>
                GodotObject.IsInstanceValid(entry.Node) && !entry.Node.IsInsideTree())
            .ToArray();
        GD.Print($"[compte] structure : {nodes.Count} noeuds attendus, "
                 + $"{nodes.Count - missing.Length} presents, {missing.Length} manquant(s), "
                 + $"hors de l'arbre de scene : {detached.Length}");
        foreach (var (name, _) in missing.Concat(detached))
        {
            Fail($"[compte] noeud « {name} » absent ou detache de l'arbre");
        }
    }

    /// <summary>
    /// L'écran doit dire que la connexion se fait dans le client de jeu.
    /// </summary>
    private void CheckAccountNotices(AccountCreationScreen account)
    {
        GD.Print($"[compte] ou se connecter : « {account.ConnectionNoticeText} »");
        // Case-insensitive substring test: the wording may change around the phrase as long as it
        // appears.
        if (!account.ConnectionNoticeText.Contains("client de jeu", StringComparison.OrdinalIgnoreCase))
        {
            Fail("[compte] l'ecran ne dit pas que la connexion se fait dans le client de jeu");
        }
    }

    /// <summary>
    /// Le mot de passe et sa confirmation s'affichent masqués ; l'identifiant en
    /// clair.
    /// </summary>
    private void CheckPasswordsAreMasked(AccountCreationScreen account)
    {
        foreach (var field in AccountFieldsInOrder)
        {
            var masked = account.InputFor(field).Secret;
            // Only the two password fields should be secret; the login field is expected in clear.
            var expected = field is AccountField.Password or AccountField.Confirmation;
            GD.Print($"[compte] champ {field} : saisie masquee={(masked ? "oui" : "non")} (attendu : {(expected ? "oui" : "non")})");
            if (masked != expected)
            {
                Fail(expected
                    ? $"[compte] le champ {field} affiche le mot de passe en clair"
                    : $"[compte] le champ {field} est masque sans raison");
            }
        }
    }

    /// <summary>
    /// Les sept cas de validation, bornes comprises : champs vides, identifiant
    /// fait d'espaces, identifiant de deux caractères, mot de passe de trois
    /// caractères, confirmation vide, confirmation différente, formulaire valide.
    /// </summary>
    private async Task CheckAccountValidationAsync(AccountCreationScreen account)
    {
        // Un message attendu par champ dans l'ordre du formulaire ; null : pas de message.
        var cases = AccountValidationCases();
        // Cases run in sequence on the same form without reset; each Fill overwrites all three
        // fields, so no case inherits input.
        foreach (var (label, login, password, confirmation, expected, expectedEnabled) in cases)
        {
            Fill(account, login, password, confirmation);
            await WaitFrames(1); // Laisser une image au formulaire pour rendre son verdict.
            var enabled = !account.SubmitButton.Disabled;
            GD.Print($"[compte] cas « {label} » : identifiant « {login} » "
                     + $"mot de passe {password.Length} car. confirmation {confirmation.Length} car. "
                     + $"envoi actif={(enabled ? "oui" : "non")}");
            GD.Print($"[compte]   messages : identifiant {Quote(account.ErrorTextFor(AccountField.Login))} · "
                     + $"mot de passe {Quote(account.ErrorTextFor(AccountField.Password))} · "
                     + $"confirmation {Quote(account.ErrorTextFor(AccountField.Confirmation))}");
            for (var i = 0; i < AccountFieldsInOrder.Length; i++)
            {
                var field = AccountFieldsInOrder[i];
                // Index i follows AccountFieldsInOrder, so the expected array must list messages
                // in Login, Password, Confirmation order.
                var wanted = expected[i];
                var shown = account.ErrorTextFor(field);
                // A null expectation requires an empty error text; a non-null one only needs to be
                // contained, so the full wording can evolve.
                if (wanted is null && shown.Length > 0)
                {
                    Fail($"[compte] cas « {label} » : le champ {field} affiche « {shown} » alors qu'il est correct");
                }
                else if (wanted is not null && !shown.Contains(wanted, StringComparison.Ordinal))
                {
                    Fail($"[compte] cas « {label} » : le champ {field} affiche {Quote(shown)} "
                         + $"au lieu d'un message contenant « {wanted} »");
                }
            }

            if (enabled != expectedEnabled)
            {
                Fail($"[compte] cas « {label} » : bouton d'envoi {(enabled ? "actif" : "desactive")} contre toute attente");
            }
        }
    }

    /// <summary>
    /// Une demande valide est envoyée et se solde par un échec honnête, affiché
    /// dans l'écran : aucun serveur d'API de compte ne peut valider le compte.
    /// </summary>
    private async Task CheckAccountSubmissionAsync(AccountCreationScreen account)
    {
        // Depends on the last validation case having left a complete, consistent form.
        if (account.SubmitButton.Disabled)
        {
            Fail("[compte] le bouton d'envoi est desactive alors que le formulaire est complet et coherent");
            return;
        }

        // Press emits the signal synchronously; the in-flight flag is polled afterwards for up to
        // ten seconds.
        Press("bouton d'envoi de la creation de compte", account.SubmitButton);
        var deadline = Time.GetTicksMsec() + AccountSubmissionTimeoutMilliseconds;
        while (account.SubmissionInFlight && Time.GetTicksMsec() < deadline)
        {
            await WaitFrames(1);
        }

        GD.Print($"[compte] envoi : demande encore en vol={(account.SubmissionInFlight ? "OUI" : "non")}");
        if (account.SubmissionInFlight)
        {
            Fail("[compte] la demande de creation n'a pas rendu son issue avant expiration du delai");
            return;
        }

        GD.Print($"[compte] issue affichee a l'ecran : « {account.ResultText.Replace('\n', ' ')} »");
        if (account.ResultText.Length == 0)
        {
            Fail("[compte] aucune issue n'est affichee dans l'ecran apres l'envoi");
        }
        else if (!account.ResultText.Contains("Aucune donnee n'a quitte votre poste", StringComparison.Ordinal))
        {
            Fail("[compte] l'echec attendu (aucun serveur d'API de compte lance) n'est pas affiche dans l'ecran");
        }

        // After the result the button must be usable again, since the form still holds valid
        // input.
        if (account.SubmitButton.Disabled)
        {
            Fail("[compte] le bouton d'envoi reste desactive apres l'issue de la demande");
        }

        CheckNoPasswordOnDisk();
    }

    /// <summary>
    /// Les réglages, lus tels quels sur le disque : ni le mot de passe ni
    /// l'identifiant saisis n'y ont été écrits.
    /// </summary>
    private void CheckNoPasswordOnDisk()
    {
        var settingsPath = screen.SettingsFilePath;
        if (!File.Exists(settingsPath))
        {
            Fail($"[compte] fichier de reglages introuvable (« {settingsPath} ») : rien ne peut etre prouve");
            return;
        }

        // Garde-fou contre une écriture future de la saisie dans les réglages.
        var saved = File.ReadAllText(settingsPath)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace('\n', ' ');
        // A plain substring test over the raw file: the values are found whatever JSON key or
        // nesting they sit under.
        var passwordOnDisk = saved.Contains(AccountTestPassword, StringComparison.OrdinalIgnoreCase);
        var loginOnDisk = saved.Contains(AccountTestLogin, StringComparison.OrdinalIgnoreCase);
        GD.Print($"[compte] reglages relus sur le disque (« {settingsPath} ») : {saved}");
        GD.Print($"[compte] mot de passe saisi present dans les reglages={(passwordOnDisk ? "OUI" : "non")} "
                 + $"identifiant saisi present={(loginOnDisk ? "OUI" : "non")}");
        if (passwordOnDisk)
        {
            Fail("[compte] le mot de passe saisi a ete ecrit dans le fichier de reglages");
        }

        if (loginOnDisk)
        {
            Fail("[compte] l'identifiant saisi a ete ecrit dans le fichier de reglages");
        }
    }

    /// <summary>
    /// La croix ferme l'écran ; rouvert, il présente des champs vides et aucune
    /// issue précédente ; Échap — injecté comme le vrai clavier — le referme.
    /// </summary>
    private async Task CheckAccountClosersAsync(AccountCreationScreen account)
    {
        Press("croix de fermeture de la creation de compte", account.CloseButton);
        await WaitFrames(1);
        GD.Print($"[compte] croix de fermeture : ecran referme={(account.Visible ? "NON" : "oui")}");
        if (account.Visible)
        {
            Fail("[compte] la croix de fermeture ne referme pas l'ecran de creation");
        }

        Press("bouton compte de la barre superieure (reouverture)", screen.AccountButton);
        await WaitFrames(1);
        // Counted only for the log; the loop below reports each field separately.
        var stale = AccountFieldsInOrder.Count(field => account.InputFor(field).Text.Length > 0);
        GD.Print($"[compte] reouverture : ecran ouvert={(account.Visible ? "oui" : "NON")} "
                 + $"champs encore remplis={stale} "
                 + $"envoi actif={(account.SubmitButton.Disabled ? "non" : "OUI")} "
                 + $"issue affichee {Quote(account.ResultText)}");
        if (!account.Visible)
        {
            Fail("[compte] l'ecran de creation ne se rouvre pas apres avoir ete ferme");
            return;
        }

        foreach (var field in AccountFieldsInOrder)
        {
            if (account.InputFor(field).Text.Length > 0)
            {
                Fail($"[compte] le champ {field} n'a pas ete vide a la fermeture : une saisie survit a l'ecran");
            }
        }

        // With all fields empty the form is invalid, so a usable submit button means validation
        // was not rerun on reset.
        if (!account.SubmitButton.Disabled)
        {
            Fail("[compte] le bouton d'envoi est actif sur un formulaire vierge");
        }

        if (account.ResultText.Length > 0)
        {
            Fail("[compte] l'issue de l'envoi precedent survit a la reouverture");
        }

        // Only reached if the screen reopened, since the return above skips it otherwise.
        var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // Le vrai clavier, comme pour la modale Options.
        GetViewport().PushInput(escape);
        await WaitFrames(1);
        GD.Print($"[compte] Echap : ecran referme={(account.Visible ? "NON" : "oui")}");
        if (account.Visible)
        {
            Fail("[compte] Echap ne referme pas l'ecran de creation");
        }

        GD.Print($"[compte] travail de fond en vol a la fermeture : {(screen.HasWorkInFlight ? "OUI" : "non")}");
        if (screen.HasWorkInFlight)
        {
            Fail("[compte] du travail de fond reste en vol apres la fermeture de l'ecran de creation");
        }
    }

    /// <summary>
    /// Saisit les trois valeurs du formulaire comme le clavier : texte posé puis
    /// signal de changement émis explicitement. Le texte fourni reste fourni tel
    /// quel — le formulaire décide seul de ce qu'il rogne.
    /// </summary>
    private static void Fill(AccountCreationScreen account, string login, string password, string confirmation)
    {
        TypeInto(account.InputFor(AccountField.Login), login);
        TypeInto(account.InputFor(AccountField.Password), password);
        TypeInto(account.InputFor(AccountField.Confirmation), confirmation);
    }

    /// <summary>Écrit <paramref name="text"/> dans <paramref name="input"/> et déclenche son signal de changement, comme une frappe.</summary>
    private static void TypeInto(LineEdit input, string text)
    {
        input.Text = text;
        // Setting Text from code does not emit text_changed in Godot, so the signal is emitted by
        // hand for the form to validate.
        input.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    /// <summary>
    /// Les sept cas de validation, dans l'ordre des champs : libellé du cas, les
    /// trois saisies, les trois messages attendus (null : pas de message sur le
    /// champ) et l'état attendu du bouton d'envoi.
    /// </summary>
    private static IEnumerable<(
        string Label, string Login, string Password, string Confirmation, string?[] Expected, bool ExpectedEnabled)>
        AccountValidationCases() =>
    [
        ("tous les champs vides", string.Empty, string.Empty, string.Empty,
            ["Identifiant obligatoire", "Mot de passe obligatoire", "Confirmation obligatoire"],
            false),
        ("identifiant fait d'espaces", "   ", AccountTestPassword, AccountTestPassword,
            ["Identifiant obligatoire", null, null],
            false),
        ("identifiant trop court", "jo", AccountTestPassword, AccountTestPassword,
            ["Identifiant trop court", null, null],
            false),
        ("mot de passe trop court", AccountTestLogin, "abc", "abc",
            [null, "Mot de passe trop court", null],
            false),
        ("confirmation vide", AccountTestLogin, AccountTestPassword, string.Empty,
            [null, null, "Confirmation obligatoire"],
            false),
        ("confirmation differente du mot de passe", AccountTestLogin, AccountTestPassword, AccountTestPassword + "-x",
            [null, null, "ne correspond pas"],
            false),
        ("formulaire complet et coherent", AccountTestLogin, AccountTestPassword, AccountTestPassword,
            [null, null, null],
            true),
    ];

    /// <summary>Trace d'un texte : entre guillemets français, ou un tiret s'il est vide.</summary>
    private static string Quote(string text) => text.Length == 0 ? "—" : "« " + text + " »";

    /// <summary>
    /// Appuie sur un bouton pourvu qu'il soit dans l'arbre, visible et réellement
    /// actionnable — visible mais grisé, un clic n'a aucun effet. Chaque refus
    /// est signalé comme échec.
    /// </summary>
    private void Press(string what, BaseButton button)
    {
        // A button that is not valid or not in the tree is refused before any other property is
        // read on it.
        if (!GodotObject.IsInstanceValid(button) || !button.IsInsideTree())
        {
            Fail($"[appui] {what} : bouton absent de l'arbre de scene");
            return;
        }

        if (!button.IsVisibleInTree())
        {
            Fail($"[appui] {what} : bouton invisible, l'utilisateur ne pourrait pas le viser");
            return;
        }

        // Emitting Pressed on a disabled button would still fire its handlers, so the refusal here
        // is what makes the press honest.
        if (button.Disabled)
        {
            Fail($"[appui] {what} : bouton desactive, l'utilisateur ne pourrait pas le presser");
            return;
        }

        // Emits the signal directly rather than simulating a mouse click, so position and overlap
        // with other controls are not tested here.
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>La ligne d'un id donné dans la modale, ou <c>null</c>.</summary>
    private static (string Id, bool Required, OptionRow Row, ChroniqueSwitch Switch)? FindPackRow(
        OptionsDialog options, string packId)
    {
        foreach (var row in options.DescribePackRows())
        {
            // Ordinal match: pack ids are compared exactly, case included.
            if (string.Equals(row.Id, packId, StringComparison.Ordinal))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Ids d'objet de chaque descendant d'un nœud, ordre de parcours compris :
    /// égalité d'identifiants entre deux visites = « les mêmes nœuds ».
    /// </summary>
    private static IReadOnlyList<ulong> Fingerprint(Node root)
    {
        var ids = new List<ulong>();
        // Depth-first, parent before children; the root itself is not included, only its
        // descendants.
        void Collect(Node node)
        {
            foreach (var child in node.GetChildren())
            {
                ids.Add(child.GetInstanceId());
                Collect(child);
            }
        }

        Collect(root);
        return ids;
    }

    /// <summary>La sélection de packs telle que le fichier de réglages la porte sur le disque.</summary>
    private IReadOnlyList<string> ReadSelectedPacksFromDisk() =>
        LauncherSettings.Load(screen.SettingsFilePath).SelectedPackIds;

    /// <summary>
    /// Attend que le travail de fond rende la main, dans la borne de l'analyse.
    /// Au-delà, l'échec est signalé sous le nom du geste — le suivant lirait un
    /// état encore transitoire.
    /// </summary>
    private async Task WaitForIdleAsync(string what)
    {
        // Reuses the 30-second live-analysis bound, since the awaited work is a rerun of that
        // analysis.
        var deadline = Time.GetTicksMsec() + LiveAnalysisTimeoutMilliseconds;
        while (screen.HasWorkInFlight && Time.GetTicksMsec() < deadline)
        {
            await WaitFrames(1);
        }

        if (screen.HasWorkInFlight)
        {
            // The tag is always [options], since only the pack checks call this wait.
            Fail($"[options] {what} : le travail de fond n'a pas rendu la main avant expiration du delai");
        }
    }

    /// <summary>
    /// Géométrie des modales : la carte n'est pas plus haute que son contenu, la
    /// croix est dans son quadrant supérieur droit, et la modale tient dans le
    /// plancher de fenêtre. Vérifié sur la modale d'options et sur l'écran de
    /// compte.
    /// </summary>
    private async Task CheckModalGeometryAsync()
    {
        // Opened directly rather than by the gear button: this step checks layout only, and button
        // behaviour is already covered.
        screen.Options.Open();
        // Two frames let the opened modal finish layout before rectangles are read.
        await WaitFrames(2);
        CheckFirstOpenPageHeight(screen.Options);
        InspectModalGeometry("options", screen.Options.LayoutRoot, screen.Options.CloseButton,
            NamedNode(screen.Options.DescribeNodes(), "modale — carte"));
        await CheckPageHeightsMatchContentAsync(screen.Options);
        screen.Options.RequestClose();
        await WaitFrames(2);

        screen.AccountScreen.Open();
        await WaitFrames(2);
        InspectModalGeometry("compte", screen.AccountScreen.LayoutRoot, screen.AccountScreen.CloseButton,
            NamedNode(screen.AccountScreen.DescribeNodes(), "compte — carte"));
        screen.AccountScreen.RequestClose();
        await WaitFrames(2);
    }

    /// <summary>
    /// Chaque page déclare une hauteur réservée égale à celle de son contenu,
    /// plafonnée.
    /// </summary>
    private async Task CheckPageHeightsMatchContentAsync(OptionsDialog options)
    {
        foreach (var tab in Enum.GetValues<OptionsTab>())
        {
            // SelectTab is called directly; tab navigation through the buttons was already
            // checked.
            options.SelectTab(tab);
            await WaitFrames(2);
            var page = options.PageFor(tab);
            var needed = options.PageContentFor(tab).GetCombinedMinimumSize().Y;
            // Expected height is the content height capped at PageMaximumHeight (430): content of
            // 300 expects 300, content of 600 expects 430.
            var cap = Mathf.Min(needed, OptionsDialog.PageMaximumHeight);
            var reserved = page.CustomMinimumSize.Y;
            GD.Print($"[geometrie] page {tab,-13} : contenu exige {needed:0} — page declare {reserved:0} (attendu {cap:0})");
            // A difference of up to one pixel either way is tolerated.
            if (Mathf.Abs(reserved - cap) > GeometryTolerance)
            {
                Fail($"[geometrie] page {tab} : declare {reserved:0} pour un contenu qui exige {needed:0} "
                     + $"(plafond {OptionsDialog.PageMaximumHeight:0}) — hauteur reservee obsolete");
            }
        }
    }

    /// <summary>
    /// La page active déclare, dès l'ouverture et sans changement d'onglet, une
    /// hauteur réservée égale à celle de son contenu, plafonnée.
    /// </summary>
    private void CheckFirstOpenPageHeight(OptionsDialog options)
    {
        // Uses whichever tab is active at open, without selecting one, so a height set only on tab
        // change is caught.
        var tab = options.ActiveTab;
        var page = options.PageFor(tab);
        var needed = options.PageContentFor(tab).GetCombinedMinimumSize().Y;
        var cap = Mathf.Min(needed, OptionsDialog.PageMaximumHeight);
        var reserved = page.CustomMinimumSize.Y;
        GD.Print($"[geometrie] premiere ouverture, onglet {tab,-13} : contenu exige {needed:0} — page "
                 + $"declare {reserved:0} (attendu {cap:0})");
        if (Mathf.Abs(reserved - cap) > GeometryTolerance)
        {
            Fail($"[geometrie] premiere ouverture, onglet {tab} : declare {reserved:0} pour un contenu qui "
                 + $"exige {needed:0} (plafond {OptionsDialog.PageMaximumHeight:0}) — la modale s'ouvre "
                 + "encore sur une hauteur figee, sans meme avoir change d'onglet");
        }
    }

    /// <summary>Le contrôle d'un inventaire de modale par son nom tel que <c>DescribeNodes</c> l'énumère, ou <c>null</c>.</summary>
    private static Control? NamedNode(IReadOnlyList<(string Name, Control Node)> nodes, string name)
    {
        foreach (var entry in nodes)
        {
            if (string.Equals(entry.Name, name, StringComparison.Ordinal))
            {
                return entry.Node;
            }
        }
        return null;
    }

    /// <summary>Vérifie qu'une carte de modale contient sa croix dans son quadrant supérieur droit, journalise les deux rectangles et échoue sur un écart ; <paramref name="frame"/> est sa fenêtre pour le plancher.</summary>
    private void InspectModalGeometry(string label, Control frame, Control cross, Control? card)
    {
        if (card is null)
        {
            Fail($"[geometrie] {label} : carte introuvable dans l'inventaire de noeuds");
            return;
        }

        var cardRect = card.GetGlobalRect();
        var crossRect = cross.GetGlobalRect();
        var content = card.GetCombinedMinimumSize();
        var modalFrame = frame.GetCombinedMinimumSize();
        var floor = LauncherRoot.MinimumWindowSize;
        GD.Print($"[geometrie] {label} : carte={Describe(cardRect)} contenu exige {content.X:0}x{content.Y:0} — "
                 + $"croix={Describe(crossRect)} — "
                 + $"modale exige {modalFrame.X:0}x{modalFrame.Y:0} pour un plancher de {floor.X}x{floor.Y}");

        // Only a card taller than its content fails; one shorter than its content is not checked
        // here.
        if (cardRect.Size.Y > content.Y + GeometryTolerance)
        {
            Fail($"[geometrie] {label} : carte haute de {cardRect.Size.Y:0} pour un contenu qui exige {content.Y:0} "
                 + $"— {cardRect.Size.Y - content.Y:0} de vide");
        }

        // Grown by the tolerance so a cross sitting exactly on the card border is still accepted.
        if (!cardRect.Grow(GeometryTolerance).Encloses(crossRect))
        {
            Fail($"[geometrie] {label} : la croix deborde de la carte (croix {Describe(crossRect)}, "
                 + $"carte {Describe(cardRect)})");
        }

        var crossCenter = crossRect.Position + (crossRect.Size / 2);
        var cardCenter = cardRect.Position + (cardRect.Size / 2);
        // Godot y grows downward, so upper means a centre y not greater than the card's; a cross
        // exactly on a centre line still passes.
        if (crossCenter.X < cardCenter.X || crossCenter.Y > cardCenter.Y)
        {
            Fail($"[geometrie] {label} : la croix n'est pas dans le quadrant superieur droit de la "
                 + $"carte (centre croix ({crossCenter.X:0.#}, {crossCenter.Y:0.#}), "
                 + $"centre carte ({cardCenter.X:0.#}, {cardCenter.Y:0.#}))");
        }

        // Either axis above the floor fails: the modal must fit the smallest window the launcher
        // allows.
        if (modalFrame.X > floor.X || modalFrame.Y > floor.Y)
        {
            Fail($"[geometrie] {label} : la modale exige {modalFrame.X:0}x{modalFrame.Y:0}, "
                 + $"au-dela du plancher {floor.X}x{floor.Y}");
        }

        if (!screen.GetGlobalRect().Encloses(cardRect))
        {
            Fail($"[geometrie] {label} : la carte sort du cadre de l'ecran");
        }
    }

    // ----------------------------------------------------------------- oracles

    private static IEnumerable<(LauncherStage Stage, string Text, bool Enabled)> Expectations() =>
    [
        (LauncherStage.SourceMissing, "INSTALLER", false),
        (LauncherStage.NotInstalled, "INSTALLER", true),
        (LauncherStage.Interrupted, "REPRENDRE", true),
        (LauncherStage.UpdateAvailable, "METTRE A JOUR", true),
        (LauncherStage.UpToDate, "JOUER", true),
    ];

    /// <summary>
    /// Un résultat d'analyse artificiel : seul l'état est significatif ici.
    /// </summary>
    private static AnalysisResult AnalysisFor(LauncherStage stage)
    {
        var reason = $"Etat force par l'auto-test : {stage}.";
        IReadOnlyList<PackSummary> packs = Array.Empty<PackSummary>();
        // 0 files and 0 bytes only for UpToDate; every other forced state claims 42 files and 123
        // 456 789 bytes to copy.
        var filesToCopy = stage == LauncherStage.UpToDate ? 0 : 42;
        var bytesToCopy = stage == LauncherStage.UpToDate ? 0L : 123_456_789L;
        // Only UpdateAvailable carries unverifiable files, so only that forced state shows the
        // warning used by the silence check.
        var unverifiable = stage == LauncherStage.UpdateAvailable ? 12 : 0;
        // The empty string marks states where nothing was installed before; the others claim an
        // earlier install.
        var installedVersion = stage is LauncherStage.SourceMissing or LauncherStage.NotInstalled
            ? string.Empty
            : "0.1.0";

        return new AnalysisResult(
            stage, reason, packs, filesToCopy, bytesToCopy, 0, unverifiable,
            "0.1.0", installedVersion, null);
    }

    private List<string> OutsideScreen()
    {
        var screenRect = screen.GetGlobalRect();
        var outside = new List<string>();
        foreach (var (name, node) in screen.DescribeNodes())
        {
            // Hidden nodes are skipped, so a control placed off-screen but not visible does not
            // fail.
            if (node.IsVisibleInTree() && !screenRect.Encloses(node.GetGlobalRect()))
            {
                outside.Add(name);
            }
        }
        return outside;
    }

    private static string Describe(Rect2 rect) =>
        $"({rect.Position.X:0.#}, {rect.Position.Y:0.#}, {rect.Size.X:0.#}, {rect.Size.Y:0.#})";

    private void Fail(string message)
    {
        // Every failure both increments the counter that sets the exit code and prints to stderr.
        failures++;
        GD.PrintErr(message);
    }

    private async Task WaitFrames(int frames)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            // Each iteration resumes after one process frame of the scene tree; a frame count of
            // zero returns at once.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
