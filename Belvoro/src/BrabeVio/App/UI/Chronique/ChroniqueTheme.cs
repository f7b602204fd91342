using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Array = System.Array;
using StringSplitOptions = System.StringSplitOptions;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Charte « Chronique » — palette ambre chaud / belvoro, dont les jetons se
/// résolvent via la palette active.
///
/// Polices (sous UI/Chronique/Fonts) :
///   Space Grotesk (woff2) — titres et corps ; Barlow Semi Condensed (ttf) —
///   liens, cases à cocher, menus et boutons compacts ; VT323 (ttf).
/// Les rayons de coin suivent une hiérarchie : 18px fenêtre, 14px carte
/// principale, 10px panneau intérieur, 7px ligne de liste.
/// </summary>
internal static partial class ChroniqueTheme
{
    public const int WindowCornerRadius = 18;
    public const int PrimaryCardCornerRadius = 14;
    public const int InsetCornerRadius = 10;
    public const int RowCornerRadius = 7;
    public const int HudBandCornerRadius = 12;
    public const int RailButtonCornerRadius = 11;

    private const string FontRoot = "res://Assets/Ui/Chronique/Fonts";

    /// <summary>Contraste minimal exigé pour tenir un texte lisible (WCAG AA).</summary>
    private const float MinInkContrast = 4.5f;

    private const string MotionMeta = "ChroniqueMotion";
    private const string MotionTweenMeta = "ChroniqueMotionTween";

    // ─── Palette résolue dynamiquement depuis le thème courant ──────────
    // Chaque jeton se résout via la palette active ; SetTheme change de
    // palette et notifie ThemeChanged.
    public static ChroniquePalette Active => _active;
    public static IReadOnlyList<ChroniquePalette> Palettes => ChroniquePalette.All;
    public static event Action? ThemeChanged;

    public static void SetTheme(string name)
    {
        // An unknown name or the palette already active changes nothing and does not raise
        // ThemeChanged.
        ChroniquePalette? palette = ChroniquePalette.ByName(name);
        if (palette == null || palette == _active) return;
        _active = palette;
        // Listeners must restyle themselves here; styles built earlier by this class keep the
        // colours they were created with.
        ThemeChanged?.Invoke();
    }
    public static Color Surface => _active.Surface;
    public static Color Surface2 => _active.Surface2;
    public static Color Inset => _active.Inset;
    public static Color DeepNeutral => _active.DeepNeutral;
    public static Color Track => _active.Track;
    public static Color Border => _active.Border;
    public static Color BorderSoft => _active.BorderSoft;
    public static Color Filet => _active.Filet;
    public static Color Wood => _active.Wood;
    public static Color HeaderLine => _active.HeaderLine;
    public static Color Bronze => _active.Bronze;
    public static Color Ink => _active.Ink;
    public static Color InkStrong => _active.InkStrong;
    public static Color Title => _active.Title;
    public static Color InkMuted => _active.InkMuted;
    public static Color InkFaint => _active.InkFaint;
    public static Color Separator => _active.Separator;
    public static Color TooltipTrack => _active.TooltipTrack;
    public static Color OnWood => _active.OnWood;
    public static Color Accent => _active.Accent;
    public static Color AccentDeep => _active.AccentDeep;
    public static Color AccentBorder => _active.AccentBorder;
    public static Color AccentHover => _active.AccentHover;
    public static Color AccentSoft => _active.AccentSoft;
    public static Color ChatRed => _active.ChatRed;
    public static Color ChatGreen => _active.ChatGreen;
    public static Color ChatBlue => _active.ChatBlue;

    // Gradients du thème courant (null pour les jetons sans dégradé défini).
    public static GradientSpec? SurfaceGradient => _active.SurfaceGradient;
    public static GradientSpec? Surface2Gradient => _active.Surface2Gradient;
    public static GradientSpec? InsetGradient => _active.InsetGradient;
    public static GradientSpec? DeepNeutralGradient => _active.DeepNeutralGradient;
    private static ChroniquePalette _active = ChroniquePalette.Default;

    /// <summary>
    /// Couleurs fonctionnelles, indépendantes de la palette active.
    /// </summary>
    public static readonly Color Danger = ChroniquePalette.FunctionalColor("vitalite_danger");
    public static readonly Color DangerBorder = Color.FromHtml("8a3226");
    public static readonly Color DangerHover = Color.FromHtml("d0554e");
    public static readonly Color DangerDeep = Color.FromHtml("a23a30");
    public static readonly Color DangerDeepBorder = Color.FromHtml("6e211a");
    public static readonly Color Info = ChroniquePalette.FunctionalColor("info");
    public static readonly Color Nature = ChroniquePalette.FunctionalColor("nature");
    public static readonly Color GemVitality = ChroniquePalette.FunctionalColor("gemme_vitalite");
    public static readonly Color GemWisdom = ChroniquePalette.FunctionalColor("gemme_sagesse");
    public static readonly Color GemStrength = ChroniquePalette.FunctionalColor("gemme_force");
    public static readonly Color GemIntelligence =
        ChroniquePalette.FunctionalColor("gemme_intelligence");
    public static readonly Color GemChance = ChroniquePalette.FunctionalColor("gemme_chance");
    public static readonly Color GemAgility = ChroniquePalette.FunctionalColor("gemme_agilite");
    public static readonly Color ChatHyperlink = ChroniquePalette.FunctionalColor("chat_hyperlien");
    public static readonly Color ChatHyperlinkHover =
        ChroniquePalette.FunctionalColor("chat_hyperlien_survol");

