using Godot;
using BrabeVio.App.UI.Chronique;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// A two-state switch in the Chronique material language.
///
/// The switch draws only in Chronique materials: a rounded track that takes the accent while on,
/// and an opaque knob that sits at the left while off and at the right while on.
/// </summary>
internal sealed partial class ChroniqueSwitch : Button
{
	/// <summary>
	/// The switch's natural size. 28 pixels of track with a 22-pixel knob keeps a three-pixel
	/// inset.
	/// </summary>
	public static readonly Vector2 SwitchSize = new(64f, 32f);

	private const float TrackHeight = 28f;
	private const float KnobInset = 3f;

	private bool hovered;

	public ChroniqueSwitch()
	{
		ToggleMode = true;
		Text = string.Empty;
		CustomMinimumSize = SwitchSize;
		// Without focus, the empty "focus" box is the only focus styling this switch gets.
		FocusMode = FocusModeEnum.None;

		// The whole control is the track and knob drawn below; a transparent box per state keeps
		// the engine's own button chrome from drawing a second rectangle behind it.
		foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled",
			"focus" })
		{
			AddThemeStyleboxOverride(state, new StyleBoxEmpty());
		}

		// Drawing depends on ButtonPressed, so every toggle must redraw.
		Toggled += _ => QueueRedraw();
		MouseEntered += () => SetHovered(true);
		MouseExited += () => SetHovered(false);
		// Sets the initial cursor; SetLocked calls this again whenever Disabled changes.
		ApplyCursor();
	}

	/// <summary>
	/// Holds the knob where it is and greys the control out, for a preference that is owned
	/// elsewhere. <paramref name="tooltip"/> says why.
	/// </summary>
	public void SetLocked(bool locked, string tooltip)
	{
		Disabled = locked;
		TooltipText = tooltip;
		ApplyCursor();
		QueueRedraw();
	}

	public override void _Draw()
	{
		// The 28-pixel track is centred vertically. At the natural 32-pixel height it starts at y
		// = 2.
		var track = new Rect2(0f, (Size.Y - TrackHeight) / 2f, Size.X, TrackHeight);
		// A radius of half the track height (14) rounds the track's ends into full semicircles.
		int radius = Mathf.RoundToInt(TrackHeight / 2f);
		DrawStyleBox(RailBox(radius), track);

		// 14 - 3 gives an 11-pixel radius, the 22-pixel knob that leaves a 3-pixel inset.
		float knobRadius = TrackHeight / 2f - KnobInset;
		// The knob centre is 14 from the left edge while off. While on it is at Size.X - 14, which
		// is 50 at the natural 64 width.
		var knobCentre = new Vector2(ButtonPressed
			? Size.X - knobRadius - KnobInset
			: knobRadius + KnobInset,
			Size.Y / 2f);

		Color knobFill;
		Color knobRim;
		Color knobHighlight;
		if (Disabled)
		{
			knobFill = ChroniqueTheme.Surface2;
			knobRim = ChroniqueTheme.BorderSoft;
			knobHighlight = ChroniqueTheme.BorderSoft;
		}
		else
		{
			knobFill = ChroniqueTheme.Surface;
			knobRim = ButtonPressed ? ChroniqueTheme.AccentBorder : ChroniqueTheme.Border;
			knobHighlight = knobRim;
		}

		// The knob keeps an opaque fill in every state, outlined by its rim.
		DrawCircle(knobCentre, knobRadius, knobFill);
		DrawArc(knobCentre, knobRadius, 0f, Mathf.Tau, 24, knobHighlight, 1.5f, true);
	}

	private StyleBox RailBox(int radius)
	{
		if (Disabled)
		{
			// A locked switch still shows whether it is on or off, only under a hatch.
			Color ghostFill = ButtonPressed ? ChroniqueTheme.Accent : ChroniqueTheme.Track;
			Color ghostMark = ChroniqueTheme.InkMuted;
			// Only the hatch marks are faded; the fill keeps full alpha.
			ghostMark.A = 0.28f;
			return ChroniqueMaterialStyleBox.Hatched(ghostFill, ghostMark,
				ChroniqueTheme.BorderSoft, radius: radius);
		}

		Color fill = ButtonPressed
			? (hovered ? ChroniqueTheme.AccentHover : ChroniqueTheme.Accent)
			: (hovered ? ChroniqueTheme.Inset : ChroniqueTheme.Track);
		Color border = ButtonPressed
			? ChroniqueTheme.AccentBorder
			: (hovered ? ChroniqueTheme.Accent : ChroniqueTheme.Border);

		return ChroniqueTheme.CreateBox(fill, border, radius: radius);
	}

	private void SetHovered(bool value)
	{
		hovered = value;
		QueueRedraw();
	}

	private void ApplyCursor()
	{
		MouseDefaultCursorShape = Disabled ? CursorShape.Arrow : CursorShape.PointingHand;
	}
}
