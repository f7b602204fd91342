using System;
using Godot;
using BrabeVio.App.UI.Chronique;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// The primary action slot of the launcher. The slot keeps its exact size whatever it shows,
/// so the action and the progress read as one consistent object: the switch between them is a
/// visibility swap inside a container of fixed size. The view-model decides what a state *means*;
/// this control only renders it.
/// </summary>
internal sealed partial class PrimaryActionSlot : Control
{
    /// <summary>Font size of the action label and of the percent readout.</summary>
    private const int ActionFontSize = 24;

    /// <summary>Border width of the action plate, the same in the normal, hover and pressed states.</summary>
    private const int PlateBorderWidth = 2;

    /// <summary>Opacity of the hatch strokes on the disabled action.</summary>
    private const float HatchAlpha = 0.28f;

    /// <summary>
    /// Outer size of the slot in pixels; the action, the bar and the readout all fill it, so each
    /// state takes exactly this space.
    /// </summary>
    public static readonly Vector2 SlotSize = new Vector2(400, 56);

    private readonly Button action = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label percent = new Label();

    public PrimaryActionSlot()
    {
        // Size and minimum size are both set so a container cannot shrink the slot below 400 by 56
        // when it switches content.
        Size = SlotSize;
        CustomMinimumSize = SlotSize;
        // Children are clipped to the slot.
        ClipContents = true;
        // The slot keeps its own width instead of filling its column.
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;

        SkinAction(action);
        // Each child covers the whole slot, so the swap between action and progress never moves
        // the layout.
        action.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(action);

        // The bar works on a ratio from 0 to 1, not on bytes; ShowProgress feeds it the clamped
        // ratio directly.
        progress.MinValue = 0;
        progress.MaxValue = 1;
        // Fine enough that the bar moves between two percents.
        progress.Step = 0.0001;
        progress.ShowPercentage = false;
        // The bar and the percent label let clicks pass, so they never take input meant for the
        // slot while it is working.
        progress.MouseFilter = MouseFilterEnum.Ignore;
        progress.AddThemeStyleboxOverride("background", ChroniqueTheme.CreateBox(ChroniqueTheme.Track, ChroniqueTheme.Border, ChroniqueTheme.RailButtonCornerRadius, 1));
        progress.AddThemeStyleboxOverride("fill", ChroniqueTheme.CreateBox(ChroniqueTheme.Accent, ChroniqueTheme.AccentBorder, ChroniqueTheme.RailButtonCornerRadius));
        progress.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        progress.Visible = false;
        AddChild(progress);

        // The percent uses the same font size as the action label, so the text keeps its height
        // when the states swap.
        ChroniqueTheme.StyleLabel(percent, ActionFontSize, ChroniqueTheme.InkStrong, ChroniqueTheme.Display, HorizontalAlignment.Center);
        percent.MouseFilter = MouseFilterEnum.Ignore;
        percent.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        percent.Visible = false;
        AddChild(percent);
    }

    public Button ActionButton => action;

    /// <summary>True while the slot is showing its progress state (a download is underway).</summary>
    public bool IsWorking => progress.Visible;

    public string PercentText => percent.Text;

    /// <summary>
    /// Back to the action state: the button is shown and the bar and percent are hidden, so exactly
    /// one state is visible at a time.
    /// </summary>
    public void ShowAction(string text, bool enabled, string hint)
    {
        action.Text = text;
        action.Disabled = !enabled;
        action.TooltipText = hint;
        // A disabled action keeps the plain arrow so the cursor does not suggest it can be
        // clicked.
        action.MouseDefaultCursorShape = enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        action.Visible = true;
        progress.Visible = false;
        percent.Visible = false;
    }

    /// <summary>
    /// A ratio outside 0 to 1 is clamped, so 1.3 shows a full bar and "100 %", and a negative ratio
    /// shows "0 %".
    /// </summary>
    public void ShowProgress(double ratio)
    {
        double clamped = Math.Clamp(ratio, 0, 1);
        progress.Value = clamped;
        percent.Text = ByteFormat.DescribePercent(clamped);
        action.Visible = false;
        progress.Visible = true;
        percent.Visible = true;
    }

    /// <summary>Styles the action button as the plate, with a hatched look when disabled.</summary>
    private static void SkinAction(Button button)
    {
        // The font colours and boxes set below override those given by StyleButton, so they must
        // come after it.
        ChroniqueTheme.StyleButton(button, primary: true, ActionFontSize, ChroniqueTheme.ButtonFormat.Regular);
        button.AddThemeColorOverride("font_color", ChroniqueTheme.OnWood);
        button.AddThemeColorOverride("font_hover_color", ChroniqueTheme.OnWood);
        button.AddThemeColorOverride("font_pressed_color", ChroniqueTheme.OnWood);
        button.AddThemeColorOverride("font_disabled_color", ChroniqueTheme.InkMuted);
        button.AddThemeStyleboxOverride("normal", ChroniqueTheme.CreateBox(ChroniqueTheme.Wood, ChroniqueTheme.AccentBorder, ChroniqueTheme.RailButtonCornerRadius, PlateBorderWidth));
        button.AddThemeStyleboxOverride("hover", ChroniqueTheme.CreateBox(ChroniqueTheme.AccentDeep, ChroniqueTheme.Accent, ChroniqueTheme.RailButtonCornerRadius, PlateBorderWidth));
        button.AddThemeStyleboxOverride("pressed", ChroniqueTheme.CreateBox(ChroniqueTheme.HeaderLine, ChroniqueTheme.AccentBorder, ChroniqueTheme.RailButtonCornerRadius, PlateBorderWidth));
        // The disabled state uses a hatched box and a muted border instead of the wood plate.
        button.AddThemeStyleboxOverride("disabled", ChroniqueMaterialStyleBox.Hatched(ChroniqueTheme.DeepNeutral, new Color(ChroniqueTheme.InkMuted, HatchAlpha), ChroniqueTheme.BorderSoft, ChroniqueTheme.RailButtonCornerRadius));
    }
}
