/*
 * Rasterizes a rounded-rectangle panel, filled with a multi-stop linear gradient and edged with a
 * solid border, into a square texture, and wraps it in a StyleBoxTexture. BakeBox asks BakeTexture
 * for the texture. BakeTexture first checks a static cache keyed on every drawing input, then
 * paints pixel by pixel, using SampleStops to turn each pixel's position along the gradient axis
 * into a colour.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BrabeVio.App.UI.Chronique;

internal static class ChroniqueGradient
{
    private static readonly Dictionary<string, ImageTexture> Cache = new();

    public static StyleBoxTexture BakeBox(GradientSpec spec, Color border, int radius, int borderWidth, float contentMargin)
    {
        var box = new StyleBoxTexture
        {
            Texture = BakeTexture(spec, border, radius, borderWidth),
        };

        // The margin equals the corner radius, so the curved corners keep their native size and
        // only the middle of the texture stretches.
        box.SetTextureMarginAll(radius);
        box.SetContentMarginAll(contentMargin);
        return box;
    }

    private static ImageTexture BakeTexture(GradientSpec spec, Color border, int radius, int borderWidth)
    {
        radius = Mathf.Max(radius, 1);
        // Angle and stop positions are rounded to three decimals in the key, so values that differ
        // only beyond that share one cached texture.
        var key = $"{radius}|{borderWidth}|{border.ToHtml(true)}|{spec.AngleDeg:0.###}|{string.Join(",", spec.Stops.Select(stop => $"{stop.Item1:0.###}#{stop.Item2.ToHtml(true)}"))}";

        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var size = 2 * radius + 64;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        var half = size / 2f;
        var inner = half - radius;
        var clear = new Color(0f, 0f, 0f, 0f);

        var radians = Mathf.DegToRad(spec.AngleDeg);
        var direction = new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));
        // Dividing by |x|+|y| maps the image corners to exactly 0 and 1. At 0° the direction is
        // (0, -1), so the bottom row projects to about 0 and the top row to about 1, which puts
        // the first stop at the bottom.
        var projectionRange = Mathf.Abs(direction.X) + Mathf.Abs(direction.Y);

        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                var offset = new Vector2((column + 0.5f - half) / half, (row + 0.5f - half) / half);
                var projection = 0.5f + offset.Dot(direction) / (2f * projectionRange);
                var fill = SampleStops(spec.Stops, projection);

                // Signed distance to the rounded rectangle edge: negative inside, positive outside.
                var dx = Mathf.Abs(column + 0.5f - half) - inner;
                var dy = Mathf.Abs(row + 0.5f - half) - inner;
                var distance = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).Length() + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                var coverage = Mathf.Clamp(0.5f - distance, 0f, 1f);

                if (coverage <= 0f)
                {
                    image.SetPixel(column, row, clear);
                    continue;
                }

                // A covered pixel lying no deeper than borderWidth inside the edge takes the
                // border colour; deeper pixels take the gradient.
                var color = -distance <= borderWidth ? border : fill;
                image.SetPixel(column, row, new Color(color.R, color.G, color.B, color.A * coverage));
            }
        }

        var texture = ImageTexture.CreateFromImage(image);
        Cache[key] = texture;
        return texture;
    }

    /// <summary>
    /// Stops are scanned in order, so they must ascend by position; the first segment whose end
    /// reaches t is interpolated. For stops (0, A), (0.5, B), (1, C) and t = 0.75, the first
    /// segment is skipped and the result lies halfway from B to C. A t below the first stop clamps
    /// to that stop's colour, and a zero-length segment returns its start colour. An empty array
    /// makes the final index throw.
    /// </summary>
    private static Color SampleStops((float, Color)[] stops, float t)
    {
        t = Mathf.Clamp(t, 0f, 1f);
        if (stops.Length == 1)
        {
            return stops[0].Item2;
        }

        for (var index = 0; index < stops.Length - 1; index++)
        {
            var (fromPosition, fromColor) = stops[index];
            var (toPosition, toColor) = stops[index + 1];
            if (t > toPosition)
            {
                continue;
            }

            var span = toPosition - fromPosition;
            var local = span <= 0f ? 0f : (t - fromPosition) / span;
            return fromColor.Lerp(toColor, Mathf.Clamp(local, 0f, 1f));
        }

        return stops[^1].Item2;
    }
}
