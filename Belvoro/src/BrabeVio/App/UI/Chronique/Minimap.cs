/*
 * Provides two HUD controls. MinimapCanvas holds one preview control, stretches it over the whole
 * frame and clips it to its bounds. SetPreview frees every existing child through ClearPreview and
 * then reparents the new preview into the canvas. HudDashedBox paints a filled rectangle in _Draw
 * and outlines it clockwise, side by side, with its own one-pixel dashed-line helper.
 */
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Cadre de minimap qui accueille un aperçu occupant tout le cadre.
/// </summary>
internal sealed partial class MinimapCanvas : Control
{
    public MinimapCanvas()
    {
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;
    }

    public void SetPreview(Control preview)
    {
        // Setting the same preview again does nothing; otherwise ClearPreview would free the
        // control being installed.
        if (preview.GetParent() == this)
        {
            return;
        }

        ClearPreview();
        // A Godot node can have only one parent, so it is detached before AddChild.
        preview.GetParent()?.RemoveChild(preview);
        AddChild(preview);
        preview.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public void ClearPreview()
    {
        foreach (Node child in GetChildren())
        {
            // Removed at once so it no longer counts as a child, then freed at the end of the
            // frame.
            RemoveChild(child);
            child.QueueFree();
        }
    }
}

/// <summary>Cadre en pointillés tracé sur un fond uni.</summary>
internal sealed partial class HudDashedBox : Control
{
    private readonly Color _border;
    private readonly Color _fill;

    public HudDashedBox(Color border, Color fill)
    {
        _border = border;
        _fill = fill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        Rect2 rect = new(Vector2.Zero, Size);
        DrawRect(rect, _fill, true);
        DrawDashedLine(rect.Position, new Vector2(rect.End.X, rect.Position.Y), _border, 1f, 4f, 3f);
        DrawDashedLine(new Vector2(rect.End.X, rect.Position.Y), rect.End, _border, 1f, 4f, 3f);
        DrawDashedLine(rect.End, new Vector2(rect.Position.X, rect.End.Y), _border, 1f, 4f, 3f);
        DrawDashedLine(new Vector2(rect.Position.X, rect.End.Y), rect.Position, _border, 1f, 4f, 3f);
    }

    private void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width, float dash, float gap)
    {
        Vector2 delta = to - from;
        float length = delta.Length();
        if (length <= 0f)
        {
            return;
        }

        // t advances in fractions of the side. For a 70 px side, step = 7/70 = 0.1 and ratio =
        // 4/70 ≈ 0.057, which gives ten 4 px dashes separated by 3 px gaps.
        float step = (dash + gap) / length;
        float ratio = dash / length;
        for (float t = 0f; t < 1f; t += step)
        {
            Vector2 start = from.Lerp(to, t);
            // Min clips the last dash so it ends at the segment's end point.
            Vector2 end = from.Lerp(to, Mathf.Min(1f, t + ratio));
            DrawLine(start, end, color, width);
        }
    }
}
