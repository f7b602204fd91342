using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// A floating panel that can be dragged around the window and clamped inside it.
/// </summary>
internal sealed partial class DraggableCard : Panel
{
    public const float MinScale = 0.7f;

    public const float MaxScale = 1.8f;
    public const float MinWidth = 132;
    public const float MaxWidth = 900;
    public const float MinHeight = 60;
    public const float MaxHeight = 320;

    private bool _dragging;
    private Vector2 _grabOffset;

    /// <summary>Identifies the card.</summary>
    public string CardId { get; init; } = string.Empty;

    public bool ResizesFreely { get; set; }

    /// <summary>Whole-element free-resize range, in editor design pixels.</summary>
    public Vector2 FreeResizeMinimum { get; set; } = new(MinWidth, MinHeight);

    public Vector2 FreeResizeMaximum { get; set; } = new(MaxWidth, MaxHeight);
    public event System.Action? SizeChanged;

    public float BarScale { get; set; } = 1;

    public float FrameOffsetX { get; set; }
    public float BarOffsetY { get; set; }
    public Vector2 ViewportSize { get; set; }

    /// <summary>When &gt; 0, only presses within this many pixels from the panel's top edge start a drag; the rest of the panel stays usable.</summary>
    public float DragHandleHeight { get; set; }

    /// <summary>Raised when a drag ends, so callers can persist the new position.</summary>
    public event System.Action? DragEnded;

    /// <summary>
    /// Per-frame processing stays off until a drag starts.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    /// <summary>Positions by the element's top-left corner, in editor design pixels.</summary>
    public void SetDesignPosition(Vector2 position) => Position = Clamp(position);

    public void SetDesignScale(float scale)
    {
        float value = Mathf.Clamp(scale, MinScale, MaxScale);
        Scale = new Vector2(value, value);
        // Scaling changes the card's on-screen extent, so the position is clamped again to keep it
        // inside the viewport.
        Position = Clamp(Position);
    }

    public void SetDesignSize(float width, float height)
    {
        float boundedWidth = Mathf.Clamp(width, FreeResizeMinimum.X, FreeResizeMaximum.X);
        float boundedHeight = Mathf.Clamp(height, FreeResizeMinimum.Y, FreeResizeMaximum.Y);
        Size = new Vector2(boundedWidth, boundedHeight);
        Position = Clamp(Position);
        SizeChanged?.Invoke();
    }

    public Vector2 ParentDesignMouse()
        => GetParent() is Control parent ? parent.GetLocalMousePosition() : GetLocalMousePosition();

    public void BringToFront()
        => GetParent()?.MoveChild(this, -1);

    public void RaiseChanged()
        => DragEnded?.Invoke();

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && button.Pressed)
        {
            // Button positions are local to the panel, so Y is measured from its top edge.
            if (DragHandleHeight > 0 && button.Position.Y > DragHandleHeight)
                return;

            _dragging = true;
            SetProcess(true);
            // The grab offset keeps the point under the cursor fixed during the drag, so the card
            // does not jump to put its corner at the mouse.
            _grabOffset = ParentDesignMouse() - Position;
            BringToFront();
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        if (!_dragging)
        {
            SetProcess(false);
            return;
        }

        // The release can happen outside the panel, where _GuiInput never sees it, so the end of a
        // drag is detected here by polling the button state.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _dragging = false;
            SetProcess(false);
            RaiseChanged();
            return;
        }

        Position = Clamp(ParentDesignMouse() - _grabOffset);
    }

    private Vector2 Clamp(Vector2 position)
        => ClampToViewport(position, Size, Scale, BarScale, FrameOffsetX, BarOffsetY, ViewportSize);

    /// <remarks>
    /// Element offsets measure from the top-left visible corner. Negative offsets are hidden behind the frame and
    /// outside the window viewport, so the upper-left limit is negative rather than clamped to zero.
    /// </remarks>
    internal static Vector2 ClampToViewport(
        Vector2 position,
        Vector2 size,
        Vector2 scale,
        float barScale,
        float frameOffsetX,
        float barOffsetY,
        Vector2 viewportSize)
    {
        // An unset (zero) viewport or a non-positive bar scale leaves the position unchanged,
        // which also keeps the division below from dividing by zero.
        if (viewportSize == Vector2.Zero || barScale <= 0)
            return position;

        float cardWidth = size.X * scale.X;
        float cardHeight = size.Y * scale.Y;
        float minimumX = -frameOffsetX / barScale;
        float maximumX = (viewportSize.X - frameOffsetX) / barScale - cardWidth;
        float minimumY = -barOffsetY / barScale;
        float maximumY = (viewportSize.Y - barOffsetY) / barScale - cardHeight;
        // Taking the larger of each minimum and maximum means a card bigger than the viewport pins
        // to the upper-left limit instead of passing a reversed range to Clamp. Example: viewport
        // 800 wide, frameOffsetX 40, barScale 2, width 300 at scale 1 gives X between -20 and 80.
        return new Vector2(
            Mathf.Clamp(position.X, minimumX, Mathf.Max(minimumX, maximumX)),
            Mathf.Clamp(position.Y, minimumY, Mathf.Max(minimumY, maximumY)));
    }
}
