// Godot stand-in (see Engine.cs): canvas items, controls and containers. No drawing, no layout.
namespace Godot;

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Fill = 3,
}

public enum VerticalAlignment
{
    Top = 0,
    Center = 1,
    Bottom = 2,
    Fill = 3,
}

public enum Side
{
    Left = 0,
    Top = 1,
    Right = 2,
    Bottom = 3,
}

public static class TextServer
{
    public enum AutowrapMode
    {
        WordSmart = 3,
    }

    public enum OverrunBehavior
    {
        TrimEllipsis = 3,
    }
}

public class CanvasItem : Node
{
    private bool visible = true;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Draw = "Draw";
        public static readonly StringName VisibilityChanged = "VisibilityChanged";
    }

    public event Action Draw
    {
        add => Connect(SignalName.Draw, value);
        remove => Disconnect(SignalName.Draw, value);
    }

    public event Action VisibilityChanged
    {
        add => Connect(SignalName.VisibilityChanged, value);
        remove => Disconnect(SignalName.VisibilityChanged, value);
    }

    public bool Visible
    {
        get => visible;
        set
        {
            if (visible == value)
            {
                return;
            }

            visible = value;
            // Raised on this item only; Godot also notifies descendants whose visibility in the
            // tree changes with it.
            Emit(SignalName.VisibilityChanged);
        }
    }

    public enum TextureFilterEnum
    {
        Linear = 2,
        LinearWithMipmaps = 4,
    }

    public Color Modulate { get; set; } = Colors.White;

    public TextureFilterEnum TextureFilter { get; set; }

    public bool IsSetAsTopLevel() => false;

    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        for (Node node = this; node is CanvasItem item; node = node.GetParent())
        {
            if (!item.Visible)
            {
                return false;
            }
        }

        return IsInsideTree();
    }

    /// <summary>Moves this item last among its siblings, so it is drawn above them.</summary>
    public void MoveToFront() => GetParent()?.MoveChild(this, -1);

    public virtual void _Draw()
    {
    }

    public void QueueRedraw()
    {
        if (IsInsideTree())
        {
            MainLoop.Current?.QueueRedraw(this);
        }
    }

    internal void Redraw()
    {
        _Draw();
        Emit(SignalName.Draw);
    }

    public Tween CreateTween() => new();

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false)
    {
    }

    public void DrawColoredPolygon(Vector2[] points, Color color)
    {
    }

    public void DrawCircle(Vector2 position, float radius, Color color)
    {
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false)
    {
    }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1)
    {
    }

    public void DrawStyleBox(StyleBox styleBox, Rect2 rect)
    {
    }
}

public class Control : CanvasItem
{
    public const int NotificationSortChildren = 51;

    private readonly Dictionary<string, object> themeOverrides = new();
    private Vector2 size;
    private Vector2 customMinimumSize;

