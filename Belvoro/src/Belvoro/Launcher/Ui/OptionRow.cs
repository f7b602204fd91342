/*
 * Lets callers place their own control and size in a captioned option row by forwarding both to
 * the base class.
 */
using Godot;

namespace Belvoro.Launcher.Ui;

internal sealed partial class OptionRow : OptionRowBase
{
    /// <summary>
    /// Adds no state of its own; caption and description pass unchanged to the base.
    /// </summary>
    public OptionRow(string caption, string description) : base(caption, description) { }

    /// <summary>Caller-supplied body control + its reserved size.</summary>
    public void Attach(Control control, Vector2 size)
        => AttachToBody(control, size);
}