    /// <summary>
    /// Encre effective d'un texte : la couleur demandée si elle est déjà
    /// lisible sur la surface du thème (WCAG AA), sinon la même teinte
    /// éclaircie ou assombrie jusqu'à devenir lisible.
    /// </summary>
    public static Color ReadableInk(Color color)
    {
        // The text colour is returned unchanged when it already reaches MinInkContrast against
        // Surface, so palette colours that pass keep their exact hue.
        Color backdrop = Surface;
        if (Contrast(color, backdrop) >= MinInkContrast) return color;

        // Teinte plus claire sur fond sombre, assombrie sur fond clair,
        // par pas de 5 % et au plus 24 fois.
        bool lightBackdrop = RelativeLuminance(backdrop) < 0.5f;
        Color tinted = color;
        // At most 24 steps of 5 %, so the loop always ends; the result can still fall below
        // MinInkContrast if the steps run out first.
        for (int i = 0; i < 24 && Contrast(tinted, backdrop) < MinInkContrast; i++)
        {
            tinted = lightBackdrop ? tinted.Lightened(0.05f) : tinted.Darkened(0.05f);
        }

        return tinted;
    }

    /// <summary>Couleur des boutons danger, rendue lisible sur le panneau.</summary>
    public static Color DangerInk => ReadableInk(Danger);

    // Couleurs d'état de la palette active.
    public static Color Success => _active.Success;
    public static Color Warning => _active.Warning;

    /// <summary>Encre des titres.</summary>
    public static Color TitleInk => InkStrong;

    /// <summary>Encre d'accent, rendue lisible sur la surface.</summary>
    public static Color MarkInk => ReadableInk(Accent);

    /// <summary>Glyphes de marque, puces et curseurs : l'encre du thème.</summary>
    public static Color GlyphInk => Ink;

    // ─── Contraste de lecture (WCAG 2.x) ────────────────────────────────
    private static float Contrast(Color a, Color b)
    {
        // The WCAG ratio runs from 1 (same luminance) to 21: pure white (1.0) against pure black
        // (0.0) gives (1.0 + 0.05) / (0.0 + 0.05) = 21.
        float la = RelativeLuminance(a);
        float lb = RelativeLuminance(b);
        // Taking max and min makes the ratio independent of argument order, so Contrast(a, b)
        // equals Contrast(b, a).
        float hi = MathF.Max(la, lb);
        float lo = MathF.Min(la, lb);
        return (hi + 0.05f) / (lo + 0.05f);
    }

    private static float RelativeLuminance(Color c)
    {
        // Weights of the sRGB primaries; they sum to 1, so white gives luminance 1 and black 0.
        return 0.2126f * Srgb(c.R) + 0.7152f * Srgb(c.G) + 0.0722f * Srgb(c.B);
    }

    private static float Srgb(float channel)
    {
        // The sRGB transfer curve: linear below the 0.03928 knee and a 2.4 power above it, taking
        // a 0..1 channel to linear light.
        return channel <= 0.03928f ? channel / 12.92f : MathF.Pow((channel + 0.055f) / 1.055f, 2.4f);
    }

    public static FontFile Display => SpaceGroteskBold;
    public static FontFile DisplaySemiBold => SpaceGroteskSemiBold;
    public static FontFile DisplayRegular => SpaceGrotesk;
    public static FontFile Body => SpaceGrotesk;
    public static FontFile BodyMedium => SpaceGroteskMedium;
    public static FontFile BodySemiBold => SpaceGroteskSemiBold;
    public static FontFile BodyBold => SpaceGroteskBold;

    public static FontFile Barlow { get; } = LoadFont("BarlowSemiCondensed-Regular.ttf");
    public static FontFile BarlowMedium { get; } = LoadFont("BarlowSemiCondensed-Medium.ttf");
    public static FontFile BarlowSemiBold { get; } = LoadFont("BarlowSemiCondensed-SemiBold.ttf");
    public static FontFile BarlowBold { get; } = LoadFont("BarlowSemiCondensed-Bold.ttf");
    public static FontFile Vt323 { get; } = LoadFont("VT323-Regular.ttf");
    public static FontFile SpaceGrotesk { get; } = LoadFont("SpaceGrotesk-Regular.woff2");
    public static FontFile SpaceGroteskMedium { get; } = LoadFont("SpaceGrotesk-Medium.woff2");
    public static FontFile SpaceGroteskSemiBold { get; } = LoadFont("SpaceGrotesk-SemiBold.woff2");
    public static FontFile SpaceGroteskBold { get; } = LoadFont("SpaceGrotesk-Bold.woff2");

