using Godot;
using BrabeVio.App.UI;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// The launcher's own close control: a square button styled by the shared close chrome.
/// </summary>
internal sealed partial class CloseCrossButton : Button
{
	/// <summary>
	/// The close button's natural square size.
	/// </summary>
	public const float Diameter = 30f;

	public CloseCrossButton(string tooltip)
	{
		CustomMinimumSize = new Vector2(Diameter, Diameter);

		// The minimum size is set before the shared styling, and the tooltip afterwards.
		ChromeButtons.StyleClose(this);

		TooltipText = tooltip;
	}
}
