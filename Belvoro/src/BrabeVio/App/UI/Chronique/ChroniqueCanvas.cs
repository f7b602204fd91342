using System;
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Design-resolution scaler: lays its content out at a fixed design size and scales and
/// centres it to fit the visible viewport.
/// </summary>
public partial class ChroniqueCanvas : Control
{
    /// <summary>Reference resolution — page/panel dimensions and FontSizes match this, not the real window.</summary>
    public static readonly Vector2 DesignSize = new(1920, 1080);

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        Size = DesignSize;
        // Rescale on every viewport resize; the handler is removed on exit so a freed canvas is
        // never called.
        GetViewport().SizeChanged += ApplyScale;
        ApplyScale();
    }

    public override void _ExitTree() => GetViewport().SizeChanged -= ApplyScale;

    private void ApplyScale()
    {
        Vector2 visible = GetViewport().GetVisibleRect().Size;
        // The smaller ratio fits the whole design inside the window: a 1280x1024 window gives
        // min(0.667, 0.948) = 0.667.
        float scale = MathF.Min(visible.X / DesignSize.X, visible.Y / DesignSize.Y);
        Scale = Vector2.One * scale;
        // Centres the letterboxed layout, floored to whole pixels; 1280x1024 gives an offset of
        // (0, 152).
        Position = ((visible - DesignSize * scale) / 2f).Floor();
    }
}
