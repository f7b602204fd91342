/*
 * Builds a full-screen Godot modal where a user types a login, a password and its confirmation,
 * checks them live, and passes a valid request to MainScreen.SubmitAccountCreation. The
 * constructor creates the header and the three FieldBlock rows. BuildFrame then lays out the veil,
 * the bounded card and the scrollable form, and BuildForm adds the fields, the submit button and
 * the result label. Each edit marks its block as touched and reruns RefreshValidation, which shows
 * errors only under touched fields but disables submit while any field is invalid or a request is
 * pending. Open and RequestClose both reset the form, and Escape closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrabeVio.App.UI.Chronique;
using Belvoro.Launcher.Core.Accounts;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// Modale de creation de compte, en plein ecran : voile l'accueil derriere un velum et centre une carte
/// avec un bandeau « CREATION DE COMPTE », un renvoi vers le client de jeu pour la connexion et un
/// formulaire vertical (identifiant, mot de passe, confirmation).
/// </summary>
internal sealed partial class AccountCreationScreen : Control
{
    /// <summary>
    /// Caps for the card size: BuildFrame passes the width and height to the BoundedCenterBox, so
    /// the card is never larger than 620×560 and a taller form scrolls inside it.
    /// </summary>
    private const float CardMaximumWidth = 620.0f;
    private const float FormMinimumWidth = 480.0f;
    private const float CardMaximumHeight = 560.0f;
    private const int CardPadding = 28;
    private const int BlockSpacing = 22;
    private const int FieldSpacing = 6;
    private const float InputHeight = 38.0f;
    private const float SubmitHeight = 52.0f;
    private const float FiletHeight = 3.0f;
    private const float VeilOpacity = 0.62f;

    /// <summary>
    /// These minimums feed both the placeholders built in the constructor and the validation
    /// messages, so changing one value updates both texts.
    /// </summary>
    private const int MinimumLoginLength = 3;
    private const int MinimumPasswordLength = 4;

    private readonly MainScreen screen;
    private readonly ColorRect veil = new();
    private readonly MarginContainer frame = new();
    private readonly VBoxContainer form = new();
    private readonly PanelContainer card = new();
    private readonly Panel header;
    private readonly HudGlyph person = new(HudGlyph.Kind.Person, ChroniqueTheme.OnWood);
    private readonly CloseCrossButton close = new("Fermer la creation de compte (Echap)");
    private readonly Label notice = new();
    private readonly HudSectionDivider noticeFilet = new();
    /// <summary>
    /// The array order sets the order of the rows in the form and in DescribeNodes, and BlockFor
    /// searches it by field.
    /// </summary>
    private readonly FieldBlock[] blocks;
    private readonly HudSectionDivider formFilet = new();
    private readonly Button submit = new();
    private readonly Label result = new();
    /// <summary>
    /// Set by OnSubmitPressed and cleared by either callback. While it is true, RefreshValidation
    /// keeps submit disabled even when every field is valid. ClearForm does not reset it.
    /// </summary>
    private bool submissionInFlight;

    internal AccountCreationScreen(MainScreen screen)
    {
        // Rejects a null screen before storing it, because OnSubmitPressed calls it without
        // checking.
        ArgumentNullException.ThrowIfNull(screen);
        this.screen = screen;
        Name = nameof(AccountCreationScreen);
        // Stays hidden until Open is called.
        Visible = false;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // La modale capture tout ce qui la couvre : rien n'atteint l'accueil en dessous.
        MouseFilter = MouseFilterEnum.Stop;

        // Field initializers have already created person and close, so the header can embed them
        // here.
        header = ModalLayout.CreateHeader("CREATION DE COMPTE", person, close);
        blocks =
        [
            new FieldBlock(AccountField.Login, "Identifiant",
                $"{MinimumLoginLength} caracteres au minimum", secret: false),
            new FieldBlock(AccountField.Password, "Mot de passe",
                $"{MinimumPasswordLength} caracteres au minimum", secret: true),
            new FieldBlock(AccountField.Confirmation, "Confirmation du mot de passe",
                "Retapez le mot de passe a l'identique", secret: true),
        ];

        // BuildFrame must run first: it adds the notice and its filet to form, so they sit above
        // the rows that BuildForm appends. RefreshValidation runs last so that submit starts
        // disabled with the "complete the form" tooltip.
        BuildFrame();
        BuildForm();
        RefreshValidation();
    }

    /// <summary>Conteneur racine cadre.</summary>
    internal Control LayoutRoot => frame;

    /// <summary>Croix de fermeture.</summary>
    internal CloseCrossButton CloseButton => close;

    /// <summary>Bouton d'envoi du formulaire.</summary>
    internal Button SubmitButton => submit;

    /// <summary>Bandeau renvoyant vers la connexion dans le client de jeu.</summary>
    internal string ConnectionNoticeText => notice.Text;

    /// <summary>Issue affichee apres l'envoi, vide tant qu'aucune demande n'a ete traitee.</summary>
    internal string ResultText => result.Visible ? result.Text : string.Empty;

    /// <summary>Vrai du lancement de la demande jusqu'a la reponse du depot.</summary>
    internal bool SubmissionInFlight => submissionInFlight;

    /// <summary>
    /// Recensement de controle : chaque rang expose un libelle lisible.
    /// </summary>
    internal IReadOnlyList<(string Label, Control Node)> DescribeNodes()
    {
        // Lists the fixed widgets first, then three rows per block: with three blocks that makes
        // 10 + 9 = 19 entries.
        var rows = new List<(string Label, Control Node)>
        {
            ("compte — voile", veil),
            ("compte — carte", card),
            ("compte — bandeau", header),
            ("compte — glyphe", person),
            ("compte — croix de fermeture", close),
            ("compte — ou se connecter", notice),
            ("compte — filet du bandeau", noticeFilet),
            ("compte — filet du formulaire", formFilet),
            ("compte — bouton d'envoi", submit),
            ("compte — issue de l'envoi", result),
        };
        foreach (FieldBlock block in blocks)
        {
            // The enum name is inserted as it stands, for example "compte — saisie Password".
            rows.Add(($"compte — intitule {block.Field}", block.CaptionLabel));
            rows.Add(($"compte — saisie {block.Field}", block.Input));
            rows.Add(($"compte — message {block.Field}", block.ErrorLabel));
        }
        return rows;
    }

    /// <summary>Champ de saisie d'un champ du formulaire.</summary>
    internal LineEdit InputFor(AccountField field) => BlockFor(field).Input;

    /// <summary>Message de validation affiche sous un champ, vide tant qu'il n'est pas en defaut.</summary>
    internal string ErrorTextFor(AccountField field)
    {
        Label label = BlockFor(field).ErrorLabel;
        // Hidden means no error, so an untouched field reads as empty whatever its label holds.
        return label.Visible ? label.Text : string.Empty;
    }

    /// <summary>Ouvre la modale sur un formulaire vierge.</summary>
    internal void Open()
    {
        // Clears before showing so no earlier input flashes up. MoveToFront puts the modal last
        // among its siblings so it draws above them, and focus starts on the login field.
        ClearForm();
        Visible = true;
        MoveToFront();
        BlockFor(AccountField.Login).Input.GrabFocus();
    }

    /// <summary>Referme la modale sur un formulaire vierge, sans jamais soumettre.</summary>
    internal void RequestClose()
    {
        // Hides first, then clears the form. Nothing is submitted.
        Visible = false;
        ClearForm();
    }

    public override void _Input(InputEvent @event)
    {
        // A hidden modal ignores every key, so Escape reaches the rest of the interface.
        if (!Visible)
        {
            return;
        }
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            RequestClose();
            // Marks Escape as handled so it does not travel further once it has closed the modal.
            AcceptEvent();
        }
    }

    private void BuildFrame()
    {
        // Wood colour at 62 % opacity: the home screen shows through, dimmed. The veil's Stop
        // filter also swallows clicks on it.
        veil.Color = ChroniqueTheme.Wood with { A = VeilOpacity };
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        veil.MouseFilter = MouseFilterEnum.Stop;
        AddChild(veil);

        ModalLayout.StyleFrame(frame);
        AddChild(frame);
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var bounded = new BoundedCenterBox { MaximumSize = new Vector2(CardMaximumWidth, CardMaximumHeight) };
        frame.AddChild(bounded);

        card.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateWindowFrameBox());
        // The close cross uses the same path as Escape, so it also resets the form.
        close.Pressed += RequestClose;
        bounded.AddChild(ModalLayout.CreateShell(card));

        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        card.AddChild(stack);
        stack.AddChild(header);

        // Horizontal scrolling is off and vertical scrolling is automatic, so a form taller than
        // the bounded card scrolls. FollowFocus keeps the focused input in view while tabbing.
        var formScroll = new ScrollContainer
        {
            Name = "AccountScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(FormMinimumWidth, 0),
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            FollowFocus = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        stack.AddChild(formScroll);

        MarginContainer pad = ModalLayout.CreateMargin(CardPadding, CardPadding, CardPadding, CardPadding);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        formScroll.AddChild(pad);

        form.MouseFilter = MouseFilterEnum.Ignore;
        form.AddThemeConstantOverride("separation", BlockSpacing);
        pad.AddChild(form);

        ModalLayout.HugContent(formScroll, pad, FormMinimumWidth + CardPadding);

        // Renvoi vers le jeu : la connexion ne se fait pas dans le launcher.
        StyleLabel(notice,
            "La connexion ne se fait pas ici, mais dans le client de jeu, une fois le jeu installe. " +
            "Le launcher ne sert qu'a creer un compte : ne cherchez pas de formulaire de connexion, " +
            "il n'y en a pas.",
            15, ChroniqueTheme.InkMuted);
        ModalLayout.Follow(notice);
        form.AddChild(notice);

        // A thin 3-pixel separator between the notice and the fields.
        noticeFilet.CustomMinimumSize = new Vector2(0, FiletHeight);
        form.AddChild(noticeFilet);
    }

    private void BuildForm()
    {
        // Appended after the notice, so the final order is notice, filet, login, password,
        // confirmation, filet, submit, result.
        foreach (FieldBlock block in blocks)
        {
            PlaceBlock(block);
        }

        formFilet.CustomMinimumSize = new Vector2(0, FiletHeight);
        form.AddChild(formFilet);

        submit.Text = "CREER LE COMPTE";
        ChroniqueTheme.StyleButton(submit, true, 18, ChroniqueTheme.ButtonFormat.Regular);
        submit.CustomMinimumSize = new Vector2(0, SubmitHeight);
        submit.Pressed += OnSubmitPressed;
        form.AddChild(submit);

        StyleLabel(result, string.Empty, 14, ChroniqueTheme.Ink);
        ModalLayout.Follow(result);
        // Hidden until SetResult is given non-empty text.
        result.Visible = false;
        form.AddChild(result);
    }

    private void PlaceBlock(FieldBlock block)
    {
        block.Column.MouseFilter = MouseFilterEnum.Ignore;
        block.Column.AddThemeConstantOverride("separation", FieldSpacing);
        form.AddChild(block.Column);

        StyleLabel(block.CaptionLabel, block.CaptionText, 17, ChroniqueTheme.InkStrong,
            ChroniqueTheme.BarlowSemiBold);
        block.Column.AddChild(block.CaptionLabel);

        ChroniqueTheme.StyleLineEdit(block.Input);
        block.Input.PlaceholderText = block.Placeholder;
        block.Input.Secret = block.Secret;
        block.Input.CustomMinimumSize = new Vector2(0, InputHeight);
        // The lambda captures its own block, so typing in one field marks only that field as
        // touched before validation reruns.
        block.Input.TextChanged += _ => OnFieldEdited(block);
        block.Column.AddChild(block.Input);

        // Error labels start empty and hidden. RefreshValidation fills and shows them.
        StyleLabel(block.ErrorLabel, string.Empty, 13, ChroniqueTheme.Danger);
        ModalLayout.Follow(block.ErrorLabel);
        block.ErrorLabel.Visible = false;
        block.Column.AddChild(block.ErrorLabel);
    }

    private static void StyleLabel(Label label, string text, int fontSize, Color color, FontFile? font = null)
    {
        label.Text = text;
        ChroniqueTheme.StyleLabel(label, fontSize, color, font, HorizontalAlignment.Left);
        // Labels ignore the mouse so clicks go to the controls around them.
        label.MouseFilter = MouseFilterEnum.Ignore;
    }

    // Regle metier : chaque champ en defaut signale son propre motif sous lui, le bouton reste inerte
    // tant que l'un d'eux l'est.
    private void RefreshValidation()
    {
        // Validity is counted over all fields, touched or not. For example, with "ab" typed as the
        // login only, the login shows "trop court", the empty password shows nothing, and submit
        // still stays disabled.
        bool everyFieldValid = true;
        foreach (FieldBlock block in blocks)
        {
            string? problem = DescribeProblem(block.Field);
            everyFieldValid &= problem is null;
            // Only a non-null, non-empty problem is shown, and only after the user has edited that
            // field.
            if (block.Touched && problem is { Length: > 0 })
            {
                block.ErrorLabel.Text = problem;
                block.ErrorLabel.Visible = true;
                ModalLayout.Reserve(block.ErrorLabel);
            }
            else
            {
                block.ErrorLabel.Text = string.Empty;
                block.ErrorLabel.Visible = false;
            }
        }
        SetSubmitEnabled(everyFieldValid && !submissionInFlight);
    }

    private string? DescribeProblem(AccountField field) => field switch
    {
        AccountField.Login => DescribeLoginProblem(),
        AccountField.Password => DescribePasswordProblem(),
        AccountField.Confirmation => DescribeConfirmationProblem(),
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Champ de formulaire inconnu."),
    };

    private string? DescribeLoginProblem()
    {
        string login = LoginValue;
        // The login is trimmed first, so " ab " has length 2 and gets the too-short message. The 0
        // case is listed before < 3, so an empty field reports "obligatoire".
        return login.Length switch
        {
            0 => "Identifiant obligatoire.",
            < MinimumLoginLength => $"Identifiant trop court : {MinimumLoginLength} caracteres au minimum.",
            _ => null,
        };
    }

    private string? DescribePasswordProblem()
    {
        string password = PasswordValue;
        // The password is not trimmed, so spaces count toward the 4 characters.
        return password.Length switch
        {
            0 => "Mot de passe obligatoire.",
            < MinimumPasswordLength =>
                $"Mot de passe trop court : {MinimumPasswordLength} caracteres au minimum.",
            _ => null,
        };
    }

    private string? DescribeConfirmationProblem()
    {
        string confirmation = ConfirmationValue;
        if (confirmation.Length == 0)
        {
            return "Confirmation obligatoire.";
        }
        // The comparison is ordinal and case-sensitive against the raw password. The confirmation
        // can be valid while the password itself is still too short.
        return string.Equals(confirmation, PasswordValue, StringComparison.Ordinal)
            ? null
            : "La confirmation ne correspond pas au mot de passe.";
    }

    private void OnFieldEdited(FieldBlock block)
    {
        block.Touched = true;
        RefreshValidation();
    }

    private void OnSubmitPressed()
    {
        // The flag is set before RefreshValidation so the button is disabled and shows the
        // in-progress tooltip before the request leaves. Only the trimmed login and the raw
        // password are sent.
        submissionInFlight = true;
        RefreshValidation();
        SetResult("Demande de creation en cours de traitement…", ChroniqueTheme.InkMuted);
        screen.SubmitAccountCreation(LoginValue, PasswordValue, OnCreationAnswered, OnCreationFailed);
    }

    private void OnCreationAnswered(AccountCreationResult creation)
    {
        // The form is not cleared after an answer, so once the flag drops, the same still-valid
        // values re-enable submit.
        submissionInFlight = false;
        RefreshValidation();
        if (creation.Success)
        {
            SetResult(creation.Message, ChroniqueTheme.Ink);
            return;
        }
        // A refusal shows the repository's message plus a reassurance line, in danger colour. The
        // log records only that message.
        SetResult(creation.Message +
                  "\nAucune donnee n'a quitte votre poste — ni identifiant, ni mot de passe — et rien " +
                  "n'a ete enregistre.", ChroniqueTheme.Danger);
        GD.PushWarning("[Belvoro] Creation de compte refusee : " + creation.Message);
    }

    private void OnCreationFailed(Exception exception)
    {
        submissionInFlight = false;
        RefreshValidation();
        // The user sees only the exception message, while the full exception goes to the Godot
        // error log.
        SetResult("Demande de creation impossible : " + exception.Message, ChroniqueTheme.Danger);
        GD.PushError($"[Belvoro] Creation de compte : {exception}");
    }

    private string LoginValue => BlockFor(AccountField.Login).Input.Text.Trim();

    private string PasswordValue => BlockFor(AccountField.Password).Input.Text;

    private string ConfirmationValue => BlockFor(AccountField.Confirmation).Input.Text;

    /// <summary>
    /// First throws if no block has the field, so every AccountField that is looked up needs a
    /// matching entry in blocks.
    /// </summary>
    private FieldBlock BlockFor(AccountField field) => blocks.First(block => block.Field == field);

    private void ClearForm()
    {
        foreach (FieldBlock block in blocks)
        {
            block.Input.Text = string.Empty;
            // Touched is reset after the text is cleared, so the block ends up untouched whatever
            // clearing triggers.
            block.Touched = false;
        }
        // An empty result hides the result label.
        SetResult(string.Empty, ChroniqueTheme.Ink);
        RefreshValidation();
    }

    private void SetResult(string text, Color colour)
    {
        result.Text = text;
        result.AddThemeColorOverride("font_color", colour);
        // The label is visible only when it has text.
        result.Visible = text.Length > 0;
        ModalLayout.Reserve(result);
    }

    private void SetSubmitEnabled(bool enabled)
    {
        submit.Disabled = !enabled;
        submit.MouseDefaultCursorShape = enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        // The in-progress tooltip takes priority. Otherwise the tooltip follows enabled, which
        // RefreshValidation derives from field validity.
        submit.TooltipText = submissionInFlight
            ? "Demande en cours de traitement."
            : enabled
                ? "Envoyer la demande de creation de compte."
                : "Completez le formulaire : chaque champ en defaut affiche son motif.";
    }

    /// <summary>Un champ du formulaire : son intitule, sa saisie, son message de validation.</summary>
    private sealed class FieldBlock(AccountField field, string caption, string placeholder, bool secret)
    {
        /// <summary>
        /// Everything except Touched is fixed at construction. Touched turns true on the first edit
        /// and goes back to false only in ClearForm.
        /// </summary>
        internal AccountField Field { get; } = field;
        internal string CaptionText { get; } = caption;
        internal string Placeholder { get; } = placeholder;
        internal bool Secret { get; } = secret;
        internal VBoxContainer Column { get; } = new();
        internal Label CaptionLabel { get; } = new();
        internal LineEdit Input { get; } = new();
        internal Label ErrorLabel { get; } = new();
        internal bool Touched { get; set; }
    }
}
