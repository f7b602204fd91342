using Godot;
using BrabeVio.App.UI.Chronique;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// One selectable option: a caption with an optional subtitle stating its effect, and on the right either
/// a toggle or a picker, with a note beneath when the chosen value has consequences worth flagging. A
/// separator closes the row off. Everything about a row lives here so every kind of option looks alike.
/// </summary>
internal abstract partial class OptionRowBase : VBoxContainer
{
    private const float TextMinimumWidth = 200;
    private const int ControlSpacing = 16;
    private const int TextSpacing = 6;
    private const int FiletSpacing = 10;
    private const float FiletHeight = 3;

    private readonly HBoxContainer body = new();
    private readonly VBoxContainer column = new();
    private readonly Label caption = new();
    private readonly Label description = new();
    private readonly Label note = new();

    // The Chronique divider closing the row off.
    private readonly HudSectionDivider filet = new();

    protected OptionRowBase(string captionText, string descriptionText)
    {
        // The default Stop would swallow wheel events the modal's scroll area needs.
        MouseFilter = MouseFilterEnum.Pass;
        // FiletSpacing separates the body from the divider below it.
        AddThemeConstantOverride("separation", FiletSpacing);

        // Pass here too, so wheel events cross the body on their way to the scroll area.
        body.MouseFilter = MouseFilterEnum.Pass;
        body.AddThemeConstantOverride("separation", ControlSpacing);
        AddChild(body);

        // The text column never takes mouse input; the labels are also set to Ignore in Style.
        column.MouseFilter = MouseFilterEnum.Ignore;
        column.AddThemeConstantOverride("separation", TextSpacing);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // At a low resolution the controls this column sits beside crowd it out entirely, leaving
        // the text caption whatever width they tore off; the labels wrap in zero width without this.
        column.CustomMinimumSize = new Vector2(TextMinimumWidth, 0);
        body.AddChild(column);

        Style(caption, captionText, 18, ChroniqueTheme.InkStrong, ChroniqueTheme.BarlowSemiBold);
        column.AddChild(caption);

        Style(description, descriptionText, 14, ChroniqueTheme.InkMuted);
        ModalLayout.Follow(description);
        // An empty subtitle is hidden so it leaves no blank line and no extra TextSpacing gap.
        description.Visible = descriptionText.Length > 0;
        column.AddChild(description);

        Style(note, string.Empty, 13, ChroniqueTheme.InkFaint);
        ModalLayout.Follow(note);
        // The note stays hidden until SetNote receives non-empty text.
        note.Visible = false;
        column.AddChild(note);

        filet.CustomMinimumSize = new Vector2(0, FiletHeight);
        AddChild(filet);
    }

    public string CaptionText => caption.Text;

    /// <summary>
    /// A hidden note reads as empty even if it still holds text from before.
    /// </summary>
    public string NoteText => note.Visible ? note.Text : string.Empty;

    public void SetCaption(string text) => caption.Text = text;

    public void SetDescription(string text)
    {
        description.Text = text;
        description.Visible = text.Length > 0;
        // Re-measured at once, because a new text can change the line count without resizing the
        // label.
        ModalLayout.Reserve(description);
    }

    public void SetNote(string text, Color color)
    {
        note.Text = text;
        note.AddThemeColorOverride("font_color", color);
        note.Visible = text.Length > 0;
        ModalLayout.Reserve(note);
    }

    public void HideFilet() => filet.Visible = false;

    /// <summary>
    /// ShrinkEnd pins the control to the right of the row, beside the expanding text column.
    /// </summary>
    protected void AttachToBody(Control control, Vector2 size)
    {
        control.CustomMinimumSize = size;
        control.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        control.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(control);
    }

    /// <summary>A control the width of the options column rather than tucked in beside the caption.</summary>
    protected void AddUnderDescription(Control row)
    {
        column.AddChild(row);
        // Keeps the note last, beneath the added row.
        column.MoveChild(note, -1);
    }

    private static void Style(Label label, string text, int fontSize, Color color, FontFile? font = null)
    {
        label.Text = text;
        ChroniqueTheme.StyleLabel(label, fontSize, color, font);
        label.MouseFilter = MouseFilterEnum.Ignore;
    }
}
