/*
 * Every public factory feeds Bake, which draws a rounded panel at four times its final size and
 * downsamples it with Lanczos filtering to smooth the edges. Each pixel is built back to front: an
 * offset shadow outside the box, then the gradient fill with vignette and grain, depth-based ring
 * tints and hatch stripes, all combined with straight-alpha compositing. Corner ornaments are
 * stamped on after the pixel loop. Finished textures are kept in a static cache keyed on their
 * drawing inputs, and each call wraps the cached texture in a new StyleBoxTexture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// Rasterized panel materials: linear/radial gradients with an optional coloured border and hatch ring.
internal static class ChroniqueMaterialStyleBox
{
    private static readonly Dictionary<string, ImageTexture> Cache = new();

    /// Linear gradient fill, rounded corners, optional coloured rings.
    public static StyleBoxTexture Linear(Color start, Color end, float angleDegrees, int radius = 0, float contentMargin = 0, params (int Width, Color Color)[] rings)
    {
        return Bake(start, end, angleDegrees, false, false, new ChroniqueCornerRadii(radius, radius, radius, radius), contentMargin, rings);
    }

    /// Linear gradient with per-corner radii.
    public static StyleBoxTexture Linear(Color start, Color end, float angleDegrees, ChroniqueCornerRadii corners, float contentMargin, params (int Width, Color Color)[] rings)
    {
        return Bake(start, end, angleDegrees, false, false, corners, contentMargin, rings);
    }

    /// Radial gradient from the upper centre, rounded corners, optional rings.
    public static StyleBoxTexture Radial(Color center, Color edge, int radius, float contentMargin, params (int Width, Color Color)[] rings)
    {
        return Bake(center, edge, 0f, true, false, new ChroniqueCornerRadii(radius, radius, radius, radius), contentMargin, rings);
    }

    /// Flat fill with 45° hatch stripes inside a one-pixel border.
    public static StyleBoxTexture Hatched(Color background, Color hatch, Color border, int radius, float contentMargin = 0)
    {
        // Start and end are the same colour, so the fill is flat. The ring loop skips the width-0
        // second entry, which only supplies the stripe colour (read later as the last ring). The
        // 1-pixel first entry draws the border.
        return Bake(background, background, 0f, false, true, new ChroniqueCornerRadii(radius, radius, radius, radius), contentMargin,
            new[] { (1, border), (0, hatch) });
    }

    /// <summary>
    /// Like Linear(), plus a soft offset shadow baked into the same texture (outside the box),
    /// dithered grain on the fill, a vignette that darkens towards the edges, and an optional
    /// corner ornament.
    /// </summary>
    public static StyleBoxTexture Elevated(Color start, Color end, float angleDegrees, int radius, float contentMargin,
        int shadowSize, int shadowOffsetY, Color shadowColor, float grain, float vignette,
        Color? cornerOrnament, params (int Width, Color Color)[] rings)
    {
        return Bake(start, end, angleDegrees, false, false, new ChroniqueCornerRadii(radius, radius, radius, radius),
            contentMargin, rings, shadowSize, shadowOffsetY, shadowColor, grain, vignette, cornerOrnament);
    }

    private static StyleBoxTexture Bake(Color start, Color end, float angleDegrees, bool radial, bool hatched,
        ChroniqueCornerRadii corners, float contentMargin, IReadOnlyList<(int Width, Color Color)> rings,
        int shadowSize = 0, int shadowOffsetY = 0, Color shadowColor = default, float grain = 0f, float vignette = 0f, Color? cornerOrnament = null)
    {
        var maxRadius = Math.Max(1, Math.Max(Math.Max(corners.TopLeft, corners.TopRight), Math.Max(corners.BottomRight, corners.BottomLeft)));
        // The shadow needs room for its blur plus its vertical offset on every side; for example,
        // size 6 with offset 2 reserves 8 pixels.
        var shadowMargin = shadowSize <= 0 ? 0 : shadowSize + Math.Abs(shadowOffsetY);
        var ringTotal = rings.Sum(ring => Math.Max(0, ring.Width));
        // contentMargin is left out because it changes only the box and not the pixels; float
        // inputs are rounded to three decimals.
        var cacheKey = $"{start.ToHtml(true)}|{end.ToHtml(true)}|{angleDegrees:0.###}|{radial}|{hatched}|{corners.TopLeft}:{corners.TopRight}:{corners.BottomRight}:{corners.BottomLeft}|{shadowMargin}|{shadowOffsetY}|{shadowColor.ToHtml(true)}|{grain:0.###}|{vignette:0.###}|{cornerOrnament?.ToHtml(true) ?? "-"}|" + string.Join(',', rings.Select(ring => $"{ring.Width}:{ring.Color.ToHtml(true)}"));

        if (!Cache.TryGetValue(cacheKey, out var texture))
        {
            const int scale = 4;
            // For radius 8 and an 8-pixel shadow margin, the final texture is 16 + 64 + 16 = 96
            // pixels square and the working image is 384.
            var baseDiameter = maxRadius * 2 + 64 + shadowMargin * 2;
            var big = baseDiameter * scale;
            var shadowMarginBig = shadowMargin * scale;
            var image = Image.CreateEmpty(big, big, false, Image.Format.Rgba8);
            var half = big / 2f;
            var radians = Mathf.DegToRad(angleDegrees);
            var direction = new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));
            var projectionRange = Mathf.Abs(direction.X) + Mathf.Abs(direction.Y);
            var ringTotalBig = ringTotal * scale;
            // This radius is in working pixels, so the vignette fades out 26 output pixels inside
            // the edge.
            var vignetteRadius = 104f;

            for (var row = 0; row < big; row++)
            {
                for (var column = 0; column < big; column++)
                {
                    var x = column + 0.5f;
                    var y = row + 0.5f;
                    var distance = RoundedRectDistance(x, y, half, corners, scale, shadowMarginBig);
                    var coverage = Mathf.Clamp(0.5f - distance, 0f, 1f);

                    // --- bake order: shadow; then fill (+ vignette + grain), ring colours and hatch composited over it; then ornaments ---
                    var color = Colors.Transparent;
                    // The shadow is evaluated only where the box does not fully cover the pixel,
                    // so it shows outside the box and beneath its antialiased edge.
                    if (shadowSize > 0 && coverage < 1f)
                    {
                        // Offset distance with quadratic falloff.
                        var shadowDistance = RoundedRectDistance(x, y - shadowOffsetY * scale, half, corners, scale, shadowMarginBig);
                        // Sampling one offset higher moves the shadow shape down. Falloff is 1
                        // inside that shape and falls to 0 at shadowSize pixels outside it. With
                        // size 8, a point 4 pixels out gives 0.5, which squares to 0.25 of the
                        // shadow colour's alpha.
                        var falloff = Mathf.Clamp(1f - shadowDistance / (shadowSize * scale), 0f, 1f);
                        var eased = falloff * falloff;
                        color = new Color(shadowColor, shadowColor.A * eased);
                    }

                    if (coverage > 0f)
                    {
                        var depth = Math.Max(0f, -distance);
                        var fill = Fill(start, end, direction, projectionRange, half, x, y, radial);
                        if (vignette > 0f)
                        {
                            // With vignette 0.3, a pixel 52 working pixels deep has proximity 0.5
                            // and is darkened by 0.3 × 0.25 = 0.075; pixels at depth 104 or more
                            // are not darkened.
                            var proximity = Mathf.Clamp(1f - depth / vignetteRadius, 0f, 1f);
                            fill = fill.Darkened(vignette * proximity * proximity);
                        }
                        if (grain > 0f)
                        {
                            // One noise cell per output pixel.
                            var noise = CellNoise(column / scale, row / scale);
                            // Positive noise lightens and negative noise darkens, each by its
                            // magnitude times grain.
                            fill = noise >= 0f ? fill.Lightened(noise * grain) : fill.Darkened(-noise * grain);
                        }

                        // The first ring whose cumulative width reaches this depth tints the fill.
                        var ringWidthBig = 0;
                        foreach (var ring in rings)
                        {
                            if (ring.Width <= 0)
                            {
                                continue;
                            }

                            // Ring widths are given in output pixels and add up. Rings (2, A) and
                            // (3, B) tint depths up to 8 working pixels with A and from 8 to 20
                            // with B, and deeper pixels keep the plain fill. Widths of zero or
                            // less add nothing.
                            ringWidthBig += ring.Width * scale;
                            if (depth <= ringWidthBig)
                            {
                                // The ring colour's alpha is the blend weight; the fill keeps its own alpha.
                                var blended = fill.Lerp(ring.Color, ring.Color.A);
                                blended.A = fill.A;
                                fill = blended;
                                break;
                            }
                        }

                        // Stripes appear only inside all the rings and use output-pixel
                        // coordinates. Where column plus row, mod 6, is below 3, the pixel is
                        // striped, giving 3-pixel diagonal bands every 6 pixels, blended with the
                        // last ring's colour by its alpha.
                        if (hatched && depth > ringTotalBig && ((column / scale + row / scale) % 6) < 3)
                        {
                            fill = fill.Lerp(rings[^1].Color, rings[^1].Color.A);
                        }

                        // Coverage scales alpha only after all tinting, so the antialiased edge
                        // fades evenly before the fill is laid over any shadow.
                        fill.A *= coverage;
                        color = Composite(fill, color);
                    }

                    image.SetPixel(column, row, color);
                }
            }

            // Corner ornament: a two-stroke arc with a diamond stud, baked into the bottom corners.
            if (cornerOrnament is { } ornament)
            {
                // The ornament is inset past the shadow margin, the rings and a 2-pixel gap,
                // converted to working pixels.
                BlitCornerOrnaments(image, big, scale, (shadowMargin + ringTotal + 2) * scale, ornament);
            }

            image.Resize(baseDiameter, baseDiameter, Image.Interpolation.Lanczos);
            texture = ImageTexture.CreateFromImage(image);
            Cache[cacheKey] = texture;
        }

        // The texture margin keeps the corner, ornament (2 px gap and 14 px), ring and shadow
        // pixels unstretched, and leaves only the flat middle band to scale.
        var margin = Math.Max(maxRadius, cornerOrnament is null ? 0 : 16) + ringTotal + shadowMargin;
        var box = new StyleBoxTexture { Texture = texture };
        box.SetTextureMarginAll(margin);
        if (shadowMargin > 0)
        {
            // ExpandMargin pulls the quad outward so the shadow halo draws outside the layout rect.
            box.SetExpandMarginAll(shadowMargin);
        }

        box.SetContentMarginAll(contentMargin);
        return box;
    }

    /// Hashed value noise per cell in [-1, 1], stable between bakes.
    private static float CellNoise(int cx, int cy)
    {
        var h = cx * 73856093 ^ cy * 19349663;
        h = (h ^ (int)((uint)h >> 13)) * 1540483477;
        return ((uint)(h ^ (int)((uint)h >> 15)) & 0xFFFFu) / 65535f * 2f - 1f;
    }

    /// Two-stroke arc + stud, authored at 14px as SVG (top-left corner) and baked into the bottom corners.
    private static void BlitCornerOrnaments(Image image, int big, int scale, int insetPx, Color color)
    {
        // The colour's alpha is dropped here; the SVG's own opacity attributes set the strength of
        // each stroke and the stud.
        var hex = color.ToHtml(false);
        var svg = "<svg xmlns='http://www.w3.org/2000/svg' width='14' height='14' viewBox='0 0 14 14'>" +
                  $"<path d='M0.7 13.5 V7 Q0.7 0.7 7 0.7 H13.5' fill='none' stroke='#{hex}' stroke-width='1.3' stroke-opacity='0.85'/>" +
                  $"<path d='M3.1 13.5 V8 Q3.1 3.1 8 3.1 H13.5' fill='none' stroke='#{hex}' stroke-width='0.8' stroke-opacity='0.45'/>" +
                  $"<rect x='4.4' y='4.4' width='2.6' height='2.6' transform='rotate(45 5.7 5.7)' fill='#{hex}' fill-opacity='0.9'/>" +
                  "</svg>";
        var topLeft = new Image();
        // Rendering at scale makes the 14-pixel drawing 14 × scale working pixels. If rendering
        // fails, the panel is baked without ornaments.
        if (topLeft.LoadSvgFromString(svg, scale) != Error.Ok)
        {
            return;
        }

        var cornerSize = 14 * scale;
        var offset = big - insetPx - cornerSize;
        // Flipping vertically turns the top-left drawing into a bottom-left corner, and the later
        // horizontal flip mirrors it to bottom-right, so the order of flips and blits matters.
        topLeft.FlipY();
        Blit(image, topLeft, insetPx, offset); // bottom-left
        topLeft.FlipX();
        Blit(image, topLeft, offset, offset); // bottom-right
    }

    private static void Blit(Image target, Image source, int offsetX, int offsetY)
    {
        var width = source.GetWidth();
        var height = source.GetHeight();
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                var pixel = source.GetPixel(column, row);
                // Fully transparent source pixels are skipped and leave the panel untouched; all
                // other pixels are composited over it.
                if (pixel.A <= 0f)
                {
                    continue;
                }

                target.SetPixel(offsetX + column, offsetY + row, Composite(pixel, target.GetPixel(offsetX + column, offsetY + row)));
            }
        }
    }

    private static Color Fill(Color start, Color end, Vector2 direction, float projectionRange, float half, float x, float y, bool radial)
    {
        float projection;
        if (radial)
        {
            // The radial centre is horizontally centred and a fifth of the way down the image. The
            // colour reaches the edge colour at 1.2 × half from that centre and stays there, so
            // the bottom corners are fully edge-coloured.
            var focus = new Vector2(half, half * 0.4f);
            var offset = new Vector2((x - focus.X) / (half * 1.2f), (y - focus.Y) / (half * 1.2f));
            projection = Mathf.Clamp(offset.Length(), 0f, 1f);
        }
        else
        {
            var offset = new Vector2((x - half) / half, (y - half) / half);
            projection = Mathf.Clamp(0.5f + offset.Dot(direction) / (2f * projectionRange), 0f, 1f);
        }

        return start.Lerp(end, projection);
    }

    private static Color Composite(Color over, Color under)
    {
        // Straight-alpha over: each colour is weighted by its alpha and the sum is divided by the
        // resulting alpha. Red at alpha 0.5 over opaque blue gives alpha 1 with red and blue at
        // 0.5 each.
        var alpha = over.A + under.A * (1f - over.A);
        if (alpha <= 0f)
        {
            return Colors.Transparent;
        }

        var red = (over.R * over.A + under.R * under.A * (1f - over.A)) / alpha;
        var green = (over.G * over.A + under.G * under.A * (1f - over.A)) / alpha;
        var blue = (over.B * over.A + under.B * under.A * (1f - over.A)) / alpha;
        return new Color(red, green, blue, alpha);
    }

    // Signed distance to the rounded rectangle shrunk by `inset`, using the radius of the pixel's quadrant.
    private static float RoundedRectDistance(float x, float y, float half, ChroniqueCornerRadii corners, int scale, float inset)
    {
        // Each quadrant uses its own corner radius, scaled to working pixels; a pixel left of and
        // above the centre uses TopLeft.
        var radius = (x < half ? (y < half ? corners.TopLeft : corners.BottomLeft) : (y < half ? corners.TopRight : corners.BottomRight)) * scale;
        // The rectangle's edge lies inset pixels in from the image border, which leaves the shadow
        // margin outside the box.
        var inner = half - inset - radius;
        var dx = Mathf.Abs(x - half) - inner;
        var dy = Mathf.Abs(y - half) - inner;
        return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).Length() + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
    }
}