    public enum LayoutPreset
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
        CenterLeft = 4,
        CenterRight = 6,
        Center = 8,
        TopWide = 10,
        BottomWide = 12,
        FullRect = 15,
    }

    public enum MouseFilterEnum
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    public enum FocusModeEnum
    {
        None = 0,
        All = 2,
    }

    [Flags]
    public enum SizeFlags
    {
        ShrinkBegin = 0,
        Fill = 1,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8,
    }

    public enum CursorShape
    {
        Arrow = 0,
        PointingHand = 2,
        Fdiagsize = 12,
        Move = 13,
    }

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "Resized";
        public static readonly StringName MinimumSizeChanged = "MinimumSizeChanged";
        public static readonly StringName GuiInput = "GuiInput";
        public static readonly StringName MouseEntered = "MouseEntered";
        public static readonly StringName MouseExited = "MouseExited";
        public static readonly StringName FocusEntered = "FocusEntered";
    }

    public event Action Resized
    {
        add => Connect(SignalName.Resized, value);
        remove => Disconnect(SignalName.Resized, value);
    }

    public event Action MinimumSizeChanged
    {
        add => Connect(SignalName.MinimumSizeChanged, value);
        remove => Disconnect(SignalName.MinimumSizeChanged, value);
    }

    public event Action<InputEvent> GuiInput
    {
        add => Connect(SignalName.GuiInput, value);
        remove => Disconnect(SignalName.GuiInput, value);
    }

    public event Action MouseEntered
    {
        add => Connect(SignalName.MouseEntered, value);
        remove => Disconnect(SignalName.MouseEntered, value);
    }

    public event Action MouseExited
    {
        add => Connect(SignalName.MouseExited, value);
        remove => Disconnect(SignalName.MouseExited, value);
    }

    public event Action FocusEntered
    {
        add => Connect(SignalName.FocusEntered, value);
        remove => Disconnect(SignalName.FocusEntered, value);
    }

    public Vector2 Position { get; set; }

    public Vector2 Size
    {
        get => size;
        // Godot raises a new Size to the combined minimum size; here any value is kept.
        set
        {
            if (size == value)
            {
                return;
            }

            size = value;
            Emit(SignalName.Resized);
        }
    }

    /// <summary>
    /// Adds up Position over Control parents only and ignores Scale and any non-Control ancestor;
    /// Godot uses the full canvas transform.
    /// </summary>
    public Vector2 GlobalPosition => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;

    public Vector2 CustomMinimumSize
    {
        get => customMinimumSize;
        set
        {
            if (customMinimumSize == value)
            {
                return;
            }

            customMinimumSize = value;
            Emit(SignalName.MinimumSizeChanged);
        }
    }

    public Vector2 PivotOffset { get; set; }

    public Vector2 Scale { get; set; } = Vector2.One;

    public float AnchorLeft { get; set; }

    public float AnchorTop { get; set; }

    public float AnchorRight { get; set; }

    public float AnchorBottom { get; set; }

    public float OffsetLeft { get; set; }

    public float OffsetTop { get; set; }

    public float OffsetRight { get; set; }

    public float OffsetBottom { get; set; }

    public MouseFilterEnum MouseFilter { get; set; }

    public FocusModeEnum FocusMode { get; set; }

    public CursorShape MouseDefaultCursorShape { get; set; }

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;

    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;

    public string TooltipText { get; set; } = string.Empty;

    public bool ClipContents { get; set; }

    /// <summary>Without layout, sizes stay what code sets.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset)
    {
    }

    public void SetAnchorsPreset(LayoutPreset preset)
    {
    }

    public Rect2 GetRect() => new(Position, Size);

    public Rect2 GetGlobalRect() => new(GlobalPosition, Size);

    public Vector2 GetLocalMousePosition() => DisplayServer.MouseGetPosition() - GlobalPosition;

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    public virtual void _GuiInput(InputEvent @event)
    {
    }

    /// <summary>The larger of the custom minimum and the control's own minimum.</summary>
    public Vector2 GetCombinedMinimumSize()
    {
        var own = _GetMinimumSize();
        return new Vector2(MathF.Max(own.X, customMinimumSize.X), MathF.Max(own.Y, customMinimumSize.Y));
    }

    /// <summary>
    /// Raises FocusEntered on every call, whatever FocusMode is; Godot does nothing when FocusMode
    /// is None or the control already has focus.
    /// </summary>
    public void GrabFocus() => Emit(SignalName.FocusEntered);

    public bool IsHovered() => false;

    /// <summary>Marks the input event being dispatched as handled.</summary>
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => themeOverrides["stylebox/" + name] = stylebox;

    public void AddThemeColorOverride(StringName name, Color color) => themeOverrides["color/" + name] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => themeOverrides["constant/" + name] = constant;

    public void AddThemeFontOverride(StringName name, Font font) => themeOverrides["font/" + name] = font;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => themeOverrides["font_size/" + name] = fontSize;

    public void AddThemeIconOverride(StringName name, Texture2D texture) => themeOverrides["icon/" + name] = texture;

    /// <summary>
    /// Only overrides are looked up, so an unset constant gives 0; Godot falls back to the theme
    /// and its defaults.
    /// </summary>
    public int GetThemeConstant(StringName name) => themeOverrides.TryGetValue("constant/" + name, out var constant) ? (int)constant : 0;

    /// <summary>The override, else the default font.</summary>
    public Font GetThemeFont(StringName name) => Theme<Font>("font/" + name) ?? Font.Default;

    public int GetThemeFontSize(StringName name) => themeOverrides.TryGetValue("font_size/" + name, out var fontSize) ? (int)fontSize : 16;

    public void QueueSort()
    {
        if (IsInsideTree())
        {
            Callable.From(() => _Notification(NotificationSortChildren)).CallDeferred();
        }
    }

    /// <summary>Places and sizes a child in the given rectangle, as a container does.</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        child.Position = rect.Position;
        child.Size = rect.Size;
    }

    private T Theme<T>(string key) where T : class => themeOverrides.TryGetValue(key, out var value) ? value as T : null;
}

