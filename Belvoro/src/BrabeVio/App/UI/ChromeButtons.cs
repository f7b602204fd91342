using System.Collections.Generic;
using Godot;
using BrabeVio.App.UI.Chronique;

namespace BrabeVio.App.UI;

/// <summary>
/// The small buttons pinned to the top corner of the window on every screen:
/// the hidden Game Master unlock and the Options entry.
///
/// They are kept apart from the screen's own content and attached to the screen
/// root with anchors and offsets. Because of this, a screen that resizes or
/// rebuilds its content never moves them.
/// </summary>
internal static class ChromeButtons
{
    /// <summary>The button edge length, in pixels.</summary>
    internal const float Size = 30f;

    /// <summary>The gap left between two buttons in the corner.</summary>
    internal const float Gap = 6f;

    private const float DesignRight = 1918f;
    private const float Top = 18f;
    private const float RightMargin = 14f;
    private const float CapsulePadding = 5f;

    /// <summary>The crown mark, built from the Game Master glyph.</summary>
    private const string Crown =
        "<path fill='#fff' d='M3 8.2l4.4 3.2L12 4.4l4.6 7 4.4-3.2-1.7 10.4H4.7z'/>";

    /// <summary>The generated gear mark used by the Options entry.</summary>
    private const string Gear =
        "<g fill='none' stroke='#fff' stroke-width='1.9' stroke-linecap='round' " +
        "stroke-linejoin='round'><circle cx='12' cy='12' r='3.1'/>" +
        "<path d='M19.4 15a1.65 1.65 0 00.33 1.82l.06.06a2 2 0 11-2.83 2.83l-.06-.06" +
        "a1.65 1.65 0 00-1.82-.33 1.65 1.65 0 00-1 1.51V21a2 2 0 11-4 0v-.09" +
        "A1.65 1.65 0 008.6 19.4a1.65 1.65 0 00-1.82.33l-.06.06a2 2 0 11-2.83-2.83" +
        "l.06-.06a1.65 1.65 0 00.33-1.82 1.65 1.65 0 00-1.51-1H3a2 2 0 110-4h.09" +
        "A1.65 1.65 0 004.6 8.6a1.65 1.65 0 00-.33-1.82l-.06-.06a2 2 0 112.83-2.83" +
        "l.06.06a1.65 1.65 0 001.82.33H9a1.65 1.65 0 001-1.51V3a2 2 0 114 0v.09" +
        "a1.65 1.65 0 001 1.51 1.65 1.65 0 001.82-.33l.06-.06a2 2 0 112.83 2.83" +
        "l-.06.06a1.65 1.65 0 00-.33 1.82V9a1.65 1.65 0 001.51 1H21a2 2 0 110 4h-.09" +
        "a1.65 1.65 0 00-1.51 1z'/></g>";

    private const string Cross =
        "<path fill='none' stroke='#fff' stroke-width='2.4' stroke-linecap='round' " +
        "d='M5.5 5.5l13 13M18.5 5.5l-13 13'/>";

    /// <summary>
    /// The panel-view toggle glyph, a window with a sidebar. It uses the same
    /// outline language as the gear and the cross.
    /// </summary>
    private const string Layout =
        "<g fill='none' stroke='#fff' stroke-width='1.9' stroke-linejoin='round'>" +
        "<rect x='3.6' y='4.6' width='16.8' height='14.8' rx='2.2'/>" +
        "<path d='M3.6 9.6h16.8M10.4 9.6v9.8'/></g>";

    private const string Search =
        "<g fill='none' stroke='#fff' stroke-width='2.1' stroke-linecap='round'>" +
        "<circle cx='10.6' cy='10.6' r='6.1'/><path d='M15.1 15.1l4.6 4.6'/></g>";

    private const string Sort =
        "<g fill='none' stroke='#fff' stroke-width='2.1' stroke-linecap='round' stroke-linejoin='round'>" +
        "<path d='M7.4 4.6v14.8M3.6 8.4l3.8-3.8 3.8 3.8'/>" +
        "<path d='M16.6 19.4V4.6M12.8 15.6l3.8 3.8 3.8-3.8'/></g>";

