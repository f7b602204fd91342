// Godot stand-in (see Engine.cs): resources. Images hold pixels; styles and fonts hold settings.
using System.Buffers.Binary;

namespace Godot.Collections
{
    /// <summary>
    /// Imitates Godot resources with only enough state for sizing: an Image keeps its size and a
    /// row-major Color array, ImageTexture reports the size of the Image it wraps, style boxes
    /// store settings without drawing, and fonts derive metrics from the font size alone.
    /// </summary>
    public class Array<T> : List<T>
    {
        public Array()
        {
        }

        public Array(IEnumerable<T> items) : base(items)
        {
        }
    }
}

namespace Godot
{
    public class RefCounted : GodotObject
    {
    }

    public class Resource : RefCounted
    {
    }

    public class Texture2D : Resource
    {
        public virtual int GetWidth() => 0;

        public virtual int GetHeight() => 0;

    }

    public class ImageTexture : Texture2D
    {
        private Image image;

        public static ImageTexture CreateFromImage(Image image) => new() { image = image };

        public override int GetWidth() => image?.GetWidth() ?? 0;

        public override int GetHeight() => image?.GetHeight() ?? 0;
    }

    public class Image : Resource
    {
        private int width;
        private int height;
        private Color[] pixels = System.Array.Empty<Color>();

        public enum Format
        {
            Rgba8 = 5,
        }

        public enum Interpolation
        {
            Nearest = 0,
            Bilinear = 1,
            Cubic = 2,
            Trilinear = 3,
            Lanczos = 4,
        }

        /// <summary>
        /// The useMipmaps and format arguments are ignored here, unlike Godot, which builds mipmaps
        /// when asked.
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
            new() { width = width, height = height, pixels = new Color[width * height] };

        public int GetWidth() => width;

        public int GetHeight() => height;

        /// <summary>
        /// There is no bounds check here, so an x past the row end writes into the next row; Godot
        /// rejects out-of-bounds coordinates.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color GetPixel(int x, int y) => pixels[y * width + x];

        /// <summary>Nearest-neighbour resampling.</summary>
        public void Resize(int newWidth, int newHeight, Interpolation interpolation = Interpolation.Bilinear)
        {
            // The interpolation argument is ignored here, unlike Godot, which resamples with the
            // chosen filter.
            var resized = new Color[newWidth * newHeight];
            for (var y = 0; y < newHeight; y++)
            {
                for (var x = 0; x < newWidth; x++)
                {
                    resized[y * newWidth + x] = pixels[(y * height / newHeight) * width + x * width / newWidth];
                }
            }

            (width, height, pixels) = (newWidth, newHeight, resized);
        }

        public void FlipX()
        {
            for (var y = 0; y < height; y++)
            {
                System.Array.Reverse(pixels, y * width, width);
            }
        }

        public void FlipY()
        {
            for (var y = 0; y < height / 2; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    (pixels[y * width + x], pixels[(height - 1 - y) * width + x]) = (pixels[(height - 1 - y) * width + x], pixels[y * width + x]);
                }
            }
        }

        /// <summary>Records the raster size of the SVG at that scale; draws nothing.</summary>
        public Error LoadSvgFromString(string svg, float scale = 1f)
        {
            float Attribute(string name)
            {
                var match = System.Text.RegularExpressions.Regex.Match(svg, name + "=\"([0-9.]+)");
                return match.Success ? float.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 16f;
            }

            var loaded = CreateEmpty((int)MathF.Ceiling(Attribute("width") * scale), (int)MathF.Ceiling(Attribute("height") * scale), false, Format.Rgba8);
            (width, height, pixels) = (loaded.width, loaded.height, loaded.pixels);
            return Error.Ok;
        }

        /// <summary>Reads the size from the PNG header; the pixels stay blank.</summary>
        public Error LoadPngFromBuffer(byte[] buffer)
        {
            // Any buffer of 24 bytes or more passes here without a PNG signature check, unlike
            // Godot, which fails on data that is not PNG.
            if (buffer.Length < 24)
            {
                return Error.Failed;
            }

            var loaded = CreateEmpty(BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(20)), false, Format.Rgba8);
            (width, height, pixels) = (loaded.width, loaded.height, loaded.pixels);
            return Error.Ok;
        }
    }

    public class StyleBox : Resource
    {
        private readonly float[] contentMargins = { -1, -1, -1, -1 };

        public float ContentMarginLeft { get => contentMargins[0]; set => contentMargins[0] = value; }

        public float ContentMarginTop { get => contentMargins[1]; set => contentMargins[1] = value; }

        public float ContentMarginRight { get => contentMargins[2]; set => contentMargins[2] = value; }

        public float ContentMarginBottom { get => contentMargins[3]; set => contentMargins[3] = value; }

        public void SetContentMargin(Side margin, float offset) => contentMargins[(int)margin] = offset;

        public void SetContentMarginAll(float offset) => System.Array.Fill(contentMargins, offset);
    }

    public class StyleBoxEmpty : StyleBox
    {
    }

    public class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; }

        public Color BorderColor { get; set; }

        public int CornerRadiusTopLeft { get; set; }

        public int CornerRadiusTopRight { get; set; }

        public int CornerRadiusBottomLeft { get; set; }

        public int CornerRadiusBottomRight { get; set; }

        public bool AntiAliasing { get; set; }

        public int BorderWidth { get; private set; }

        public void SetBorderWidthAll(int width) => BorderWidth = width;

        public void SetExpandMarginAll(float size) => ExpandMargin = size;

        public float ExpandMargin { get; private set; }
    }

    public class StyleBoxTexture : StyleBox
    {
        public Texture2D Texture { get; set; }

        public float TextureMargin { get; private set; }

        public float ExpandMargin { get; private set; }

        public void SetTextureMarginAll(float size) => TextureMargin = size;

        public void SetExpandMarginAll(float size) => ExpandMargin = size;
    }

    /// <summary>Metrics only: a line is the font size high, a character half of it wide.</summary>
    public class Font : Resource
    {
        internal static Font Default { get; } = new();

        public Collections.Array<Font> Fallbacks { get; set; } = new();

        public float GetHeight(int fontSize = 16) => fontSize;

        public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16) =>
            new(text.Length * fontSize * 0.5f, fontSize);
    }

    public class FontFile : Font
    {
        public byte[] Data { get; set; } = System.Array.Empty<byte>();
    }

    public class SystemFont : Font
    {
        public string[] FontNames { get; set; } = System.Array.Empty<string>();

        public bool AllowSystemFallback { get; set; }
    }
}
