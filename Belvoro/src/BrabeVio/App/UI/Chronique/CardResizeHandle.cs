/*
 * Lets the user resize a DraggableCard by dragging a grip docked at the card's bottom-right
 * corner. A left press records the card's parent-space mouse position, scale and size, then turns
 * on per-frame processing. Each frame measures the drag from that start and either sets a free
 * size or a new scale, depending on ResizesFreely. Releasing the button stops processing and calls
 * RaiseChanged once.
 */
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>Scales its design-scaled parent card from dragging its small bottom-right grip.</summary>
internal sealed partial class CardResizeHandle : Control
{
    private readonly DraggableCard _card;
    private bool _resizing;
    private Vector2 _startMouse;
    private Vector2 _startSize;
    private float _startScale = 1f;

    public CardResizeHandle(DraggableCard card)
    {
        _card = card;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Fdiagsize;
    }
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.BottomRight);
        // Negative offsets equal to the grip's own size keep it inside the card's corner.
        OffsetLeft = -Size.X;
        OffsetTop = -Size.Y;
        OffsetRight = 0;
        OffsetBottom = 0;
        SetProcess(false);
    }

    public override void _ExitTree()
    {
        _resizing = false;
        SetProcess(false);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
        {
            _resizing = true;
            SetProcess(true);
            _startMouse = _card.ParentDesignMouse();
            _startScale = _card.Scale.X;     // design-local
            _startSize = _card.Size;
            _card.BringToFront();
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        // Poll the button's live state instead of waiting for a release event on this grip.
        if (!_resizing) { SetProcess(false); return; }
        // The button is polled because the cursor can leave the small grip, so a release event may
        // never reach it.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _resizing = false;
            SetProcess(false);
            _card.RaiseChanged();
            return;
        }
        Vector2 drag = _card.ParentDesignMouse() - _startMouse;
        // In scale mode only horizontal drag counts: with a start scale of 1, a card width of 300
        // and a 150 px drag, the scale becomes 1.5.
        if (_card.ResizesFreely)
            _card.SetDesignSize(_startSize.X + drag.X, _startSize.Y + drag.Y);
        else
            _card.SetDesignScale(_startScale + drag.X / _card.Size.X);
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.16f, 0.14f, 0.11f, 0.82f), true);
        Color line = new(0.82f, 0.72f, 0.5f, 0.9f);
        for (int i = 1; i <= 2; i++)
        {
            // This gives insets of 7 and 11, so two diagonal ridges are drawn near the corner.
            float offset = 3 + i * 4;
            DrawLine(new Vector2(Size.X - offset, Size.Y - 3), new Vector2(Size.X - 3, Size.Y - offset), line, 1.5f);
        }
    }
}