public class Container : Control
{
    internal override void OnChildrenChanged() => QueueSort();
}

public class BoxContainer : Container
{
}

public class VBoxContainer : BoxContainer
{
}

public class HBoxContainer : BoxContainer
{
}

public class MarginContainer : Container
{
}

public class PanelContainer : Container
{
}

public class CenterContainer : Container
{
}

public class ScrollContainer : Container
{
    public enum ScrollMode
    {
        Disabled = 0,
        Auto = 1,
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    public bool FollowFocus { get; set; }
}

public class Panel : Control
{
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum
    {
        IgnoreSize = 1,
    }

    public enum StretchModeEnum
    {
        KeepAspectCentered = 5,
        KeepAspectCovered = 6,
    }

    public Texture2D Texture { get; set; }

    public ExpandModeEnum ExpandMode { get; set; }

    public StretchModeEnum StretchMode { get; set; }
}

public class Label : Control
{
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName SetText = "SetText";
    }

    public string Text { get; set; } = string.Empty;

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public VerticalAlignment VerticalAlignment { get; set; }

    public TextServer.AutowrapMode AutowrapMode { get; set; }

    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    public void SetText(string text) => Text = text;

    /// <summary>No wrapping without layout: one line per line break.</summary>
    public int GetLineCount() => Text.Split('\n').Length;
}

public class BaseButton : Control
{
    private bool buttonPressed;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "Pressed";
        public static readonly StringName Toggled = "Toggled";
        public static readonly StringName ButtonDown = "ButtonDown";
        public static readonly StringName ButtonUp = "ButtonUp";
    }

    public event Action Pressed
    {
        add => Connect(SignalName.Pressed, value);
        remove => Disconnect(SignalName.Pressed, value);
    }

    public event Action<bool> Toggled
    {
        add => Connect(SignalName.Toggled, value);
        remove => Disconnect(SignalName.Toggled, value);
    }

    public event Action ButtonDown
    {
        add => Connect(SignalName.ButtonDown, value);
        remove => Disconnect(SignalName.ButtonDown, value);
    }

    public event Action ButtonUp
    {
        add => Connect(SignalName.ButtonUp, value);
        remove => Disconnect(SignalName.ButtonUp, value);
    }

    public bool Disabled { get; set; }

    public bool ToggleMode { get; set; }

    /// <summary>On a toggle button, a change raises Toggled.</summary>
    public bool ButtonPressed
    {
        get => buttonPressed;
        set
        {
            if (buttonPressed == value)
            {
                return;
            }

            buttonPressed = value;
            if (ToggleMode)
            {
                Emit(SignalName.Toggled, value);
            }
        }
    }

    public void SetPressedNoSignal(bool pressed) => buttonPressed = pressed;
}

public class Button : BaseButton
{
    public string Text { get; set; } = string.Empty;

    public bool Flat { get; set; }

    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;

    public Texture2D Icon { get; set; }

    public HorizontalAlignment IconAlignment { get; set; }

    public VerticalAlignment VerticalIconAlignment { get; set; }

    public bool ExpandIcon { get; set; }
}

public class OptionButton : Button
{
    private readonly List<string> items = new();
    private readonly PopupMenu popup = new();

    public new class SignalName : BaseButton.SignalName
    {
        public static readonly StringName ItemSelected = "ItemSelected";
    }

    public event Action<long> ItemSelected
    {
        add => Connect(SignalName.ItemSelected, value);
        remove => Disconnect(SignalName.ItemSelected, value);
    }

    public int ItemCount => items.Count;

    public int Selected { get; set; } = -1;

