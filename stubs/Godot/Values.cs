// Godot stand-in: value types (Color, Vector2, Vector2I, Rect2, Mathf, StringName, Variant) with
// Godot's semantics. Not the engine; see Engine.cs.
using System.Globalization;

namespace Godot;

/// <summary>
/// Gives plain C# versions of Godot's value types. Mathf wraps System.MathF and System.Math.
/// Vectors and colours are mutable structs compared field by field. StringName and NodePath wrap
/// strings, with implicit conversions both ways. Variant boxes a value and converts it to the
/// requested type when it is read.
/// </summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => MathF.Min(MathF.Max(value, min), max);
    public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    public static float Abs(float value) => MathF.Abs(value);
    public static float Sin(float value) => MathF.Sin(value);
    public static float Cos(float value) => MathF.Cos(value);
    public static float DegToRad(float degrees) => degrees * Pi / 180f;
    public static int RoundToInt(float value) => (int)MathF.Round(value);
    public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
    public static float Floor(float value) => MathF.Floor(value);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float Dot(Vector2 other) => X * other.X + Y * other.Y;
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Normalized() => Length() == 0 ? this : this / Length();

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float b) => new(a.X * b, a.Y * b);
    public static Vector2 operator *(float a, Vector2 b) => b * a;
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float b) => new(a.X / b, a.Y / b);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    public static Vector2I Zero => new(0, 0);

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height))
    {
    }

    public readonly Vector2 End => Position + Size;

    public readonly bool Encloses(Rect2 other) =>
        other.Position.X >= Position.X && other.Position.Y >= Position.Y
        && other.End.X <= End.X && other.End.Y <= End.Y;

    public readonly bool Intersects(Rect2 other) =>
        Position.X < other.End.X && other.Position.X < End.X
        && Position.Y < other.End.Y && other.Position.Y < End.Y;

    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by * 2, by * 2));

    public readonly bool IsEqualApprox(Rect2 other) =>
        Close(Position.X, other.Position.X) && Close(Position.Y, other.Position.Y)
        && Close(Size.X, other.Size.X) && Close(Size.Y, other.Size.Y);

    private static bool Close(float a, float b) => MathF.Abs(a - b) < 0.00001f * MathF.Max(1, MathF.Abs(a));
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color color, float a) : this(color.R, color.G, color.B, a)
    {
    }

    /// <summary>"#rgb", "rrggbb", "#rrggbbaa": alpha last, as Godot reads HTML colours.</summary>
    public static Color FromHtml(string html)
    {
        var hex = html.TrimStart('#');
        if (hex.Length is 3 or 4)
        {
            hex = string.Concat(hex.Select(digit => new string(digit, 2)));
        }

        if (hex.Length is not (6 or 8))
        {
            throw new ArgumentException($"Invalid HTML color '{html}'.");
        }

        float Channel(int index) => int.Parse(hex.AsSpan(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
        return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
    }

    public readonly string ToHtml(bool withAlpha = true)
    {
        static string Hex(float channel) => ((int)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("x2", CultureInfo.InvariantCulture);
        return Hex(R) + Hex(G) + Hex(B) + (withAlpha ? Hex(A) : string.Empty);
    }

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);

    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1);
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string name;

    public StringName(string name) => this.name = name ?? string.Empty;

    public static implicit operator StringName(string name) => new(name);
    public static implicit operator string(StringName name) => name?.name;
    public static bool operator ==(StringName a, StringName b) => Equals(a, b);
    public static bool operator !=(StringName a, StringName b) => !Equals(a, b);

    public bool Equals(StringName other) => other is not null && other.name == name;
    public override bool Equals(object obj) => obj is StringName other && Equals(other);
    public override int GetHashCode() => name.GetHashCode();
    public override string ToString() => name;
}

public sealed class NodePath(string path)
{
    public static implicit operator NodePath(string path) => new(path);
    public static implicit operator string(NodePath path) => path.ToString();
    public override string ToString() => path;
}

/// <summary>A boxed value, converted to the receiving type on use.</summary>
public readonly struct Variant
{
    public Variant(object value) => Obj = value;

    public object Obj { get; }

    public T As<T>() => Obj is T value ? value : Obj is null ? default : (T)Convert.ChangeType(Obj, typeof(T), CultureInfo.InvariantCulture);

    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(long value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(double value) => new(value);
    public static implicit operator Variant(Color value) => new(value);
    public static implicit operator Variant(Vector2 value) => new(value);
    public static implicit operator Variant(GodotObject value) => new(value);
}
