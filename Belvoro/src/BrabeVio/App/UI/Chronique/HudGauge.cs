/*
 * Draws a horizontal gauge from three stacked child panels: a full-width track, a fill whose right
 * anchor is the value ratio, and a shield slice that starts where the fill ends. _Ready creates
 * them in that order, so the shield draws on top, and SetValue and SetShield size them only
 * through anchors. The panels exist only after _Ready, so both setters need it to have run.
 * SetShield reads the stored value, so call it after SetValue; changing the value later does not
 * move an existing shield.
 */
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Jauge avec remplissage et, à droite de celui-ci, une tranche représentant le bouclier.
/// </summary>
internal sealed partial class HudGauge : Control
{
    private readonly Color _fillColor;
    private Panel _fill = null!;
    private Panel _shield = null!;
    /// <summary>
    /// Last clamped ratio from SetValue, used by SetShield as the shield's left edge.
    /// </summary>
    private float _value;

    public HudGauge(Color fillColor)
    {
        _fillColor = fillColor;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        Panel track = new() { MouseFilter = MouseFilterEnum.Ignore };
        track.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        track.AddThemeStyleboxOverride("panel",
            ChroniqueTheme.CreateBox(ChroniqueTheme.Track, ChroniqueTheme.Track, 4));
        AddChild(track);

        _fill = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _fill.AddThemeStyleboxOverride("panel",
            ChroniqueTheme.CreateBox(_fillColor, _fillColor, 4));
        AddChild(_fill);

        _shield = new Panel { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _shield.AddThemeStyleboxOverride("panel",
            ChroniqueTheme.CreateBox(ChroniqueTheme.Info, ChroniqueTheme.Info, 4));
        AddChild(_shield);

        // Starts the gauge empty: the fill is hidden and _value becomes 0.
        SetValue(0f);
    }

    /// <summary>Bouclier exprimé en ratio de la jauge (0 à 1), pris en plus de la valeur.</summary>
    public void SetShield(float ratio)
    {
        ratio = Mathf.Clamp(ratio, 0f, 1f);
        float from = Mathf.Clamp(_value, 0f, 1f);
        // For example, value 0.7 and shield 0.5 give a shield from 0.7 to 1.0, cut off at the
        // gauge's end.
        float to = Mathf.Clamp(from + ratio, 0f, 1f);
        _shield.AnchorLeft = from;
        _shield.AnchorTop = 0f;
        _shield.AnchorRight = to;
        _shield.AnchorBottom = 1f;
        _shield.OffsetLeft = 0f;
        _shield.OffsetTop = 0f;
        _shield.OffsetRight = 0f;
        _shield.OffsetBottom = 0f;
        // Hidden when it has no width, such as a zero shield or a value already at 1.
        _shield.Visible = to > from;
    }

    public void SetValue(float ratio)
    {
        ratio = Mathf.Clamp(ratio, 0f, 1f);
        _value = ratio;
        _fill.AnchorLeft = 0f;
        _fill.AnchorTop = 0f;
        _fill.AnchorBottom = 1f;
        _fill.AnchorRight = ratio;
        // Zero offsets make the fill exactly the anchor fraction of the gauge width, with no pixel
        // margin.
        _fill.OffsetLeft = 0f;
        _fill.OffsetTop = 0f;
        _fill.OffsetRight = 0f;
        _fill.OffsetBottom = 0f;
        _fill.Visible = ratio > 0f;
    }
}
