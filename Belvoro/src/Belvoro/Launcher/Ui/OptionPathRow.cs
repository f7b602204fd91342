using Godot;
using BrabeVio.App.UI.Chronique;

namespace Belvoro.Launcher.Ui;

/// <summary>An option whose value is located on disk: the folder it points at, shown, and its Browse.</summary>
internal sealed partial class OptionPathRow : OptionRowBase
{
    private const float FieldHeight = 36;
    private const float BrowseWidth = 156;
    private const int FieldSpacing = 12;

    private readonly LineEdit field = new();
    private readonly Button browse = new();

    public OptionPathRow(string caption, string description, string placeholder) : base(caption, description)
    {
        var actions = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        actions.AddThemeConstantOverride("separation", FieldSpacing);

        ChroniqueTheme.StyleLineEdit(field);
        // Read only: the path is set through SetValue, from the Browse button's result.
        field.Editable = false;
        field.PlaceholderText = placeholder;
        field.CustomMinimumSize = new Vector2(0, FieldHeight);
        // The field takes all width left after the fixed 156 pixel Browse button and the 12 pixel
        // gap.
        field.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(field);

        browse.Text = "Parcourir…";
        ChroniqueTheme.StyleButton(
            browse, false, 16, ChroniqueTheme.ButtonFormat.Compact);
        browse.CustomMinimumSize = new Vector2(BrowseWidth, FieldHeight);
        browse.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        browse.MouseDefaultCursorShape = CursorShape.PointingHand;
        actions.AddChild(browse);

        // Under the caption and subtitle: the field and the Browse button share one row to themselves,
        // so the path is as wide as the window allows.
        AddUnderDescription(actions);
    }

    public Button BrowseButton => browse;

    /// <summary>
    /// Holds the text last passed to SetValue, or an empty string before any call.
    /// </summary>
    public string Value => field.Text;

    public void SetValue(string path)
    {
        field.Text = path;
        // The tooltip shows a path too long for the field in full.
        field.TooltipText = path;
    }
}
