/*
 * Holds four corner radii, clockwise from top-left, with factories that round one side's two
 * corners or all four alike.
 */
namespace BrabeVio.App.UI.Chronique;

internal readonly record struct ChroniqueCornerRadii(
    int TopLeft,
    int TopRight,
    int BottomRight,
    int BottomLeft)
{
    public static ChroniqueCornerRadii LeftJoined(int radius)
    {
        // Right corners stay square: LeftJoined(8) gives (8, 0, 0, 8).
        return new ChroniqueCornerRadii(radius, 0, 0, radius);
    }

    public static ChroniqueCornerRadii TopJoined(int radius)
    {
        return new ChroniqueCornerRadii(radius, radius, 0, 0);
    }

    public static ChroniqueCornerRadii All(int radius)
    {
        return new ChroniqueCornerRadii(radius, radius, radius, radius);
    }
}