    private const string Recipes =
        "<g fill='none' stroke='#fff' stroke-width='2.1' stroke-linecap='round' stroke-linejoin='round'>" +
        "<path d='M4.4 6.5h11M4.4 12h11M4.4 17.5h7'/>" +
        "<path d='M17.4 15.6l2.1 2.2 3.4-4.1'/></g>";

    private const string Transfer =
        "<g fill='none' stroke='#fff' stroke-width='2.1' stroke-linecap='round' stroke-linejoin='round'>" +
        "<path d='M4.2 8.6h13.4M14.2 5.2l3.4 3.4-3.4 3.4'/>" +
        "<path d='M19.8 15.4H6.4M9.8 12l-3.4 3.4 3.4 3.4'/></g>";

    internal static void PinRight(Control button, int slotFromRight)
    {
        // Offset to the button's left edge, measured back from the right edge of the parent. For
        // example, slot 0 gives 14 + 30 = 44, so the button spans -44..-14; slot 1 gives 44 + 36 =
        // 80, spanning -80..-50.
        float x = RightMargin + Size + (slotFromRight * (Size + Gap));
        // Both horizontal anchors sit at the parent's right edge, so the button keeps its distance
        // from that edge whatever the screen width is.
        button.AnchorLeft = 1;
        button.AnchorRight = 1;
        button.AnchorTop = 0;
        button.AnchorBottom = 0;
        button.OffsetLeft = -x;
        button.OffsetRight = (-x) + Size;
        button.OffsetTop = Top;
        button.OffsetBottom = Top + Size;
        button.CustomMinimumSize = new Vector2(Size, Size);
    }