    /// <summary>
    /// Selected stays -1; Godot selects the first item added.
    /// </summary>
    public void AddItem(string label) => items.Add(label);

    public string GetItemText(int index) => items[index];

    public PopupMenu GetPopup() => popup;
}

/// <summary>A window in Godot; here only the theme its items take.</summary>
public class PopupMenu : Control
{
}

public class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "TextChanged";
    }

    /// <summary>Raised by typing; setting Text from code does not raise it.</summary>
    public event Action<string> TextChanged
    {
        add => Connect(SignalName.TextChanged, value);
        remove => Disconnect(SignalName.TextChanged, value);
    }

    public string Text { get; set; } = string.Empty;

    public string PlaceholderText { get; set; } = string.Empty;

    public bool Secret { get; set; }

    public bool Editable { get; set; } = true;
}

public class Range : Control
{
    public double MinValue { get; set; }

    public double MaxValue { get; set; } = 100;

    public double Step { get; set; } = 1;

    /// <summary>
    /// Stored as given; Godot clamps Value to the range from MinValue to MaxValue and rounds it to
    /// Step.
    /// </summary>
    public double Value { get; set; }
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public class Timer : Node
{
    private double left;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }

    public event Action Timeout
    {
        add => Connect(SignalName.Timeout, value);
        remove => Disconnect(SignalName.Timeout, value);
    }

    public double WaitTime { get; set; } = 1;

    public bool OneShot { get; set; }

    public bool Autostart { get; set; }

    /// <summary>
    /// A positive timeSec is used for this run only and WaitTime stays as it was; Godot also stores
    /// it as WaitTime.
    /// </summary>
    public void Start(double timeSec = -1) => left = timeSec > 0 ? timeSec : WaitTime;

    public void Stop() => left = 0;

    public override void _Ready()
    {
        if (Autostart)
        {
            Start();
        }
    }

    internal void Advance(double delta)
    {
        if (left <= 0)
        {
            return;
        }

        left -= delta;
        if (left > 0)
        {
            return;
        }

        // A repeating timer reloads a full WaitTime and drops the overshoot; Godot adds WaitTime
        // to the time left, so the overshoot is kept.
        left = OneShot ? 0 : WaitTime;
        Emit(SignalName.Timeout);
    }
}

/// <summary>A native dialog in Godot; here it keeps its state, and DirSelected is raised by the caller.</summary>
public class FileDialog : Window
{
    public enum FileModeEnum
    {
        OpenDir = 2,
    }

    public enum AccessEnum
    {
        Filesystem = 2,
    }

    public FileDialog() => Visible = false;

    public new class SignalName : Window.SignalName
    {
        public static readonly StringName DirSelected = "DirSelected";
    }

    public event Action<string> DirSelected
    {
        add => Connect(SignalName.DirSelected, value);
        remove => Disconnect(SignalName.DirSelected, value);
    }

    public FileModeEnum FileMode { get; set; }

    public AccessEnum Access { get; set; }

    public string CurrentDir { get; set; } = string.Empty;

    public bool UseNativeDialog { get; set; }
}

public class Tween : GodotObject
{
    public enum TransitionType
    {
        Linear = 0,
        Sine = 1,
    }

    public enum EaseType
    {
        Out = 1,
    }

    private bool valid = true;

    public Tween SetParallel(bool parallel = true) => this;

    public Tween SetTrans(TransitionType trans) => this;

    public Tween SetEase(EaseType ease) => this;

    /// <summary>Sets the final value at once: there is no animation.</summary>
    public Tween TweenProperty(GodotObject target, string property, Variant finalValue, double duration)
    {
        var info = target.GetType().GetProperty(char.ToUpperInvariant(property[0]) + property[1..]);
        info?.SetValue(target, finalValue.Obj);
        return this;
    }

    public bool IsValid() => valid;

    public void Kill() => valid = false;
}

public class InputEvent : GodotObject
{
}

public class InputEventWithModifiers : InputEvent
{
}

public class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }

    public bool Pressed { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }

    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }

    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
}

public enum Key
{
    None = 0,
    Escape = 4194305,
}

public enum MouseButton
{
    None = 0,
    Left = 1,
    Right = 2,
}
