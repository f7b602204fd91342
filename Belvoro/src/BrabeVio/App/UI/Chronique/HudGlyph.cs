/*
 * Draws small HUD icons as filled Godot canvas shapes, with one shape recipe for each Kind value.
 * The constructor fixes the kind and colour. _Draw reads the control's current Size and switches
 * to a private method for that kind. Most methods place every point as a fraction of width and
 * height, so the same recipe scales with the control. A few glyphs lay translucent white or a
 * theme colour over the shape for inner detail, and the glyph ignores the mouse so input reaches
 * whatever lies beneath it.
 */
using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// A chrome glyph drawn as vector geometry rather than a font icon.
///
/// Every glyph is built from filled shapes and heavyweight rules on purpose: an outlined, hairline
/// drawing turns to noise at 24px, and these icons have to read at a glance, not on a zoom.
/// </summary>
internal sealed partial class HudGlyph : Control
{
    /// <summary>
    /// One value per icon. _Draw has a case for every value and no default, so a new value needs a
    /// matching case there or the control draws nothing.
    /// </summary>
    internal enum Kind
    {
        Person,
        SpellBook,
        Bag,
        Map,
        Quest,
        Friends,
        Bank,
        Guild,
        Coliseum,
        Title,
        Achievement,
        Almanax,
        Spouse,
        Shop,
        Mount,
        Alignment,
        Job,
        GripDots,
        PagerUp,
        PagerDown,
        SendArrow,
        Eye,
        Plus,
        Minus,
        Check,
        Recall,
        Encyclopedia,
        Anvil,
        Reset,
    }

    /// <summary>
    /// Set only in the constructor and never reassigned, so showing a different icon or colour
    /// means making a new HudGlyph.
    /// </summary>
    private readonly Kind _kind;
    private readonly Color _color;

    public HudGlyph(Kind kind, Color color)
    {
        _kind = kind;
        _color = color;
        // Ignore lets clicks and hover fall through to the parent control, so a glyph placed on a
        // button doesn't swallow the button's input.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // Size is read on every draw, so each recipe is laid out in the control's current pixel
        // box. On a non-square box most shapes stretch, because x positions use w and y positions
        // use h.
        var size = Size;
        float w = size.X;
        float h = size.Y;

        switch (_kind)
        {
            case Kind.Person: DrawPerson(w, h); break;
            case Kind.SpellBook: DrawSpellBook(w, h); break;
            case Kind.Bag: DrawBag(w, h); break;
            case Kind.Map: DrawMap(w, h); break;
            case Kind.Quest: DrawQuest(w, h); break;
            case Kind.Friends: DrawFriends(w, h); break;
            case Kind.Bank: DrawBank(w, h); break;
            case Kind.Guild: DrawGuild(w, h); break;
            case Kind.Coliseum: DrawColiseum(w, h); break;
            case Kind.Title: DrawTitle(w, h); break;
            case Kind.Encyclopedia: DrawEncyclopedia(w, h); break;
            case Kind.Achievement: DrawAchievement(w, h); break;
            case Kind.Almanax: DrawAlmanax(w, h); break;
            case Kind.Spouse: DrawSpouse(w, h); break;
            case Kind.Shop: DrawShop(w, h); break;
            case Kind.Mount: DrawMount(w, h); break;
            case Kind.Alignment: DrawAlignment(w, h); break;
            case Kind.Job: DrawJob(w, h); break;
            case Kind.GripDots: DrawGripDots(w, h); break;
            case Kind.PagerUp: DrawTriangle(w, h, true); break;
            case Kind.PagerDown: DrawTriangle(w, h, false); break;
            case Kind.SendArrow: DrawSendArrow(w, h); break;
            case Kind.Eye: DrawEye(w, h); break;
            case Kind.Plus: DrawPlus(w, h); break;
            case Kind.Minus: DrawMinus(w, h); break;
            case Kind.Check: DrawCheck(w, h); break;
            case Kind.Recall: DrawRecall(w, h); break;
            case Kind.Anvil: DrawAnvil(w, h); break;
            case Kind.Reset: DrawReset(w, h); break;
        }
    }

