using Godot;
using BrabeVio.App.UI.Chronique;
using Belvoro.Launcher.Ui.Services;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// A small coloured disc that echoes the server status next to the strong action. Drawn with
/// <c>DrawCircle</c> rather than a bitmap. The view-model decides the status; this control only paints it.
/// </summary>
internal sealed partial class StatusDot : Control
{
    /// <summary>
    /// Both the width and the height of the dot are set to this diameter in the constructor.
    /// </summary>
    public const float Diameter = 18f;

    private ServerStatus status;

    public StatusDot()
    {
        // The dot is purely decorative and lets the mouse through to whatever lies beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(Diameter, Diameter);
        CustomMinimumSize = Size;
    }

    public void SetStatus(ServerStatus value)
    {
        status = value;
        // Only the status is stored here; the colour is computed again on each redraw.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The radius comes from the smaller side, so a stretched control still draws a round disc:
        // 18 by 24 gives radius 9.
        float radius = Mathf.Min(Size.X, Size.Y) / 2f;
        Vector2 center = Size / 2f;
        DrawCircle(center, radius, FillFor(status));
        // A thin antialiased contour keeps the dot legible on a bright background.
        DrawArc(center, radius - 0.75f, 0, Mathf.Tau, 24, ChroniqueTheme.Filet, 1.5f, true);
    }

    /// <summary>Maps the status to its colour: green online, red offline, neutral otherwise.</summary>
    private static Color FillFor(ServerStatus status)
    {
        return status switch
        {
            ServerStatus.Online => ChroniqueTheme.Nature,
            ServerStatus.Offline => ChroniqueTheme.Danger,
            _ => ChroniqueTheme.InkMuted,
        };
    }
}
