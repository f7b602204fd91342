using Godot;
using System.Collections.Generic;
using System.Linq;
namespace Belvoro.Launcher.Ui;

/// <summary>
/// A Container that gives each visible child its combined minimum size, capped by the space
/// available and by <see cref="MaximumSize"/>, and centres it within its own rectangle.
/// It reports only its children's minimum size as its own, so it never grows to fill a parent
/// on their behalf.
/// </summary>
internal sealed partial class BoundedCenterBox : Container
{
	/// <summary>
	/// Caps the size given to each centred child; any surplus space stays on both sides.
	/// </summary>
	private Vector2 maximumSize = new Vector2(float.MaxValue, float.MaxValue);

	internal BoundedCenterBox()
	{
		// The box itself ignores the mouse, leaving input to its children and whatever lies behind
		// it.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	internal Vector2 MaximumSize
	{
		get => maximumSize;
		set
		{
			maximumSize = value;
			// A new cap only changes child rectangles, so a re-sort is enough.
			QueueSort();
		}
	}

	/// <summary>
	/// Takes the largest child minimum on each axis, so two children of 40x10 and 20x30 report
	/// 40x30.
	/// </summary>
	public override Vector2 _GetMinimumSize()
	{
		Vector2 minimumSize = Vector2.Zero;
		// Hidden and top-level children are left out here and in sorting, so they never affect
		// this box's size.
		foreach (Control child in LaidOutChildren())
		{
			Vector2 childMinimum = child.GetCombinedMinimumSize();
			minimumSize = new Vector2(Mathf.Max(minimumSize.X, childMinimum.X),
				Mathf.Max(minimumSize.Y, childMinimum.Y));
		}
		return minimumSize;
	}

	public override void _Notification(int what)
	{
		if (what != NotificationSortChildren)
			return;
		foreach (Control child in LaidOutChildren())
		{
			Vector2 childMinimum = child.GetCombinedMinimumSize();
			// Each axis gets the smallest of the child minimum, the space available and the cap.
			Vector2 required = new Vector2(Fit(Size.X, childMinimum.X, maximumSize.X),
				Fit(Size.Y, childMinimum.Y, maximumSize.Y));

			// Flooring keeps the child on whole pixels: a 40-wide child in a 101-wide box sits at
			// 30, not 30.5.
			FitChildInRect(child, new Rect2(((Size - required) / 2f).Floor(), required));
		}
	}

	private static float Fit(float available, float required, float maximum)
	{
		// Example: available 100, required 40, maximum 30 gives 30. The result is never above
		// required, so a child is never stretched past its minimum.
		return Mathf.Min(required, Mathf.Min(available, maximum));
	}

	private IEnumerable<Control> LaidOutChildren()
	{
		return GetChildren().OfType<Control>().Where(child => child.Visible && !child.IsSetAsTopLevel());
	}
}
