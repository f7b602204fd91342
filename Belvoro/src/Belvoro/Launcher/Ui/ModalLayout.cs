using Godot;
using BrabeVio.App.UI.Chronique;

namespace Belvoro.Launcher.Ui;

/// <summary>
/// Lays modal windows out with fixed pixel sizes: margins, the header band and its controls, wrapping
/// labels and scroll areas that follow their content.
/// </summary>
internal static class ModalLayout
{
    /// <summary>
    /// Height of the header band in pixels; CreateHeader applies it as the band's minimum height.
    /// </summary>
    internal const float BandHeight = 52f;

    /// <summary>Clear band between a modal window's border and its card.</summary>
    private const int ScreenMargin = 20;

    private const float GlyphSize = 26f;
    private const int GlyphSpacing = 12;
    private const float CloseSize = 30f;
    private const float CloseInset = 8f;

    /// <summary>Keeps the card clear of the border band on every side.</summary>
    internal static void StyleFrame(MarginContainer frame)
    {
        // Ignore lets clicks on the empty margin band reach whatever lies under the frame.
        frame.MouseFilter = Control.MouseFilterEnum.Ignore;
        frame.AddThemeConstantOverride("margin_left", ScreenMargin);
        frame.AddThemeConstantOverride("margin_top", ScreenMargin);
        frame.AddThemeConstantOverride("margin_right", ScreenMargin);
        frame.AddThemeConstantOverride("margin_bottom", ScreenMargin);
    }

    /// <summary>Lets the dialog card fill the space it is given.</summary>
    internal static Control CreateShell(Control card)
    {
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        card.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        return card;
    }

    /// <summary>
    /// The dialog screen band built by ChroniqueDialogChrome.BuildScreenBand, carrying the title, with an
    /// optional close control on the right and an optional glyph on the left.
    /// </summary>
    internal static Panel CreateHeader(string title, Control glyph, Control? close = null)
    {
        // The close button and glyph are anchored inside this band, and the heading's offsets are
        // pushed in to clear them.
        var (header, heading) = ChroniqueDialogChrome.BuildScreenBand(title);
        header.CustomMinimumSize = new Vector2(0, BandHeight);
        header.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        if (close is not null)
        {
            close.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterRight);
            // With CloseSize 30 and CloseInset 8 the button spans 38 to 8 pixels left of the right
            // edge, vertically centred.
            close.OffsetLeft = -CloseSize - CloseInset;
            close.OffsetRight = -CloseInset;
            close.OffsetTop = -CloseSize / 2;
            close.OffsetBottom = CloseSize / 2;
            header.AddChild(close);
            // Keeps the heading text 12 pixels clear of the close button's left edge, ending 50
            // pixels from the right.
            heading.OffsetRight = -CloseInset - CloseSize - 12;
        }
        // With no glyph the heading keeps its left offset from BuildScreenBand.
        if (glyph is null)
            return header;

        glyph.CustomMinimumSize = new Vector2(GlyphSize, GlyphSize);
        // Ignore keeps the decorative glyph from taking clicks meant for the header.
        glyph.MouseFilter = Control.MouseFilterEnum.Ignore;
        glyph.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterLeft);
        glyph.OffsetLeft = 16;
        glyph.OffsetRight = 16 + GlyphSize;
        glyph.OffsetTop = -GlyphSize / 2;
        glyph.OffsetBottom = GlyphSize / 2;
        header.AddChild(glyph);
        // The heading starts after the 16 pixel inset, the 26 pixel glyph and 12 pixels of
        // spacing, so 54 pixels in.
        heading.OffsetLeft = 16 + GlyphSize + GlyphSpacing;
        return header;
    }

    internal static MarginContainer CreateMargin(int left, int top, int right, int bottom)
    {
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", left);
        margin.AddThemeConstantOverride("margin_top", top);
        margin.AddThemeConstantOverride("margin_right", right);
        margin.AddThemeConstantOverride("margin_bottom", bottom);
        return margin;
    }

    /// <summary>
    /// A label that wraps and keeps its minimum height one line per visual line, re-measuring whenever
    /// it is resized. This is the path for labels whose text changes elsewhere, such as block bodies.
    /// </summary>
    internal static void Follow(Label label)
    {
        // WordSmart needs a width to wrap against; the minimum height is then derived from the
        // wrapped line count.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.VerticalAlignment = VerticalAlignment.Top;
        // Resizing changes how many lines the text wraps to, so the reserved height is recomputed
        // each time.
        label.Resized += () => Reserve(label);
        Reserve(label);
    }

    /// <summary>Re-measures a wrapping label's reserved height: one line height per visual line.</summary>
    internal static void Reserve(Label label)
    {
        var font = label.GetThemeFont("font");
        var fontSize = label.GetThemeFontSize("font_size");
        // Example: a 20 pixel font height plus 4 of line spacing over 3 wrapped lines reserves 72
        // pixels.
        var lineHeight = font.GetHeight(fontSize) + label.GetThemeConstant("line_spacing");
        // The width is left as it was; only the height follows the text.
        label.CustomMinimumSize = new Vector2(
            label.CustomMinimumSize.X, lineHeight * label.GetLineCount());
    }

    /// <summary>
    /// Sizes a scroll area to its content's height, capped so a long option list scrolls instead of
    /// overrunning the panel. The scroll re-measures whenever the content does.
    /// </summary>
    internal static void HugContent(ScrollContainer scroll, Control content, float maximumHeight)
    {
        // Content shorter than the cap is shown whole; taller content is held at maximumHeight and
        // scrolls.
        void Resize() => scroll.CustomMinimumSize = new Vector2(
            scroll.CustomMinimumSize.X, Mathf.Min(content.GetCombinedMinimumSize().Y, maximumHeight));

        // Both events are hooked, since a minimum size can change without a resize and the other
        // way round.
        content.Resized += Resize;
        content.MinimumSizeChanged += Resize;
        // Re-measured once the visibility change has been laid out.
        scroll.VisibilityChanged += () => Callable.From(Resize).CallDeferred();
        // Sizes the scroll once now so it is right before any event fires.
        Resize();
    }
}