    // ─── Polices de repli pour les symboles ─────────────────────────────
    // Les polices embarquées ne couvrent pas tous les symboles : chaque
    // police reçoit une police système de repli listant des familles
    // candidates, avec le repli système du moteur activé.
    private static SystemFont? _symbolFallback;

    /// <summary>
    /// Created on first use and then shared by every bundled font, so all of them fall back to the
    /// same system families.
    /// </summary>
    private static SystemFont SymbolFallback =>
        _symbolFallback ??= new SystemFont
        {
            FontNames = new[] { "Segoe UI Symbol", "Apple Symbols", "Noto Sans Symbols 2", "DejaVu Sans" },
            AllowSystemFallback = true,
        };

    /// <summary>
    /// Charge une police du dossier Chronique : ressource importée si elle
    /// existe, sinon lecture directe des octets du fichier.
    /// </summary>
    private static FontFile LoadFont(string fileName)
    {
        // Fonts load while the type initialises, so a file missing from both the import system and
        // the disk fails at that point.
        string path = FontRoot + "/" + fileName;
        FontFile font;
        if (ResourceLoader.Exists(path))
            font = GD.Load<FontFile>(path);
        else
            font = new FontFile { Data = Godot.FileAccess.GetFileAsBytes(path) };
        // This replaces any fallbacks an imported resource already carried.
        font.Fallbacks = new Godot.Collections.Array<Font> { SymbolFallback };
        return VanillaUi.ConfigureFontRendering(font);
    }

    /// <summary>
    /// Échelle commune des tailles de police. <c>Scaled</c> applique cette
    /// échelle et ne descend jamais sous <c>MinimumFontSize</c> pixels.
    /// </summary>
    public const float ModernFontScale = 0.85f;

    private const int MinimumFontSize = 10;

    /// <summary>
    /// Example: 17 × 0.85 = 14.45 rounds to 14; 11 × 0.85 = 9.35 rounds to 9 and is raised to the
    /// 10 px floor.
    /// </summary>
    public static int Scaled(int fontSize) =>
        Math.Max(MinimumFontSize, (int)Math.Round(fontSize * ModernFontScale));

    public const int RingWidth = 1;
    private static readonly int[] ModernRadiusSteps = { 4, 8, 12, 16, 18 };
    private static readonly Color ShadowUmber = Color.FromHtml("3a2a18");

    /// <summary>
    /// En-tête de cadre en bande de surface légèrement assombrie ;
    /// désactivable pour revenir à l'en-tête transparent.
    /// </summary>
    public static bool ModernHeaderBand { get; set; } = true;

    /// <summary>
    /// Rayon de coin au plus proche cran de l'échelle moderne.
    /// </summary>
    public static int SnapRadius(int radius)
    {
        // Radii under 4 or above 18 pass through unchanged, so 0 stays square and larger radii are
        // kept as given.
        if (radius < 4 || radius > WindowCornerRadius) return radius;
        int snapped = ModernRadiusSteps[0];
        foreach (int step in ModernRadiusSteps)
        {
            // The <= comparison lets the later, larger step win ties: 10 snaps to 12, 14 to 16,
            // while 7 snaps to 8 and 17 to 16.
            if (Math.Abs(step - radius) <= Math.Abs(snapped - radius)) snapped = step;
        }
        return snapped;
    }

    /// <summary>
    /// Boîte au rayon uniforme ; contentMargin est la marge de contenu
    /// uniforme.
    /// </summary>
    public static StyleBoxFlat CreateBox(
        Color background, Color border, int radius, int borderWidth = 0, float contentMargin = 0)
    {
        int snapped = SnapRadius(radius);
        var box = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            CornerRadiusTopLeft = snapped,
            CornerRadiusTopRight = snapped,
            CornerRadiusBottomLeft = snapped,
            CornerRadiusBottomRight = snapped,
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(borderWidth);
        box.SetContentMarginAll(contentMargin);
        return box;
    }

    /// <summary>
    /// Boîte aux rayons indépendants par coin.
    /// </summary>
    public static StyleBoxFlat CreateCornerBox(
        Color background, Color border, ChroniqueCornerRadii corners, int borderWidth, float contentMargin)
    {
        // Radius 0 passes through SnapRadius untouched; the per-corner values set next are not
        // snapped.
        var box = CreateBox(background, border, 0, borderWidth, contentMargin);
        box.CornerRadiusTopLeft = corners.TopLeft;
        box.CornerRadiusTopRight = corners.TopRight;
        box.CornerRadiusBottomRight = corners.BottomRight;
        box.CornerRadiusBottomLeft = corners.BottomLeft;
        return box;
    }

    /// <summary>
    /// Boîte plate de la palette, ou sa variante à dégradé cuite en texture
    /// (<c>ChroniqueGradient.BakeBox</c>) lorsqu'un dégradé est fourni.
    /// </summary>
    public static StyleBox CreateSurfaceBox(
        Color background, Color border, int radius, int borderWidth,
        float contentMargin, GradientSpec? gradient)
    {
        return gradient != null
            ? ChroniqueGradient.BakeBox(gradient, border, radius, borderWidth, contentMargin)
            : CreateBox(background, border, radius, borderWidth, contentMargin);
    }

