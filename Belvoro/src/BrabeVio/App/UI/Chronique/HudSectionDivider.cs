namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// A horizontal hairline in the ring colour, fading out toward its top and bottom edges.
/// </summary>
internal sealed partial class HudSectionDivider : Godot.Control
{
    private readonly Godot.Color _color = ChroniqueTheme.FrameRing;

    public HudSectionDivider()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var color = _color;
        var baseAlpha = color.A;
        var height = Godot.Mathf.CeilToInt(Size.Y);
        for (var y = 0; y < height; y++)
        {
            // Avoids dividing by zero when the control is one row tall or less.
            var ratio = Size.Y <= 1f ? 1f : y / (Size.Y - 1f);
            // Alpha rises over the first 34% of rows, holds at full in the middle, and falls over
            // the last 34%; row 0 and the last row get zero.
            var fade = ratio < 0.34f ? ratio / 0.34f : ratio > 0.66f ? (1f - ratio) / 0.34f : 1f;
            var shade = color;
            shade.A = Godot.Mathf.Clamp(fade, 0f, 1f) * baseAlpha;
            DrawRect(new Godot.Rect2(0f, y, Size.X, 1f), shade, true);
        }
    }
}
