namespace BrabeVio.Core.Settings
{
    /// <summary>
    /// A gradient used by a client theme background.
    /// </summary>
    /// <param name="AngleDegrees">The gradient angle in degrees.</param>
    /// <param name="Stops">Ordered gradient stops.</param>
    public sealed record ClientThemeGradient(
        float AngleDegrees,
        IReadOnlyList<ClientThemeGradientStop> Stops);
}