    /// <summary>
    /// Surface portée : dégradé de surface de la palette (ou couleur de
    /// surface unie) + ombre portée et filets.
    /// </summary>
    private static StyleBox CreateElevatedBox(
        int radius, int shadowSize, int shadowOffsetY, float shadowAlpha,
        params (int width, Color color)[] rings)
    {
        GradientSpec? grad = SurfaceGradient;
        // A gradient needs at least two stops to give distinct ends; otherwise both ends fall back
        // to the flat Surface colour.
        Color top = grad != null && grad.Stops is { Length: >= 2 }
            ? grad.Stops[0].Item2
            : Surface;
        Color bottom = grad != null && grad.Stops is { Length: >= 2 }
            ? grad.Stops[^1].Item2
            : Surface;
        // Without a gradient the angle defaults to 180, matching the vertical gradients used
        // elsewhere in this class.
        return ChroniqueMaterialStyleBox.Elevated(
            top, bottom, grad?.AngleDeg ?? 180f,
            radius, 0, shadowSize, shadowOffsetY,
            new Color(0, 0, 0, shadowAlpha), 0, 0, default, rings);
    }

    /// <summary>
    /// Carte principale portée au haut de la hiérarchie des surfaces.
    /// </summary>
    public static StyleBox CreatePanelBox() =>
        CreateElevatedBox(WindowCornerRadius, 22, 5, 0.50f, Rings());

    /// <summary>
    /// Cadre de fenêtre — même boîte que la carte principale.
    /// </summary>
    public static StyleBox CreateWindowFrameBox() =>
        CreateElevatedBox(WindowCornerRadius, 22, 5, 0.50f, Rings());

    /// <summary>Filet de cadre : l'accent à 55 % d'opacité.</summary>
    public static Color FrameRing
    {
        // Color is a struct, so setting A changes only this copy and leaves Accent untouched.
        get { Color c = Accent; c.A = 0.55f; return c; }
    }

    /// Filet unique de 1px à la couleur du cadre.
    private static (int width, Color color)[] Rings() =>
        new[] { (RingWidth, FrameRing) };

    /// <summary>
    /// Panneau intérieur, sous la carte principale dans la hiérarchie des surfaces.
    /// </summary>
    public static StyleBox CreateCardBox() =>
        CreateElevatedBox(16, 12, 3, 0.38f, Rings());

    /// <summary>
    /// Module de la bande HUD : surface portée avec filet et ombre légère.
    /// </summary>
    public static StyleBox CreateHudModuleBox() =>
        CreateElevatedBox(InsetCornerRadius, 8, 2, 0.32f, Rings());

    /// <summary>Bande HUD : surface unie avec filet de cadre.</summary>
    public static StyleBox CreateHudBandBox() =>
        ChroniqueMaterialStyleBox.Linear(
            Surface, Surface, 180, HudBandCornerRadius, 0, Rings());

    /// <summary>
    /// Épaisseur du filet inter-module.
    /// </summary>
    public static float HudDividerWidth => RingWidth;

    /// <summary>
    /// FrameRing as a fill with no border, so the divider matches the frame rings in colour.
    /// </summary>
    public static StyleBox CreateHudDividerBox() =>
        CreateBox(FrameRing, Colors.Transparent, 2, 0, 0);

    /// <summary>
    /// En-tête de module : dégradé de surface 2 vers un ton légèrement plus foncé, joint en bas.
    /// </summary>
    public static StyleBox CreateHudModuleHeaderBox() =>
        ChroniqueMaterialStyleBox.Linear(
            Surface2, Surface2.Darkened(0.06f), 180, ChroniqueCornerRadii.TopJoined(RowCornerRadius), 0,
            Array.Empty<(int, Color)>());

    /// <summary>Encre du titre d'en-tête de module.</summary>
    public static Color HudModuleHeaderInk => Title;

