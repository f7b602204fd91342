/*
 * Models a theme catalog: fixed functional entries plus named themes, each mapping role keys to
 * paints with a fallback color and gradient.
 */
namespace BrabeVio.Core.Settings;

public sealed record ClientThemeCatalog(IReadOnlyDictionary<string, string> FixedFunctional, IReadOnlyList<ClientThemeDefinition> Themes)
{
    /// <summary>
    /// Names match ordinally, ignoring case; on duplicate names the first listed wins, and no match
    /// returns null.
    /// </summary>
    public ClientThemeDefinition? Find(string name) => Themes.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase));
}

public sealed record ClientThemeDefinition(string Name, IReadOnlyDictionary<string, ClientThemePaint> Roles);

public sealed record ClientThemePaint(string FallbackColor, ClientThemeGradient Gradient);