    /// <summary>
    /// A stylised anvil for the job-level-up action: a flat top, a waist pinching to the face and
    /// base below it. Filled shapes only, so it holds its weight at 24px.
    /// </summary>
    private void DrawAnvil(float w, float h)
    {
        float topLeft = w * 0.08f;
        float topRight = w * 0.92f;
        float topTop = h * 0.28f;
        float topBottom = h * 0.52f;

        // The plate spans 8%–92% of the width. Right of 0.42w it keeps full depth down to 0.52h;
        // to the left a diagonal cuts it up to 0.42h, giving the thinner horn. The points must
        // trace a simple outline for Godot to triangulate it.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(topLeft, topTop),
                new Vector2(topRight, topTop),
                new Vector2(topRight, topBottom),
                new Vector2(w * 0.42f, topBottom),
                new Vector2(w * 0.30f, h * 0.42f),
                new Vector2(topLeft, h * 0.42f),
            },
            _color);

        // the waist over the foot, and the foot itself
        DrawRect(new Rect2(w * 0.48f, topBottom, w * 0.18f, h * 0.20f), _color);
        // The foot starts at 0.72h, exactly where the waist (0.52h + 0.20h) ends, so the two
        // blocks meet without a gap. At 24px the foot is about 12.5 by 2.4 px.
        DrawRect(new Rect2(w * 0.30f, h * 0.72f, w * 0.52f, h * 0.10f), _color);
    }

    /// <summary>A near-full circular arrow — the classic reset glyph.</summary>
    private void DrawReset(float w, float h)
    {
        // The arc sweeps 290° in 24 segments and leaves a 70° gap between 230° and 300° (that is,
        // -60°), beside the arrowhead.
        var centre = new Vector2(w / 2f, h / 2f);
        float radius = Mathf.Min(w, h) * 0.34f;
        // At 24px the radius is 8.16 and the stroke 3.12. The 1.5 px floor only takes over below
        // about 11.5px, where 0.13 of the side falls under 1.5.
        float thickness = Mathf.Max(1.5f, Mathf.Min(w, h) * 0.13f);

        // arc from -60° round to 230°
        DrawArc(
            centre,
            radius,
            Mathf.DegToRad(-60f),
            Mathf.DegToRad(230f),
            24,
            _color,
            thickness);

        // arrowhead at the arc's lead end
        float lead = Mathf.DegToRad(-60f);
        // tangent is the unit direction of increasing angle at the arc's start point, and outward
        // is the unit radius there. Both come from the same angle as the arc start, so the head
        // sits on the stroke's end.
        var tangent = new Vector2(-Mathf.Sin(lead), Mathf.Cos(lead));
        var outward = new Vector2(Mathf.Cos(lead), Mathf.Sin(lead));
        var tip = centre + (outward * radius);
        // The triangle's apex lies 0.6*head ahead along the tangent and its base 0.3*head behind,
        // spanning ±0.5*head across the stroke. At 24px head is about 5.06, so the head is about 5
        // px wide against a 3.12 px stroke.
        float head = radius * 0.62f;
        DrawColoredPolygon(
            new[]
            {
                tip + (tangent * head * 0.6f),
                tip - (outward * head * 0.5f) - (tangent * head * 0.3f),
                tip + (outward * head * 0.5f) - (tangent * head * 0.3f),
            },
            _color);
    }

    /// <summary>
    /// A head disc sits over a pentagon torso that peaks at 0.5h and slopes to 0.62h at 0.2w and
    /// 0.8w. The head's bottom at 0.47h (0.28 + 0.19) leaves a small gap above the torso peak.
    /// </summary>
    private void DrawPerson(float w, float h)
    {
        float headRadius = h * 0.19f;
        DrawCircle(new Vector2(w / 2f, h * 0.28f), headRadius, _color);
        float torsoTop = h * 0.5f;
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.2f, h * 0.95f),
                new Vector2(w * 0.2f, torsoTop + (h * 0.12f)),
                new Vector2(w / 2f, torsoTop),
                new Vector2(w * 0.8f, torsoTop + (h * 0.12f)),
                new Vector2(w * 0.8f, h * 0.95f),
            },
            _color);
    }

    private void DrawSpellBook(float w, float h)
    {
        var bookRect = new Rect2(w * 0.16f, h * 0.14f, w * 0.68f, h * 0.72f);
        DrawRect(bookRect, _color);
        // A translucent white band over the middle 16% of the book (42%–58% of its width) lightens
        // the colour beneath it rather than cutting through, marking the spine.
        DrawRect(new Rect2(bookRect.Position.X + (bookRect.Size.X * 0.42f), bookRect.Position.Y,
            bookRect.Size.X * 0.16f, bookRect.Size.Y), new Color(1f, 1f, 1f, 0.55f));
    }

    private void DrawBag(float w, float h)
    {
        // With Godot's y axis pointing down, angles π to 2π trace the upper half, so the handle
        // arches above 0.34h. Its ends, at 0.32w and 0.68w, land on the body's top edge, which
        // spans 0.2w–0.8w.
        DrawArc(
            new Vector2(w / 2f, h * 0.34f),
            w * 0.18f,
            Mathf.Pi,
            Mathf.Pi * 2f,
            16,
            _color,
            h * 0.06f);
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.2f, h * 0.34f),
                new Vector2(w * 0.8f, h * 0.34f),
                new Vector2(w * 0.9f, h * 0.92f),
                new Vector2(w * 0.1f, h * 0.92f),
            },
            _color);
    }

    private void DrawMap(float w, float h)
    {
        var map = new Rect2(w * 0.14f, h * 0.2f, w * 0.72f, h * 0.6f);
        DrawRect(map, _color);
        // Two translucent fold lines split the sheet at 0.38w and 0.62w and run its full height,
        // from map.Position.Y to map.End.Y.
        DrawLine(
            new Vector2(w * 0.38f, map.Position.Y),
            new Vector2(w * 0.38f, map.End.Y),
            new Color(1f, 1f, 1f, 0.5f),
            h * 0.05f);
        DrawLine(
            new Vector2(w * 0.62f, map.Position.Y),
            new Vector2(w * 0.62f, map.End.Y),
            new Color(1f, 1f, 1f, 0.5f),
            h * 0.05f);
    }

    private void DrawQuest(float w, float h)
    {
        DrawRect(new Rect2(w * 0.22f, h * 0.14f, w * 0.56f, h * 0.72f), _color);
        // The same rectangle's top 0.14h gets a translucent white overlay as a header band.
        DrawRect(new Rect2(w * 0.22f, h * 0.14f, w * 0.56f, h * 0.14f),
            new Color(1f, 1f, 1f, 0.45f));
    }

    private void DrawFriends(float w, float h)
    {
        // Two figures stand side by side. The right one sits higher with a slightly larger head,
        // and the bodies overlap between 0.5w and 0.54w, which reads as one shape because both use
        // _color.
        DrawCircle(new Vector2(w * 0.34f, h * 0.36f), h * 0.15f, _color);
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.14f, h * 0.92f),
                new Vector2(w * 0.2f, h * 0.55f),
                new Vector2(w * 0.48f, h * 0.55f),
                new Vector2(w * 0.54f, h * 0.92f),
            },
            _color);
        DrawCircle(new Vector2(w * 0.68f, h * 0.32f), h * 0.16f, _color);
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.5f, h * 0.92f),
                new Vector2(w * 0.56f, h * 0.5f),
                new Vector2(w * 0.86f, h * 0.5f),
                new Vector2(w * 0.92f, h * 0.92f),
            },
            _color);
    }

    private void DrawBank(float w, float h)
    {
        var centre = new Vector2(w / 2f, h / 2f);
        // Three concentric discs are painted in order, each over the last: an outer disc at 0.40
        // of the shorter side, a near-white ring to 0.28, and a core at 0.13. At 24px the radii
        // are 9.6, 6.72 and 3.12.
        float outer = Mathf.Min(w, h) * 0.40f;
        DrawCircle(centre, outer, _color);
        DrawCircle(centre, Mathf.Min(w, h) * 0.28f, new Color(1f, 1f, 1f, 0.85f));
        DrawCircle(centre, Mathf.Min(w, h) * 0.13f, _color);
    }

    private void DrawGuild(float w, float h)
    {
        DrawRect(new Rect2(w * 0.2f, h * 0.1f, w * 0.1f, h * 0.82f), _color);
        // The pennant's lower edge dips to a notch at (0.58w, 0.46h) between its two 0.6h corners.
        // The pole rectangle ends at 0.3w, exactly where the flag begins.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.3f, h * 0.12f),
                new Vector2(w * 0.86f, h * 0.12f),
                new Vector2(w * 0.86f, h * 0.6f),
                new Vector2(w * 0.58f, h * 0.46f),
                new Vector2(w * 0.3f, h * 0.6f),
            },
            _color);
    }

    private void DrawColiseum(float w, float h)
    {
        // Two strokes 0.12h thick cross corner to corner. A diamond from 0.16h to 0.4h, drawn
        // after them, sits between the upper arms.
        DrawLine(new Vector2(w * 0.2f, h * 0.2f), new Vector2(w * 0.8f, h * 0.8f), _color, h * 0.12f);
        DrawLine(new Vector2(w * 0.8f, h * 0.2f), new Vector2(w * 0.2f, h * 0.8f), _color, h * 0.12f);
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.5f, h * 0.16f),
                new Vector2(w * 0.62f, h * 0.28f),
                new Vector2(w * 0.5f, h * 0.4f),
                new Vector2(w * 0.38f, h * 0.28f),
            },
            _color);
    }

    private void DrawTitle(float w, float h)
    {
        // Crown outline with three peaks (0.34h, 0.28h, 0.34h) separated by dips to 0.52h. It
        // closes along 0.72h, where the band below begins.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.16f, h * 0.72f),
                new Vector2(w * 0.16f, h * 0.34f),
                new Vector2(w * 0.33f, h * 0.52f),
                new Vector2(w * 0.5f, h * 0.28f),
                new Vector2(w * 0.67f, h * 0.52f),
                new Vector2(w * 0.84f, h * 0.34f),
                new Vector2(w * 0.84f, h * 0.72f),
            },
            _color);
        DrawRect(new Rect2(w * 0.16f, h * 0.72f, w * 0.68f, h * 0.12f), _color);
    }

    private void DrawEncyclopedia(float w, float h)
    {
        DrawRect(new Rect2(w * 0.14f, h * 0.24f, w * 0.34f, h * 0.52f), _color);
        DrawRect(new Rect2(w * 0.52f, h * 0.24f, w * 0.34f, h * 0.52f), _color);
        // The spine strip fills the 0.04w gap between the two pages and reaches 0.06h beyond them
        // at the top and bottom.
        DrawRect(new Rect2(w * 0.48f, h * 0.18f, w * 0.04f, h * 0.64f),
            new Color(1f, 1f, 1f, 0.45f));
    }

    private void DrawAchievement(float w, float h)
    {
        var centre = new Vector2(w / 2f, h * 0.5f);
        float outer = Mathf.Min(w, h) * 0.42f;
        float inner = outer * 0.42f;
        const int Points = 5;
        var star = new Vector2[Points * 2];
        for (int index = 0; index < Points * 2; index++)
        {
            // Ten vertices alternate between the outer and inner radius in 36° steps starting from
            // -90°, which points straight up since y points down, giving a five-point star. At
            // 24px the outer radius is 10.08 and the inner 4.23.
            float angle = (-Mathf.Pi / 2f) + (index * Mathf.Pi / Points);
            float radius = index % 2 == 0 ? outer : inner;
            star[index] = centre + (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
        }

        DrawColoredPolygon(star, _color);
    }

    private void DrawAlmanax(float w, float h)
    {
        var book = new Rect2(w * 0.16f, h * 0.2f, w * 0.68f, h * 0.64f);
        DrawRect(book, _color);
        // The top 24% of the page is lightened as a header. Two rings from 0.12h to 0.28h straddle
        // the page's top edge at 0.2h.
        DrawRect(new Rect2(book.Position.X, book.Position.Y, book.Size.X, book.Size.Y * 0.24f),
            new Color(1f, 1f, 1f, 0.55f));
        DrawRect(new Rect2(w * 0.30f, h * 0.12f, w * 0.06f, h * 0.16f), _color);
        DrawRect(new Rect2(w * 0.64f, h * 0.12f, w * 0.06f, h * 0.16f), _color);
    }

    private void DrawSpouse(float w, float h)
    {
        DrawCircle(new Vector2(w * 0.36f, h * 0.36f), h * 0.20f, _color);
        DrawCircle(new Vector2(w * 0.64f, h * 0.36f), h * 0.20f, _color);
        // Two overlapping discs form the heart's lobes and the triangle forms its point. The
        // triangle's top edge at 0.46h runs across both discs, which reach down to 0.56h.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.17f, h * 0.46f),
                new Vector2(w * 0.83f, h * 0.46f),
                new Vector2(w * 0.50f, h * 0.90f),
            },
            _color);
    }

    private void DrawShop(float w, float h)
    {
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.14f, h * 0.14f),
                new Vector2(w * 0.55f, h * 0.14f),
                new Vector2(w * 0.86f, h * 0.45f),
                new Vector2(w * 0.45f, h * 0.86f),
                new Vector2(w * 0.14f, h * 0.55f),
            },
            _color);
        // A near-white dot near the tag's square corner marks its hole; the tag's point lies at
        // the opposite corner.
        DrawCircle(new Vector2(w * 0.32f, h * 0.32f), h * 0.09f,
            new Color(1f, 1f, 1f, 0.85f));
    }

    private void DrawMount(float w, float h)
    {
        var centre = new Vector2(w / 2f, h * 0.52f);
        // The arc runs from 0.75π to 2.25π (135° round to 405°), so its 90° gap falls at the
        // bottom. On a square box its ends land near 0.26w and 0.74w at about 0.76h, just inside
        // the tops of the two legs.
        DrawArc(
            centre,
            Mathf.Min(w, h) * 0.34f,
            Mathf.Pi * 0.75f,
            Mathf.Pi * 2.25f,
            24,
            _color,
            h * 0.12f);
        DrawRect(new Rect2(w * 0.2f, h * 0.72f, w * 0.1f, h * 0.14f), _color);
        DrawRect(new Rect2(w * 0.7f, h * 0.72f, w * 0.1f, h * 0.14f), _color);
    }

    private void DrawAlignment(float w, float h)
    {
        DrawRect(new Rect2(w * 0.47f, h * 0.16f, w * 0.06f, h * 0.68f), _color);
        DrawLine(new Vector2(w * 0.2f, h * 0.3f), new Vector2(w * 0.8f, h * 0.3f), _color,
            h * 0.06f);
        // Angles 0 to π run through the lower half with y pointing down, so each pan hangs as a
        // bowl below one end of the beam.
        DrawArc(new Vector2(w * 0.2f, h * 0.3f), w * 0.16f, 0f, Mathf.Pi, 12, _color,
            h * 0.06f);
        DrawArc(new Vector2(w * 0.8f, h * 0.3f), w * 0.16f, 0f, Mathf.Pi, 12, _color,
            h * 0.06f);
        DrawRect(new Rect2(w * 0.32f, h * 0.78f, w * 0.36f, h * 0.08f), _color);
    }

    private void DrawJob(float w, float h)
    {
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.16f, h * 0.24f),
                new Vector2(w * 0.50f, h * 0.24f),
                new Vector2(w * 0.50f, h * 0.42f),
                new Vector2(w * 0.16f, h * 0.42f),
            },
            _color);
        // The handle quad starts at 0.36h, inside the head's 0.24h–0.42h span, so the two shapes
        // join. It slants right toward 0.7w at its foot.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.42f, h * 0.36f),
                new Vector2(w * 0.56f, h * 0.36f),
                new Vector2(w * 0.70f, h * 0.86f),
                new Vector2(w * 0.5f, h * 0.9f),
            },
            _color);
    }

    /// <summary>Six-dot grip — the universal "drag me" affordance on a strip handle.</summary>
    private void DrawGripDots(float w, float h)
    {
        float radius = Mathf.Min(w, h) * 0.14f;
        for (int column = 0; column < 2; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                // Columns sit at 0.32w and 0.68w and rows at 0.2h, 0.5h and 0.8h. The radius comes
                // from the shorter side so the dots stay round; at 24px it is 3.36.
                float x = w * (0.32f + (column * 0.36f));
                float y = h * (0.2f + (row * 0.3f));
                DrawCircle(new Vector2(x, y), radius, _color);
            }
        }
    }

    /// <summary>Filled pager triangle, pointing up or down.</summary>
    private void DrawTriangle(float w, float h, bool up)
    {
        if (up)
        {
            // Both directions use the same 0.15–0.85 width and 0.2–0.8 height, so the up and down
            // pagers are exact mirrors.
            DrawColoredPolygon(
                new[]
                {
                    new Vector2(w / 2f, h * 0.2f),
                    new Vector2(w * 0.85f, h * 0.8f),
                    new Vector2(w * 0.15f, h * 0.8f),
                },
                _color);
            return;
        }

        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.15f, h * 0.2f),
                new Vector2(w * 0.85f, h * 0.2f),
                new Vector2(w / 2f, h * 0.8f),
            },
            _color);
    }

    /// <summary>Send arrow pointing right.</summary>
    private void DrawSendArrow(float w, float h)
    {
        // The apex sits at 0.80w on the vertical centre line, and the base lies along 0.28w.
        DrawColoredPolygon(
            new[]
            {
                new Vector2(w * 0.28f, h * 0.22f),
                new Vector2(w * 0.80f, h * 0.5f),
                new Vector2(w * 0.28f, h * 0.78f),
            },
            _color);
    }

    /// <summary>An eye: a filled ellipse with a pupil in the surface colour.</summary>
    private void DrawEye(float w, float h)
    {
        var centre = new Vector2(w / 2f, h / 2f);
        const int Segments = 24;
        var outline = new Vector2[Segments];
        for (int index = 0; index < Segments; index++)
        {
            float angle = index * Mathf.Tau / Segments;
            // The radii 7 and 4.5 are fixed pixel values, not fractions of w or h, so the eye is
            // always 14 by 9 px, centred in the box, whatever the control's size.
            outline[index] = centre + new Vector2(Mathf.Cos(angle) * 7f, Mathf.Sin(angle) * 4.5f);
        }

        DrawColoredPolygon(outline, _color);
        // The pupil radius is also a fixed 2 px, and its colour comes from ChroniqueTheme.Surface2
        // rather than _color.
        DrawCircle(centre, 2f, ChroniqueTheme.Surface2);
    }

    /// <summary>Check mark.</summary>
    private void DrawCheck(float w, float h)
    {
        // Both strokes share the joint (0.42w, 0.78h), so the mark has no break. The thickness
        // floors at 1.5 px and comes to 3.84 px at 24px.
        float thickness = Mathf.Max(1.5f, Mathf.Min(w, h) * 0.16f);
        DrawLine(new Vector2(w * 0.2f, h * 0.55f), new Vector2(w * 0.42f, h * 0.78f), _color,
            thickness);
        DrawLine(new Vector2(w * 0.42f, h * 0.78f), new Vector2(w * 0.82f, h * 0.25f), _color,
            thickness);
    }

    /// <summary>Plus sign.</summary>
    private void DrawPlus(float w, float h)
    {
        float arm = Mathf.Min(w, h) * 0.16f;
        // Bar thickness comes from the shorter side, so both arms match on a non-square box, while
        // their lengths (52% of w or h) follow each axis. Subtracting half the arm centres each
        // bar on 0.5.
        DrawRect(new Rect2(w * 0.5f - (arm / 2f), h * 0.24f, arm, h * 0.52f), _color);
        DrawRect(new Rect2(w * 0.24f, h * 0.5f - (arm / 2f), w * 0.52f, arm), _color);
    }

    /// <summary>Minus sign.</summary>
    private void DrawMinus(float w, float h)
    {
        float arm = Mathf.Min(w, h) * 0.16f;
        // The same bar as Plus's horizontal arm, so the two line up when shown together.
        DrawRect(new Rect2(w * 0.24f, h * 0.5f - (arm / 2f), w * 0.52f, arm), _color);
    }

    /// <summary>Recall mark — four arrows converging on the centre.</summary>
    private void DrawRecall(float w, float h)
    {
        var centre = new Vector2(w / 2f, h / 2f);
        float arm = Mathf.Min(w, h);
        float line = Mathf.Max(1.5f, arm * 0.11f);
        // Along each diagonal, from the outside in, a line stub runs from 0.46 to 0.28 of the
        // shorter side. A triangle then has its base at 0.28 and its apex at 0.12, so every arrow
        // points at the centre.
        foreach (var direction in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1) })
        {
            var normal = direction.Normalized();
            var cornerStub = centre + (normal * arm * 0.46f);
            var join = centre + (normal * arm * 0.28f);
            var vertex = centre + (normal * arm * 0.12f);
            DrawLine(cornerStub, join, _color, line);

            // sideways is the normal turned 90°, giving a base 0.20 of the shorter side wide. At
            // 24px the stub runs from 11.04 to 6.72 px from the centre, the apex sits at 2.88 px,
            // the base half-width is 2.4 and the line is 2.64 px.
            var sideways = new Vector2(-normal.Y, normal.X) * arm * 0.10f;
            DrawColoredPolygon(new[] { vertex, join + sideways, join - sideways }, _color);
        }
    }
}
