namespace BrabeVio.Core.Settings
{
    /// <summary>
    /// A gradient stop position paired with its color value.
    /// </summary>
    /// <param name="Offset">The stop position.</param>
    /// <param name="Color">The stop color.</param>
    public sealed record ClientThemeGradientStop(
        float Offset,
        string Color);
}