    /// Style d'un bouton d'en-tête du module HUD : police d'affichage dans
    /// l'encre de l'en-tête.
    public static void StyleHudBandButton(Button button, int fontSize = 12)
    {
        var ink = HudModuleHeaderInk;
        button.AddThemeFontOverride("font", Display);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", ink);
        // Hover lightens the ink by 15 %; pressed and focus keep the base ink.
        button.AddThemeColorOverride("font_hover_color", ink.Lightened(0.15f));
        button.AddThemeColorOverride("font_pressed_color", ink);
        button.AddThemeColorOverride("font_focus_color", ink);
        var radii = new ChroniqueCornerRadii(6, 6, 6, 6);
        Color fill = Surface2;
        button.AddThemeStyleboxOverride(
            "normal", ChroniqueMaterialStyleBox.Linear(
                fill, fill.Darkened(0.06f), 180, radii, 0, Array.Empty<(int, Color)>()));
        button.AddThemeStyleboxOverride(
            "hover", ChroniqueMaterialStyleBox.Linear(
                fill.Lightened(0.08f), fill, 180, radii, 0, Array.Empty<(int, Color)>()));
        button.AddThemeStyleboxOverride(
            "pressed", ChroniqueMaterialStyleBox.Linear(
                fill.Darkened(0.08f), fill.Darkened(0.14f), 180, radii, 0,
                Array.Empty<(int, Color)>()));
        // An empty focus box removes the focus outline.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>Encre des valeurs vitales du HUD.</summary>
    public static Color HudVitalsValueInk => _active.HudVitalsInk;

    /// <summary>
    /// Case sort du HUD : bord d'accent au survol, fond neutre profond désactivée.
    /// </summary>
    public static StyleBox CreateHudSpellBox(bool hovered = false, bool disabled = false)
    {
        // The disabled state is checked first, so a disabled slot ignores hovered.
        if (disabled)
            return CreateBox(DeepNeutral, BorderSoft, 8, 1, 2);
        if (!hovered)
            return CreateBox(Inset, Border, 8, 1, 2);
        return CreateBox(Surface2, Accent, 8, 1, 2);
    }

    /// <summary>
    /// Couleur du trait pointillé des cases vides.
    /// </summary>
    public static Color HudDashedBorder => _active.HudDashed;

    /// <summary>
    /// Onglet de navigation HUD : bord d'accent au survol et à l'appui.
    /// </summary>
    public static StyleBox CreateHudNavBox(
        bool hovered = false, bool pressed = false)
    {
        // Pressed wins over hovered when both are set.
        if (pressed)
            return CreateBox(
                DeepNeutral, Accent, 7, 1, 0);
        if (hovered)
            return CreateBox(
                Inset, Accent, 7, 1, 0);
        return CreateBox(
            Surface2, Border, 7, 1, 0);
    }

    /// <summary>
    /// Bulle du tooltip : surface portée, filet d'accent à 55 % et ombre douce.
    /// </summary>
    public static StyleBox CreateTooltipBox(int radius = 14) =>
        CreateElevatedBox(radius, 10, 3, 0.35f,
            (RingWidth, new Color(Accent, 0.55f)));

    /// <summary>Menu contextuel : panneau de surface, survol en accent doux.</summary>
    public static void StylePopupMenu(PopupMenu menu)
    {
        var panel = CreateBox(Surface, Border, InsetCornerRadius, 1, 0);
        // Sets the margin on the box just created, leaving the 0 margin passed to CreateBox
        // overridden to 8.
        panel.SetContentMarginAll(8);
        menu.AddThemeStyleboxOverride("panel", panel);
        menu.AddThemeStyleboxOverride("hover", CreateBox(AccentSoft, Accent, 6, 1, 4));
        menu.AddThemeFontOverride("font", Barlow);
        menu.AddThemeFontSizeOverride("font_size", Scaled(15));
        menu.AddThemeColorOverride("font_color", InkStrong);
        menu.AddThemeColorOverride("font_hover_color", InkStrong);
        menu.AddThemeConstantOverride("v_separation", 5);
    }

    /// <summary>
    /// Popup d'un OptionButton stylé comme un menu contextuel.
    /// </summary>
    public static void StyleOptionPopup(OptionButton option, int fontSize = 14)
    {
        StylePopupMenu(option.GetPopup());
        // This size replaces the scaled menu size and is used as given, without Scaled.
        option.GetPopup().AddThemeFontSizeOverride("font_size", fontSize);
    }

    /// <summary>En-tête de fenêtre, joint en bas.</summary>
    public static StyleBox CreateWindowHeaderBox(int radius = 15)
    {
        // With the band turned off the header keeps only its radii and an 8 px margin, with a
        // fully transparent fill.
        if (!ModernHeaderBand)
        {
            return CreateCornerBox(
                Colors.Transparent, Colors.Transparent,
                ChroniqueCornerRadii.TopJoined(radius), 0, 8);
        }
        // Bande de surface 2 légèrement assombrie vers le bas.
        return ChroniqueMaterialStyleBox.Linear(
            Surface2, Surface2.Darkened(0.06f), 180,
            ChroniqueCornerRadii.TopJoined(radius), 0,
            Array.Empty<(int, Color)>());
    }

    /// <summary>Fond d'onglet : transparent inactif, encre à 10 % actif.</summary>
    public static StyleBox TabBox(bool active)
    {
        if (!active)
            return CreateBox(Colors.Transparent, Colors.Transparent, 8, 0, 10);
        var activeFill = InkStrong;
        // The active fill is the strong ink at 10 % opacity, the hover fill at 5 %, so hovering
        // reads lighter than a selected tab.
        activeFill.A = 0.10f;
        return CreateBox(activeFill, Colors.Transparent, 8, 0, 10);
    }

    /// <summary>Fond d'onglet au survol : encre à 5 %.</summary>
    public static StyleBox TabHoverBox()
    {
        var hover = InkStrong;
        hover.A = 0.05f;
        return CreateBox(hover, Colors.Transparent, 8, 0, 10);
    }

    /// <summary>Encre de l'onglet : accent actif, encre atténuée inactif.</summary>
    public static Color TabInk(bool active) => active ? Accent : InkMuted;

    /// <summary>Encre au survol.</summary>
    public static Color TabHoverInk => InkStrong;

    /// <summary>Onglet plat de navigation.</summary>
    public static void StyleTabButton(Button button, bool active, int fontSize = 15)
    {
        FontFile weight = active ? SpaceGroteskSemiBold : SpaceGroteskMedium;
        button.AddThemeFontOverride("font", weight);
        button.AddThemeFontSizeOverride("font_size", Scaled(fontSize));
        Color ink = TabInk(active);
        button.AddThemeColorOverride("font_color", ink);
        button.AddThemeColorOverride("font_hover_color", TabHoverInk);
        button.AddThemeColorOverride("font_pressed_color", ink);
        button.AddThemeColorOverride("font_hover_pressed_color", ink);
        // The same box serves normal and pressed, so pressing an inactive tab shows no fill until
        // it is marked active.
        StyleBox tabBox = TabBox(active);
        StyleBox hover = TabHoverBox();
        button.AddThemeStyleboxOverride("normal", tabBox);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", tabBox);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>Fond de ligne de liste : transparent, accent doux si sélectionnée.</summary>
    public static Color RowBackground(int index, bool selected = false) =>
        !selected ? Colors.Transparent : AccentSoft;

    /// <summary>Survol d'une ligne d'information : l'accent à 15 %.</summary>
    public static Color RowHover
    {
        get { Color c = Accent; c.A = 0.15f; return c; }
    }

    /// <summary>Survol des lignes actionnables : fond inset, bord d'accent.</summary>
    public static Color RowHoverAction => Inset;
    public static Color RowHoverActionBorder => Accent;

    /// <summary>
    /// Survol d'une ligne de liste : remplace le style « panel » à l'entrée
    /// de la souris et rétablit <paramref name="rest"/> à la sortie. Sans
    /// effet si la ligne n'intercepte pas la souris.
    /// </summary>
    public static void AttachRowHover(Control row, StyleBox rest, int radius = 6,
                                      float margin = 0f, bool clickable = false)
    {
        // Only rows that stop the mouse receive MouseEntered/MouseExited reliably; other rows are
        // left without handlers.
        if (row.MouseFilter != Control.MouseFilterEnum.Stop) return;
        // Survol : teinte d'accent faible pour les lignes d'information,
        // fond inset et bord d'accent pour les lignes actionnables.
        var hover = clickable
            ? CreateBox(RowHoverAction, RowHoverActionBorder, radius, 1, margin)
            : CreateBox(RowHover, Colors.Transparent, radius, 0, margin);
        // Each call adds another pair of handlers, so attaching twice to the same row doubles the
        // work on every hover.
        row.MouseEntered += () => row.AddThemeStyleboxOverride("panel", hover);
        row.MouseExited += () => row.AddThemeStyleboxOverride("panel", rest);
    }

    // Fond de ligne de liste, bordé d'accent si sélectionnée.
    public static StyleBox CreateRowBox(int index, bool selected = false, int radius = 6, float margin = 6f) =>
        CreateBox(
            RowBackground(index, selected),
            selected ? Accent : Colors.Transparent,
            radius,
            selected ? 1 : 0,
            margin);

    /// <summary>
    /// Interaction chronique : éclaircissement au survol + léger enfoncement au clic.
    /// L'animation reste compositeur (position/échelle/luminosité), sans relayout.
    /// </summary>
    private static void AttachMotion(Button button)
    {
        // The meta flag keeps restyling the same button from subscribing the handlers again.
        if (button.HasMeta(MotionMeta)) return;
        button.SetMeta(MotionMeta, true);
        // Scaling happens around the pivot; centring it and following Resized keeps the press
        // shrink centred as the size changes.
        button.PivotOffset = button.Size / 2f;
        button.Resized += () => button.PivotOffset = button.Size / 2f;
        button.MouseEntered += () => AnimateMotion(button, 1.04f, 1f);
        button.MouseExited += () => AnimateMotion(button, 1f, 1f);
        button.ButtonDown += () => AnimateMotion(button, 0.96f, 0.97f);
        // On release the button returns to the hover brightness only while the pointer is still
        // over it.
        button.ButtonUp += () => AnimateMotion(button, button.IsHovered() ? 1.04f : 1f, 1f);
    }

    private static void AnimateMotion(Button button, float brightness, float scale)
    {
        // Disabled buttons keep their current look, and nodes outside the tree are not animated.
        if (button.Disabled || !button.IsInsideTree()) return;
        // Any running tween is killed first so quick enter/press/exit sequences do not drive the
        // same properties at once.
        if (button.HasMeta(MotionTweenMeta) && button.GetMeta(MotionTweenMeta).As<Tween>() is { } old && old.IsValid())
            old.Kill();
        Tween tween = button.CreateTween();
        // Parallel mode runs modulate and scale together over the same 0.10 s instead of one after
        // the other.
        tween.SetParallel(true).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(button, "modulate",
            new Color(brightness, brightness, brightness, 1f), 0.10);
        tween.TweenProperty(button, "scale", Vector2.One * scale, 0.10);
        // The stored tween lets the next call find and stop it.
        button.SetMeta(MotionTweenMeta, tween);
    }

    private static StyleBox CreateButtonBox(
        Color background, Color border, int radius, float contentMargin, GradientSpec? gradient) =>
        CreateSurfaceBox(background, border, radius, 1, contentMargin, gradient);

    /// <summary>
    /// Libellé chronique : police, taille mise à l'échelle, encre (Ink par
    /// défaut) et alignement, centré verticalement.
    /// </summary>
    public static void StyleLabel(Label label, int fontSize = 17, Color? color = null,
                                  FontFile? font = null,
                                  HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        label.AddThemeFontOverride("font", font ?? Body);
        label.AddThemeFontSizeOverride("font_size", Scaled(fontSize));
        label.AddThemeColorOverride("font_color", color ?? Ink);
        label.HorizontalAlignment = alignment;
        label.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Champ de saisie chronique : fond inset, bord d'accent au focus,
    /// surface 2 en lecture seule.
    /// </summary>
    public static void StyleLineEdit(LineEdit input)
    {
        input.AddThemeFontOverride("font", Body);
        input.AddThemeFontSizeOverride("font_size", Scaled(17));
        input.AddThemeColorOverride("font_color", Ink);
        input.AddThemeColorOverride("font_placeholder_color", new Color(InkMuted, 0.7f));
        input.AddThemeColorOverride("caret_color", InkStrong);
        input.AddThemeColorOverride("selection_color", new Color(Accent, 0.35f));
        // The normal state uses a 1 px border with a 12 px margin and focus uses 2 px with 11, so
        // both give 13 px and the text does not shift on focus.
        input.AddThemeStyleboxOverride(
            "normal", CreateSurfaceBox(Inset, Border, 9, 1, 12, InsetGradient));
        input.AddThemeStyleboxOverride(
            "focus", CreateSurfaceBox(Inset, Accent, 9, 2, 11, InsetGradient));
        input.AddThemeStyleboxOverride(
            "read_only", CreateSurfaceBox(Surface2, BorderSoft, 9, 1, 12, Surface2Gradient));
    }

    /// <summary>
    /// Bouton chronique : principal (accent, encre bois) ou secondaire
    /// (surface 2). Les formats compact et icône prennent Barlow et une
    /// taille plafonnée à 16.
    /// </summary>
    public static void StyleButton(Button button, bool primary = false, int fontSize = 20,
                                   ButtonFormat format = ButtonFormat.Regular)
    {
        bool compact = format is ButtonFormat.Compact or ButtonFormat.Icon;
        int radius = format switch
        {
            ButtonFormat.Regular => RailButtonCornerRadius,
            ButtonFormat.Compact => 7,
            _ => 6,
        };
        float margin = format switch
        {
            ButtonFormat.Regular => 8f,
            ButtonFormat.Compact => 5f,
            _ => 0f,
        };
        // Compact and icon formats always use Barlow; the primary flag only picks the Space
        // Grotesk weight for regular buttons.
        FontFile font = compact ? BarlowSemiBold : primary ? SpaceGroteskSemiBold : SpaceGroteskMedium;
        Color ink = primary ? Wood : InkStrong;
        button.AddThemeFontOverride("font", font);
        // Compact and icon sizes are capped at 16 before scaling, so a request of 20 becomes 16
        // and then 14 px.
        int size = compact ? Math.Min(fontSize, 16) : fontSize;
        button.AddThemeFontSizeOverride("font_size", Scaled(size));
        button.AddThemeColorOverride("font_color", ink);
        button.AddThemeColorOverride("font_hover_color", ink);
        button.AddThemeColorOverride("font_pressed_color", ink);
        button.AddThemeColorOverride("font_disabled_color", new Color(InkMuted, 0.55f));
        button.AddThemeStyleboxOverride("normal", primary
            ? CreateButtonBox(Accent, AccentBorder, radius, margin, null)
            : CreateButtonBox(Surface2, Border, radius, margin, Surface2Gradient));
        button.AddThemeStyleboxOverride("hover", primary
            ? CreateButtonBox(AccentHover, AccentBorder, radius, margin, null)
            : CreateButtonBox(Inset, Accent, radius, margin, InsetGradient));
        button.AddThemeStyleboxOverride("pressed", primary
            ? CreateButtonBox(AccentDeep, AccentBorder, radius, margin, null)
            : CreateButtonBox(AccentSoft, Border, radius, margin, null));
        // The disabled state is always flat and ignores the palette gradients.
        button.AddThemeStyleboxOverride("disabled", CreateBox(Inset, BorderSoft, radius, 1, margin));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.FocusMode = Control.FocusModeEnum.None;
        AttachMotion(button);
        // The cursor reflects Disabled only at the time of this call; enabling the button later
        // does not update it.
        button.MouseDefaultCursorShape = button.Disabled
            ? Control.CursorShape.Arrow
            : Control.CursorShape.PointingHand;
    }

    /// <summary>
    /// Fonds d'un bouton-icône : surface 2, éclaircie au survol, inset à
    /// bord d'accent à l'appui, inset à bord doux désactivé.
    /// </summary>
    public static void StyleIconButtonSkin(Button button)
    {
        button.AddThemeStyleboxOverride(
            "normal", CreateBox(Surface2, Border, 8, 1, 0));
        button.AddThemeStyleboxOverride(
            "hover", CreateBox(Surface2.Lightened(0.08f), Border.Lightened(0.14f), 8, 1, 0));
        button.AddThemeStyleboxOverride(
            "pressed", CreateBox(Inset, Accent, 8, 1, 0));
        button.AddThemeStyleboxOverride(
            "disabled", CreateBox(Inset, BorderSoft, 8, 1, 0));
    }

    /// Bouton-icône portant un glyphe HUD dessiné à l'accent (principal) ou
    /// à l'encre, atténué lorsque le bouton est désactivé.
    public static void StyleIconButton(Button button, HudGlyph.Kind glyph,
                                       bool primary = false, float size = 26,
                                       string? tooltip = null)
    {
        button.Text = string.Empty;
        button.CustomMinimumSize = new Vector2(size, size);
        button.TooltipText = tooltip ?? string.Empty;
        // StyleButton must run first: StyleIconButtonSkin then replaces its normal, hover, pressed
        // and disabled boxes, while the fonts, focus box and motion stay.
        StyleButton(button, primary, 16, ButtonFormat.Icon);
        StyleIconButtonSkin(button);
        // The glyph ignores the mouse so hover and clicks reach the button underneath.
        var icon = new HudGlyph(glyph, primary ? Accent : Ink) { MouseFilter = Control.MouseFilterEnum.Ignore };
        icon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The glyph inset is a quarter of the size held between 3 and 7: 26 gives 6.5, 40 gives 7
        // and 8 gives 3.
        float inset = Math.Clamp(size * 0.25f, 3, 7);
        icon.OffsetLeft = inset;
        icon.OffsetTop = inset;
        icon.OffsetRight = -inset;
        icon.OffsetBottom = -inset;
        button.AddChild(icon);
        // Modulating the glyph rather than the button leaves the button's own modulate free for
        // the hover and press animation.
        void Sync() => icon.Modulate = button.Disabled ? new Color(1, 1, 1, 0.45f) : Colors.White;
        Sync();
        // Re-synced on every redraw so a change of Disabled also dims or restores the glyph.
        button.Draw += Sync;
    }

    /// <summary>
    /// Bouton-lien plat en accent profond.
    /// </summary>
    public static void StyleLink(Button button, int fontSize = 15)
    {
        button.Flat = true;
        button.AddThemeFontOverride("font", Barlow);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", AccentDeep);
        button.AddThemeColorOverride("font_hover_color", AccentHover);
        button.AddThemeColorOverride("font_pressed_color", AccentBorder);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.FocusMode = Control.FocusModeEnum.None;
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
    }

    /// <summary>
    /// Case à cocher chronique.
    /// </summary>
    public static void StyleCheckBox(Button checkBox)
    {
        checkBox.AddThemeFontOverride("font", Barlow);
        checkBox.AddThemeFontSizeOverride("font_size", Scaled(16));
        checkBox.AddThemeColorOverride("font_color", InkStrong);
        checkBox.AddThemeColorOverride("font_hover_color", InkStrong);
        checkBox.AddThemeColorOverride("font_pressed_color", InkStrong);
        checkBox.AddThemeColorOverride("font_hover_pressed_color", InkStrong);
        checkBox.AddThemeColorOverride("font_disabled_color", new Color(InkMuted, 0.55f));
        checkBox.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        checkBox.AddThemeIconOverride("unchecked", CreateCheckTexture(false, false));
        checkBox.AddThemeIconOverride("unchecked_hover", CreateCheckTexture(false, true));
        checkBox.AddThemeIconOverride("unchecked_pressed", CreateCheckTexture(false, true));
        checkBox.AddThemeIconOverride("checked", CreateCheckTexture(true, false));
        checkBox.AddThemeIconOverride("checked_hover", CreateCheckTexture(true, true));
        checkBox.AddThemeIconOverride("checked_pressed", CreateCheckTexture(true, true));
        checkBox.FocusMode = Control.FocusModeEnum.None;
        checkBox.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
    }

    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> CheckTextureCache = new();

    /// <summary>
    /// Case de 18 px aux couleurs de la palette active : bord d'accent au survol, coeur d'accent
    /// cochee. Une texture par etat et par palette.
    /// </summary>
    public static Texture2D CreateCheckTexture(bool isChecked, bool hovered)
    {
        string key = $"{_active.Name}|{isChecked}|{hovered}";
        if (CheckTextureCache.TryGetValue(key, out Texture2D? cached)) return cached;
        const int size = 18;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        Color edge = hovered ? Accent : Border;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            bool rim = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
            bool core = isChecked && x >= 5 && y >= 5 && x < size - 5 && y < size - 5;
            image.SetPixel(x, y, rim ? edge : core ? Accent : Inset);
        }
        Texture2D texture = ImageTexture.CreateFromImage(image);
        CheckTextureCache[key] = texture;
        return texture;
    }

    internal enum ButtonFormat
    {
        Regular,
        Compact,
        Icon,
    }
}
