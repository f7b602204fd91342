/*
 * Validates a JSON theme catalog and turns it into a ClientThemeCatalog. The root must hold a
 * "fixedFunctional" object of plain colors and a "themes" object that defines every name in
 * ThemeNameValues, and each theme must set every role in RoleNameValues. Unknown properties are
 * rejected at every level, and "_note" is allowed only in fixedFunctional. A role value is either
 * a hex color or a linear-gradient, whose stops are sorted and which also gets a flat color
 * sampled at its midpoint. Any deviation throws InvalidDataException. The class also maps
 * free-form theme names to their canonical spelling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrabeVio.Core.Settings;

public static partial class ClientSettingsThemeCatalog
{
    /// <summary>
    /// The order here sets the order of theme definitions in the parsed catalog.
    /// </summary>
    private static readonly string[] ThemeNameValues = ["Onyx", "Parchemin"];
    private static readonly string[] RoleNameValues =
    [
        "surface", "surface-2", "inset", "deep-neutral", "track",
        "border", "border-soft", "filet",
        "wood-header", "header-line",
        "ink", "ink-strong", "title", "ink-muted", "onwood",
        "accent", "accent-border", "accent-hover", "accent-soft",
        "chat-rouge", "chat-vert", "chat-bleu",
        "hud-vitals-ink", "hud-dashed",
        "success", "warning"
    ];
    private static readonly string[] FixedFunctionalNameValues =
    [
        "vitalite_danger", "info", "nature",
        "gemme_vitalite", "gemme_sagesse", "gemme_force", "gemme_intelligence",
        "gemme_chance", "gemme_agilite", "chat_hyperlien", "chat_hyperlien_survol"
    ];
    public static IReadOnlyList<string> ThemeNames { get; } = Array.AsReadOnly(ThemeNameValues);
    public static IReadOnlyList<string> RoleNames { get; } = Array.AsReadOnly(RoleNameValues);
    public static IReadOnlyList<string> FixedFunctionalNames { get; } = Array.AsReadOnly(FixedFunctionalNameValues);
    /// <summary>
    /// NormalizeThemeName returns this for null, blank or unrecognised input.
    /// </summary>
    public const string DefaultTheme = "Parchemin";

    /// <summary>
    /// Maps each theme name to itself under a case-insensitive lookup, so "onyx" resolves to
    /// "Onyx".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CanonicalThemeNames =
        new ReadOnlyDictionary<string, string>(ThemeNameValues.ToDictionary(
            static name => name,
            static name => name,
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Trims the name, then looks it up ignoring case: "  parchemin " gives "Parchemin", while
    /// null, "" or "Jade" give DefaultTheme.
    /// </summary>
    public static string NormalizeThemeName(string? name)
    {
        var normalized = name?.Trim();
        return normalized is not null && CanonicalThemeNames.TryGetValue(normalized, out var canonical)
            ? canonical
            : DefaultTheme;
    }

    public static ClientThemeCatalog Parse(string json)
    {
        // Null, empty or whitespace-only input throws ArgumentException, and malformed JSON throws
        // from JsonDocument.Parse.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("fixedFunctional", out var fixedElement)
            || fixedElement.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("themes", out var themesElement)
            || themesElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Chronique theme catalog must define object sections 'fixedFunctional' and 'themes'.");
        }

        // Unknown theme names are rejected here, and missing ones are caught in the loop below.
        EnsureKnownProperties(themesElement, ThemeNameValues, "themes");
        // Fixed functional entries must be plain hex colors, because gradients are parsed only for
        // theme roles.
        var fixedFunctional = ReadColors(fixedElement, FixedFunctionalNameValues, "fixedFunctional", allowNote: true);
        var themes = new List<ClientThemeDefinition>(ThemeNameValues.Length);
        foreach (var themeName in ThemeNameValues)
        {
            if (!themesElement.TryGetProperty(themeName, out var themeElement)
                || themeElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException($"Missing Chronique theme '{themeName}'.");
            }

            // Theme sections get no "_note" allowance, so a note key inside a theme throws.
            EnsureKnownProperties(themeElement, RoleNameValues, $"themes.{themeName}");
            var roleValues = new Dictionary<string, ClientThemePaint>(StringComparer.Ordinal);
            foreach (var roleName in RoleNameValues)
            {
                if (!themeElement.TryGetProperty(roleName, out var colorElement)
                    || colorElement.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException($"Theme '{themeName}' is missing role '{roleName}'.");
                }

                // The ValueKind check above guarantees GetString returns a string here.
                roleValues[roleName] = ParsePaint(colorElement.GetString()!, themeName, roleName);
            }

            themes.Add(new ClientThemeDefinition(
                themeName,
                new ReadOnlyDictionary<string, ClientThemePaint>(roleValues)));
        }

        // The catalog holds exactly one definition per theme, in ThemeNameValues order.
        return new ClientThemeCatalog(fixedFunctional, Array.AsReadOnly(themes.ToArray()));
    }

    /// <summary>
    /// Checks the keys first, then reads every expected name, so a missing or non-string entry
    /// throws. Stored values are lowercased by NormalizeColor.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadColors(
        JsonElement element,
        IReadOnlyCollection<string> names,
        string section,
        bool allowNote)
    {
        EnsureKnownProperties(element, names, section, allowNote);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var colorElement)
                || colorElement.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException($"Section '{section}' is missing color '{name}'.");
            }

            values[name] = NormalizeColor(colorElement.GetString()!, $"{section}.{name}");
        }

        return new ReadOnlyDictionary<string, string>(values);
    }

    private static void EnsureKnownProperties(
        JsonElement element,
        IReadOnlyCollection<string> expected,
        string path,
        bool allowNote = false)
    {
        // Comparison is ordinal, so "Ink" counts as an unknown property, not as "ink".
        var expectedSet = new HashSet<string>(expected, StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (allowNote && property.Name == "_note")
            {
                continue;
            }

            if (!expectedSet.Contains(property.Name))
            {
                throw new InvalidDataException($"Section '{path}' contains unknown property '{property.Name}'.");
            }
        }
    }

    /// <summary>
    /// A hex color becomes a paint with no gradient. Anything else must match
    /// linear-gradient(&lt;angle&gt;deg,&lt;stops&gt;). For example, "linear-gradient(180deg,
    /// #000000 0%, #ffffff 100%)" gives angle 180 and stops at 0 and 1, and its flat color is the
    /// sample at 0.5, #808080.
    /// </summary>
    private static ClientThemePaint ParsePaint(string value, string theme, string role)
    {
        if (HtmlColorRegex().IsMatch(value))
        {
            return new ClientThemePaint(NormalizeColor(value, $"{theme}.{role}"), null);
        }

        var match = LinearGradientRegex().Match(value);
        if (!match.Success
            || !float.TryParse(match.Groups["angle"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var angle)
            || !float.IsFinite(angle))
        {
            throw new InvalidDataException($"Theme role '{theme}.{role}' has an unsupported paint value.");
        }

        // Stops are split on commas and trimmed, and each keeps its source index for error
        // messages. OrderBy is stable, so stops with equal offsets keep their written order.
        var stops = match.Groups["stops"].Value
            .Split(',', StringSplitOptions.TrimEntries)
            .Select((raw, index) => ParseStop(raw, theme, role, index))
            .OrderBy(static stop => stop.Offset)
            .ToArray();
        // A single stop, such as "linear-gradient(90deg,#ff0000 50%)", is rejected.
        if (stops.Length < 2)
        {
            throw new InvalidDataException($"Gradient '{theme}.{role}' needs at least two stops.");
        }

        // The paint carries both the midpoint color and the full gradient.
        return new ClientThemePaint(
            SampleColor(stops, 0.5f),
            new ClientThemeGradient(angle, Array.AsReadOnly(stops)));
    }

    private static ClientThemeGradientStop ParseStop(string value, string theme, string role, int index)
    {
        var match = GradientStopRegex().Match(value);
        if (!match.Success
            || !float.TryParse(match.Groups["offset"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
            || !float.IsFinite(percent))
        {
            throw new InvalidDataException($"Gradient stop {index} in '{theme}.{role}' is invalid.");
        }

        // Percent becomes a fraction: "25%" gives 0.25. The regex allows no minus sign, so in
        // practice only values above 100% fail the range check.
        var offset = percent / 100f;
        if (offset is < 0f or > 1f)
        {
            throw new InvalidDataException($"Gradient stop {index} in '{theme}.{role}' is outside 0-100%.");
        }

        return new ClientThemeGradientStop(offset, NormalizeColor(match.Groups["color"].Value, $"{theme}.{role}"));
    }

    /// <summary>
    /// Walks the sorted stops to the first pair whose right offset is at or past the target, then
    /// interpolates within that pair. With stops 0.2 black and 0.8 white, offset 0.5 gives amount
    /// 0.5 and #808080. If the target lies before the first stop, the amount is negative and clamps
    /// to 0, giving the first color. Coincident stops (span 0) give the left color.
    /// </summary>
    private static string SampleColor(IReadOnlyList<ClientThemeGradientStop> stops, float offset)
    {
        for (var index = 0; index < stops.Count - 1; index++)
        {
            var left = stops[index];
            var right = stops[index + 1];
            if (offset > right.Offset)
            {
                continue;
            }

            var span = right.Offset - left.Offset;
            var amount = span <= 0f ? 0f : (offset - left.Offset) / span;
            return InterpolateColor(left.Color, right.Color, Math.Clamp(amount, 0f, 1f));
        }

        // Reached only when the target lies beyond every stop, so the last color is used.
        return stops[^1].Color;
    }

    /// <summary>
    /// Reads the red, green and blue pairs at indices 1, 3 and 5 and ignores any alpha digits. The
    /// result is always lowercase #rrggbb.
    /// </summary>
    private static string InterpolateColor(string left, string right, float amount)
    {
        static int Channel(string color, int start) =>
            int.Parse(color.AsSpan(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Rounding is away from zero, so halfway between 0x00 and 0xff gives 127.5, which becomes
        // 128 (0x80).
        static int Mix(int source, int target, float value) =>
            (int)MathF.Round(source + (target - source) * value, MidpointRounding.AwayFromZero);

        return $"#{Mix(Channel(left, 1), Channel(right, 1), amount):x2}"
            + $"{Mix(Channel(left, 3), Channel(right, 3), amount):x2}"
            + $"{Mix(Channel(left, 5), Channel(right, 5), amount):x2}";
    }

    /// <summary>
    /// Validates the color and lowercases it, keeping any alpha: "#AABBCC80" becomes "#aabbcc80".
    /// </summary>
    private static string NormalizeColor(string value, string path)
    {
        if (!HtmlColorRegex().IsMatch(value))
        {
            throw new InvalidDataException($"Color '{path}' is not a #RRGGBB or #RRGGBBAA value.");
        }

        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Accepts exactly 6 or 8 hex digits after '#', in either case.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex HtmlColorRegex();

    /// <summary>
    /// The angle must be in "deg" with no spaces around it, and it may be negative or decimal.
    /// Whitespace is tolerated only inside the stop list.
    /// </summary>
    [GeneratedRegex(@"^linear-gradient\((?<angle>-?[0-9]+(?:\.[0-9]+)?)deg,(?<stops>.+)\)$", RegexOptions.CultureInvariant)]
    private static partial Regex LinearGradientRegex();

    /// <summary>
    /// A stop is a 6-digit color, whitespace, then a non-negative percentage, so stop colors cannot
    /// carry alpha.
    /// </summary>
    [GeneratedRegex(@"^(?<color>#[0-9a-fA-F]{6})\s+(?<offset>[0-9]+(?:\.[0-9]+)?)%$", RegexOptions.CultureInvariant)]
    private static partial Regex GradientStopRegex();
}
