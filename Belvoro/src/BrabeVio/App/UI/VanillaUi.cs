/*
 * Returns the given font unchanged, so callers get back the same FontFile.
 */
using Godot;

namespace BrabeVio.App.UI;

internal static class VanillaUi
{
    internal static FontFile ConfigureFontRendering(FontFile font)
        => font;
}
