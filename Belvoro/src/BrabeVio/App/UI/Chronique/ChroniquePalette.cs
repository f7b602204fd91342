using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrabeVio.Core.Settings;
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>Angle en degres et arrets (position 0..1, couleur) d'un degrade de la palette.</summary>
internal sealed record GradientSpec(float AngleDeg, (float, Color)[] Stops);

/// <summary>
/// Une palette Chronique : les couleurs d'un theme du catalogue (<c>chronique-themes.json</c>,
/// valide par <see cref="ClientSettingsThemeCatalog.Parse"/>), resolues en couleurs Godot.
/// </summary>
internal sealed class ChroniquePalette
{
    private static readonly ClientThemeCatalog Catalog = ClientSettingsThemeCatalog.Parse(ReadCatalog());

    private readonly IReadOnlyDictionary<string, ClientThemePaint> roles;

    private ChroniquePalette(ClientThemeDefinition theme)
    {
        Name = theme.Name;
        roles = theme.Roles;
    }

    /// <summary>Les palettes dans l'ordre du catalogue.</summary>
    public static IReadOnlyList<ChroniquePalette> All { get; } = Catalog.Themes.Select(theme => new ChroniquePalette(theme)).ToArray();

    public static ChroniquePalette Default => ByName(ClientSettingsThemeCatalog.DefaultTheme)!;

    public string Name { get; }

    /// <summary>Nom de theme sans egard a la casse ; null pour un theme inconnu.</summary>
    public static ChroniquePalette? ByName(string name) =>
        All.FirstOrDefault(palette => string.Equals(palette.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Couleur fonctionnelle, la meme dans tous les themes.</summary>
    public static Color FunctionalColor(string name) => Color.FromHtml(Catalog.FixedFunctional[name]);

    public Color Surface => Solid("surface");
    public Color Surface2 => Solid("surface-2");
    public Color Inset => Solid("inset");
    public Color DeepNeutral => Solid("deep-neutral");
    public Color Track => Solid("track");
    public Color Border => Solid("border");
    public Color BorderSoft => Solid("border-soft");
    public Color Filet => Solid("filet");
    public Color Wood => Solid("wood-header");
    public Color HeaderLine => Solid("header-line");
    public Color Ink => Solid("ink");
    public Color InkStrong => Solid("ink-strong");
    public Color Title => Solid("title");
    public Color InkMuted => Solid("ink-muted");
    public Color OnWood => Solid("onwood");
    public Color Accent => Solid("accent");
    public Color AccentBorder => Solid("accent-border");
    public Color AccentHover => Solid("accent-hover");
    public Color AccentSoft => Solid("accent-soft");
    public Color ChatRed => Solid("chat-rouge");
    public Color ChatGreen => Solid("chat-vert");
    public Color ChatBlue => Solid("chat-bleu");
    public Color HudVitalsInk => Solid("hud-vitals-ink");
    public Color HudDashed => Solid("hud-dashed");
    public Color Success => Solid("success");
    public Color Warning => Solid("warning");

    // Le catalogue n'a pas de role pour ceux-ci : ils derivent du role le plus proche.
    public Color Bronze => AccentBorder;
    public Color AccentDeep => Accent.Darkened(0.2f);
    public Color InkFaint => new(InkMuted, 0.75f);
    public Color Separator => BorderSoft;
    public Color TooltipTrack => Track;

    public GradientSpec? SurfaceGradient => Gradient("surface");
    public GradientSpec? Surface2Gradient => Gradient("surface-2");
    public GradientSpec? InsetGradient => Gradient("inset");
    public GradientSpec? DeepNeutralGradient => Gradient("deep-neutral");

    private Color Solid(string role) => Color.FromHtml(roles[role].FallbackColor);

    private GradientSpec? Gradient(string role) => roles[role].Gradient is { } gradient
        ? new GradientSpec(gradient.AngleDegrees, gradient.Stops.Select(stop => (stop.Offset, Color.FromHtml(stop.Color))).ToArray())
        : null;

    private static string ReadCatalog()
    {
        using var stream = typeof(ChroniquePalette).Assembly.GetManifestResourceStream("chronique-themes.json")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