    /// <summary>
    /// A still panel behind the pinned cluster. It is never a click target, so
    /// the buttons keep their own colors. Callers set its rect
    /// (<see cref="FitCapsule"/>).
    /// </summary>
    internal static Panel CreateCapsule()
    {
        // A still panel dressing the cluster: never a click target, so the
        // buttons keep taking their own builder colors.
        var capsule = new Panel { Name = "ChromeCapsule", MouseFilter = Control.MouseFilterEnum.Ignore };
        // The panel uses the shared HUD module box so it matches the other HUD panels.
        capsule.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateHudModuleBox());
        return capsule;
    }

    /// <summary>Pins the capsule behind the buttons and sizes it to fit them.
    /// <paramref name="covered"/> is how many buttons exist on the current screen.</summary>
    internal static void FitCapsule(Control capsule, int covered)
    {
        // The capsule is hidden when there are no buttons, including for a negative count, and its
        // previous rect is then left unchanged.
        capsule.Visible = covered > 0;
        if (covered <= 0)
        {
            return;
        }

        // This is the left edge of the leftmost of the covered buttons, using the same formula as
        // PinRight with slot covered - 1. For three buttons it is 14 + 30 + 2 * 36 = 116.
        float x = RightMargin + Size + ((covered - 1) * (Size + Gap));
        capsule.AnchorLeft = 1;
        capsule.AnchorRight = 1;
        capsule.AnchorTop = 0;
        capsule.AnchorBottom = 0;
        // The padding extends the capsule past the outer buttons on every side. With three buttons
        // the capsule spans -121..-9 across and 13..53 down.
        capsule.OffsetLeft = (-x) - CapsulePadding;
        capsule.OffsetRight = -RightMargin + CapsulePadding;
        capsule.OffsetTop = ChromeButtons.Top - CapsulePadding;
        capsule.OffsetBottom = ChromeButtons.Top + ChromeButtons.Size + CapsulePadding;
    }

    /// <summary>Styles a button as the hidden Game Master unlock (the crown).</summary>
    internal static void StyleGm(Button button)
        => ApplyGhost(button, IconTexture("crown", Crown), ChroniqueTheme.Accent,
            ChroniqueTheme.AccentSoft, ChroniqueTheme.AccentBorder);

    /// <summary>Styles a button as the Options entry point (the gear).</summary>
    internal static void StyleOptions(Button button)
        => ApplyGhost(button, IconTexture("gear", Gear), ChroniqueTheme.InkStrong,
            NeutralVeil, NeutralVeilBorder);

    /// <summary>The Options gear, exposed so other buttons can use the same mark.</summary>
    internal static Texture2D GearIcon => IconTexture("gear", Gear);

    /// <summary>Styles the pinned panel-view toggle with the sidebar-window glyph.</summary>
    internal static void StyleLayout(Button button)
        => ApplyGhost(button, IconTexture("layout", Layout), ChroniqueTheme.InkStrong,
            NeutralVeil, NeutralVeilBorder);

    /// <summary>Styles a button as the window close control, with a danger-tinted
    /// veil on hover.</summary>
    internal static void StyleClose(Button button)
    {
        // Color is a struct, so changing A only alters these local copies and leaves the theme
        // colour as it was.
        Color hoverBackground = ChroniqueTheme.DangerHover;
        hoverBackground.A = 0.16f;
        Color hoverBorder = ChroniqueTheme.DangerHover;
        hoverBorder.A = 0.45f;
        ApplyGhost(button, IconTexture("cross", Cross), ChroniqueTheme.DangerHover,
            hoverBackground, hoverBorder);
    }

    /// <summary>
    /// Renders the close cross into <paramref name="button"/> for surfaces whose
    /// close icon changes colour on hover, without a veil.
    /// </summary>
    internal static void ApplyCross(Button button, Color ink, Color hoverInk, int size = 14)
    {
        button.Text = string.Empty;
        button.Icon = IconTexture("cross", Cross);
        button.ExpandIcon = false;
        button.AddThemeConstantOverride("icon_max_width", size);
        button.IconAlignment = HorizontalAlignment.Center;
        button.VerticalIconAlignment = VerticalAlignment.Center;
        button.AddThemeColorOverride("icon_normal_color", ink);
        button.AddThemeColorOverride("icon_hover_color", hoverInk);
        button.AddThemeColorOverride("icon_pressed_color", hoverInk);
        button.AddThemeColorOverride("icon_focus_color", ink);
    }

    /// <summary>The close cross as a plain <see cref="TextureRect"/> that carries the
    /// same glyph <see cref="ApplyCross"/> renders into a button. It ignores the mouse,
    /// and callers place it.</summary>
    internal static TextureRect CrossMark(Color ink, int size = 12)
        => new()
        {
            Texture = IconTexture("cross", Cross),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size),
            Modulate = ink,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

    /// <summary>
    /// Renders a generated outline icon into a button in place of its text.
    /// Known names: search, sort, recipes, transfer. Unknown names return false
    /// and leave the button untouched.
    /// </summary>
    internal static bool ApplyVectorIcon(Button button, string name, Color ink, Color hoverInk, int size = 18)
    {
        // Only these four names are accepted. An unknown name leaves the button with no changes at
        // all.
        string? body = name switch
        {
            "search" => Search,
            "sort" => Sort,
            "recipes" => Recipes,
            "transfer" => Transfer,
            _ => null,
        };
        if (body is null)
        {
            return false;
        }

        // The text is cleared so the button shows only the icon.
        button.Text = string.Empty;
        button.Icon = IconTexture(name, body);
        // With ExpandIcon off, icon_max_width caps the 64 px baked texture at the requested size,
        // for example 18 px.
        button.ExpandIcon = false;
        button.AddThemeConstantOverride("icon_max_width", size);
        button.IconAlignment = HorizontalAlignment.Center;
        button.VerticalIconAlignment = VerticalAlignment.Center;
        button.AddThemeColorOverride("icon_normal_color", ink);
        button.AddThemeColorOverride("icon_hover_color", hoverInk);
        button.AddThemeColorOverride("icon_pressed_color", hoverInk);
        button.AddThemeColorOverride("icon_focus_color", ink);
        // The disabled icon is the same ink at 35% alpha, so a disabled button looks faded but
        // keeps its hue.
        Color disabledInk = ink;
        disabledInk.A = 0.35f;
        button.AddThemeColorOverride("icon_disabled_color", disabledInk);

        return true;
    }

    /// <summary>The raster size the icons are baked at, in pixels.</summary>
    private const int IconRaster = 64;

    private const float IconInset = 7f;

    /// <summary>Icons are baked once per name and shared by every button that asks.</summary>
    private static readonly Dictionary<string, Texture2D> IconCache = new();

    /// <summary>Bakes the viewBox-24 glyph body into a 64px texture. <paramref name="key"/>
    /// is the per-icon cache identity so two glyphs can never share art.</summary>
    private static Texture2D IconTexture(string key, string body)
    {
        // A cache hit returns the shared texture even if a different body is passed under the same
        // key. Each key must therefore always be used with one glyph only.
        if (IconCache.TryGetValue(key, out Texture2D? cached))
        {
            return cached;
        }

        string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='24' height='24' viewBox='0 0 24 24'>" +
            body + "</svg>";
        var image = new Image();
        // The glyphs are drawn in a 24-unit viewBox. The scale 64 / 24 ≈ 2.67 bakes them at 64 px,
        // so buttons that scale the icon down stay sharp.
        Error error = image.LoadSvgFromString(svg, IconRaster / 24f);
        if (error != Error.Ok)
        {
            // A glyph that fails to parse throws here and is not cached, so the next call tries
            // again.
            throw new System.IO.InvalidDataException($"Unable to build the '{key}' chrome icon.");
        }

        var texture = ImageTexture.CreateFromImage(image);
        IconCache[key] = texture;
        return texture;
    }

    /// <summary>A location-pin texture in the given colour, drawn on a square 14-unit
    /// viewBox and cached per colour and size.</summary>
    internal static Texture2D MapPinTexture(Color color, int size = 14)
    {
        // The hex omits alpha, so colours that differ only in transparency share one cached
        // texture.
        string hex = color.ToHtml(false);
        string key = hex + ":" + size;
        if (_mapPinTextures.TryGetValue(key, out Texture2D? cached))
        {
            return cached;
        }

        const string svgWithShadow =
            "<svg xmlns='http://www.w3.org/2000/svg' width='14' height='14' viewBox='0 0 14 14'>" +
            // Offset shadow layer beneath the pin.
            "<path fill='#3a2a18' fill-opacity='0.35' fill-rule='evenodd' " +
            "d='M7 2.1 C4.5 2.1 2.7 3.9 2.7 6.2 C2.7 8.9 7 13.4 7 13.4 C7 13.4 11.3 8.9 11.3 6.2 C11.3 3.9 9.5 2.1 7 2.1 Z M7 4.5 A1.7 1.7 0 1 0 7 7.9 A1.7 1.7 0 1 0 7 4.5 Z'/>";
        // Head plus a centred round hole (even-odd).
        string svg = svgWithShadow +
            "<path fill='#" + hex + "' fill-rule='evenodd' " +
            "d='M7 1.5 C4.5 1.5 2.7 3.3 2.7 5.6 C2.7 8.3 7 12.8 7 12.8 C7 12.8 11.3 8.3 11.3 5.6 C11.3 3.3 9.5 1.5 7 1.5 Z M7 3.9 A1.7 1.7 0 1 0 7 7.3 A1.7 1.7 0 1 0 7 3.9 Z'/>" +
            "</svg>";
        const float viewCanvas = 14f;
        var image = new Image();
        // The pin is rasterised at twice the requested size and then downsampled. For example,
        // size 14 gives scale 28 / 14 = 2, a 28 px image reduced to 14 px.
        if (image.LoadSvgFromString(svg, (size * 2f) / viewCanvas) != Error.Ok)
        {
            throw new System.IO.InvalidDataException("Unable to build the map-pin texture.");
        }

        // Lanczos downsampling of the double-size raster smooths the pin's curved edges at small
        // sizes.
        image.Resize(size, size, Image.Interpolation.Lanczos);
        var texture = ImageTexture.CreateFromImage(image);
        _mapPinTextures[key] = texture;
        return texture;
    }

    // Map-pin textures, cached per colour and size.
    private static readonly Dictionary<string, Texture2D> _mapPinTextures = new();

    /// <summary>Pins the icon buttons to their top-right slots (slot 0 is the rightmost)
    /// against the fixed 1920-wide design frame.</summary>
    internal static void Pin(Control button, int slotFromRight)
    {
        // This uses the fixed design frame rather than anchors. The left edge is measured from x =
        // 1918 in parent pixels, so the button does not follow a parent that differs from that
        // width. For example, slot 0 gives 1888..1918 and slot 1 gives 1852..1882.
        float right = DesignRight - Size - (slotFromRight * (Size + Gap));
        // The preset resets the anchors to the top-left, so the offsets below are absolute
        // positions inside the parent.
        button.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopLeft);
        button.OffsetLeft = right;
        button.OffsetTop = Top;
        button.OffsetRight = right + Size;
        button.OffsetBottom = Top + Size;
        button.CustomMinimumSize = new Vector2(Size, Size);
    }

    private static Color NeutralVeil
    {
        get
        {
            Color color = ChroniqueTheme.InkStrong;
            // Color is a struct, so this alpha change affects only this copy and the shared
            // InkStrong stays the same.
            color.A = 0.10f;
            return color;
        }
    }

    private static Color NeutralVeilBorder
    {
        get
        {
            Color color = ChroniqueTheme.InkStrong;
            color.A = 0.16f;
            return color;
        }
    }

    private static StyleBox GhostRest()
    {
        var empty = new StyleBoxEmpty();
        empty.ContentMarginLeft = Padding;
        empty.ContentMarginRight = Padding;
        empty.ContentMarginTop = Padding;
        empty.ContentMarginBottom = Padding;
        return empty;
    }

    private static StyleBox GhostVeil(Color background, Color border)
        => ChroniqueTheme.CreateBox(background, border, 9, 1, Padding);

    private static void ApplyGhost(Button button, Texture2D icon, Color hoverInk, Color hoverBackground, Color hoverBorder)
    {
        button.Text = string.Empty;
        // Without focus, a click leaves keyboard focus where it was and no focus ring appears on
        // these buttons.
        button.FocusMode = Control.FocusModeEnum.None;
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        button.Icon = icon;
        // The icon is stretched to fill the button content area, which is the 30 px button less 7
        // px of padding on each side, about 16 px.
        button.ExpandIcon = true;
        button.IconAlignment = HorizontalAlignment.Center;
        button.VerticalIconAlignment = VerticalAlignment.Center;
        // At rest the box draws nothing but still keeps the 7 px content margin. This keeps the
        // icon the same size at rest and on hover.
        button.AddThemeStyleboxOverride("normal", GhostRest());
        button.AddThemeStyleboxOverride("hover", GhostVeil(hoverBackground, hoverBorder));
        // Pressed uses the same veil as hover, so clicking causes no visual jump.
        button.AddThemeStyleboxOverride("pressed", GhostVeil(hoverBackground, hoverBorder));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // Every ghost button rests in the muted ink, and only hover and pressed show the ink
        // passed in for that button.
        button.AddThemeColorOverride("icon_normal_color", ChroniqueTheme.InkMuted);
        button.AddThemeColorOverride("icon_hover_color", hoverInk);
        button.AddThemeColorOverride("icon_pressed_color", hoverInk);
        button.AddThemeColorOverride("icon_focus_color", ChroniqueTheme.InkMuted);
    }

    /// <summary>The content margin of the ghost style boxes.</summary>
    private const float Padding = 7f;
}
