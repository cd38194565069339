using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Interactive top-down render of an Index controller. Every part of the
/// shape is its own hit target: press shading, hover fill and outline all
/// hang off the same geometry.
///
/// Shapes are given in grid units and scaled by <see cref="Scale"/>; the
/// template is 497.6 grid units wide. With user-right set, the visual is
/// mirrored: grid x = 497.6 - x.
/// </summary>
[UxmlElement]
public sealed partial class IndexControllerView : VisualElement
{
    /// <summary>Grid units to logical px.</summary>
    public const float Scale = 0.3863716f;

    /// <summary>Ellipse polyline resolution.</summary>
    private const int EllipseSegments = 64;

    private enum Part
    {
        None,
        Stick,
        ButtonA,
        ButtonB,
        System,
        Pad,
        Trigger,
        Grip,
    }

    private static readonly Color LineColor = new Color32(0x37, 0x41, 0x51, 0xFF);
    private static readonly Color ThickLineColor = new Color32(0x6B, 0x72, 0x80, 0xFF);
    private static readonly Color HoverLineColor = new Color32(0x33, 0x66, 0xCC, 0xFF);
    private static readonly Color PartFill = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
    private static readonly Color PartHoverFill = new Color32(0xDB, 0xEA, 0xFE, 0xFF);
    private static readonly Color PartDownFill = new Color32(0x93, 0xC5, 0xFD, 0xFF);

    /// <summary>Whether the template is mirrored for the other hand.</summary>
    private bool userRight;

    [UxmlAttribute("user-right")]
    public bool UserRight
    {
        get => userRight;
        set
        {
            if (value == userRight)
            {
                return;
            }
            userRight = value;
            // Skipping equal values avoids needless repaints from repeated attribute sets.
            MarkDirtyRepaint();
        }
    }

    /// <summary>Button-state bit toggled by a user press, and whether it is
    /// now down.</summary>
    public event Action<uint, bool> ButtonChanged;

    /// <summary>Stick deflection while the stick is held: clamped to unit
    /// length. Snaps to zero on release. Reports on user input only.</summary>
    public event Action<Vector2> TrackpadMoved;

    public IndexControllerView()
    {
        AddToClassList("index-controller");
        // 497.6 × 0.3863716 ≈ 192.3 px. The height is fixed at 440 and not scaled.
        style.width = 497.6f * Scale;
        style.height = 440f;

        generateVisualContent += Draw;

        RegisterCallback<PointerDownEvent>(OnDown);
        RegisterCallback<PointerMoveEvent>(OnMove);
        RegisterCallback<PointerUpEvent>(OnUp);
        RegisterCallback<PointerLeaveEvent>(_ => SetHover(Part.None));
        // Losing capture, for example to another element, must not leave a part held.
        RegisterCallback<PointerCaptureOutEvent>(_ => ReleaseActive());
    }

    private uint localDown;
    private uint shownDown;
    private Part hover = Part.None;

    private Part active = Part.None;
    private Vector2 localStick;
    private Vector2 sentStick;

    /// <summary>
    /// While the user drags the stick, the drag position is drawn rather than the host's echo, so
    /// the cap follows the pointer without lag.
    /// </summary>
    private Vector2 ShownStick => active == Part.Stick ? localStick : sentStick;

    /// <summary>The host's echoed state: button bits plus its stick
    /// coordinates, which are only shown while bit 64 is set.</summary>
    public void Refresh(uint sent, Vector2 stick)
    {
        // Bits the user is holding stay lit even before the host echoes them, so a press never
        // flickers off while waiting for the host.
        var down = localDown | sent;
        // A stick position echoed without bit 64 is treated as centered, so the drawn cap rests at
        // zero unless the host reports the stick as touched.
        var shown = (sent & BridgeCore.ButtonTrackpadTouch) != 0 ? stick : Vector2.zero;
        if (down != shownDown || shown != sentStick)
        {
            shownDown = down;
            sentStick = shown;
            MarkDirtyRepaint();
        }
    }

    /// <summary>Drop every user-held button and recenter the stick.</summary>
    public void ReleaseAll()
    {
        // This list must hold every non-zero bit from BitOf; a new part whose bit is missing here
        // would stay held after ReleaseAll.
        foreach (uint b in new uint[]
        {
            BridgeCore.ButtonMenu, BridgeCore.ButtonA, BridgeCore.ButtonSystem, BridgeCore.ButtonTrigger,
            BridgeCore.ButtonGrip, BridgeCore.ButtonTrackpadTouch, BridgeCore.ButtonPadTouch,
        })
        {
            SetDown(b, false);
        }
        active = Part.None;
        localStick = Vector2.zero;
    }

    /// <summary>Grid units to local px: X mirrors when user-right is set.</summary>
    private Vector2 Px(float x, float y) => new Vector2((userRight ? 497.6f - x : x) * Scale, y * Scale);

    private Vector2 Px(Vector2 g) => Px(g.x, g.y);

    private Vector2 ToGrid(Vector2 local)
    {
        float x = local.x / Scale;
        float y = local.y / Scale;
        return new Vector2(userRight ? 497.6f - x : x, y);
    }

    /// <summary>Unit deflection to a grid-space offset through the stick
    /// plane's basis.</summary>
    private Vector2 StickOffset(Vector2 stick)
    {
        // Full deflection moves the cap 21.81 grid units. Y is negated because screen y grows
        // downward, and x flips for the mirrored hand. Stick (1, 0) on the left hand gives bx =
        // 21.81, by = 0.
        float bx = (userRight ? -stick.x : stick.x) * 21.81f;
        float by = -stick.y * 21.81f;
        var m = IndexControllerShapes.Plane;
        return new Vector2(m[0] * bx + m[1] * by, m[2] * bx + m[3] * by);
    }

    /// <summary>Grid-space offset back to a stick vector (inverse of
    /// StickOffset).</summary>
    private Vector2 StickFromOffset(Vector2 o)
    {
        var m = IndexControllerShapes.Plane;
        float det = m[0] * m[3] - m[1] * m[2];
        float bx = (m[3] * o.x - m[1] * o.y) / det;
        float by = (-m[2] * o.x + m[0] * o.y) / det;
        // Undoes the axis negations and the 21.81 scale from StickOffset.
        var stick = new Vector2(bx, -by) / 21.81f;
        if (userRight)
        {
            stick.x = -stick.x;
        }
        // A drag past the rim pins at full deflection. An offset of 43.62 along the x basis gives
        // length 2, clamped to 1.
        return Vector2.ClampMagnitude(stick, 1f);
    }

    private Part HitTest(Vector2 g)
    {
        // Earlier parts win where they overlap: the stick cap over its base,
        // the face buttons over the trackpad.
        var cap = IndexControllerShapes.StickCap;
        // The cap is tested at its drawn, deflected position, so a click lands on what the user
        // sees.
        var off = StickOffset(ShownStick);
        if (InEllipse(g, cap, off) ||
            InEllipse(g, IndexControllerShapes.StickBase, Vector2.zero))
        {
            return Part.Stick;
        }
        // Both the top face and the depth-shifted lower ellipse count, so clicking the button's
        // side wall also hits it.
        if (InEllipse(g, IndexControllerShapes.ButtonB, Vector2.zero) ||
            InEllipse(g, IndexControllerShapes.ButtonB, IndexControllerShapes.ButtonBDepth))
        {
            return Part.ButtonB;
        }
        if (InEllipse(g, IndexControllerShapes.ButtonA, Vector2.zero) ||
            InEllipse(g, IndexControllerShapes.ButtonA, IndexControllerShapes.ButtonADepth))
        {
            return Part.ButtonA;
        }
        if (InEllipse(g, IndexControllerShapes.SystemButton, Vector2.zero))
        {
            return Part.System;
        }
        if (InPolygon(g, IndexControllerShapes.Trackpad))
        {
            return Part.Pad;
        }
        if (InPolygon(g, IndexControllerShapes.Trigger))
        {
            return Part.Trigger;
        }
        if (InPolygon(g, IndexControllerShapes.Grip))
        {
            return Part.Grip;
        }
        return Part.None;
    }

    private static uint BitOf(Part part) => part switch
    {
        Part.Stick => BridgeCore.ButtonTrackpadTouch,
        Part.ButtonA => BridgeCore.ButtonA,
        Part.ButtonB => BridgeCore.ButtonMenu,
        Part.Pad => BridgeCore.ButtonPadTouch,
        Part.System => BridgeCore.ButtonSystem,
        Part.Trigger => BridgeCore.ButtonTrigger,
        Part.Grip => BridgeCore.ButtonGrip,
        _ => 0u,
    };

    private void OnDown(PointerDownEvent ev)
    {
        if (ev.button != (int)MouseButton.LeftMouse)
        {
            return;
        }
        var part = HitTest(ToGrid(ev.localPosition));
        if (part == Part.None)
        {
            return;
        }
        // Capture keeps move and up events coming after the pointer leaves the element, so a drag
        // can move past the outline.
        this.CapturePointer(ev.pointerId);
        active = part;
        if (part == Part.Stick)
        {
            // The deflection is reported before the press bit, so listeners see the position
            // before the stick click.
            MoveStick(ev.localPosition);
        }
        SetDown(BitOf(part), true);
        ev.StopPropagation();
    }

    private void OnMove(PointerMoveEvent ev)
    {
        // Hover is frozen during a captured drag, so the pressed part keeps its highlight.
        if (this.HasPointerCapture(ev.pointerId))
        {
            if (active == Part.Stick)
            {
                MoveStick(ev.localPosition);
            }
            return;
        }
        SetHover(HitTest(ToGrid(ev.localPosition)));
    }

    private void OnUp(PointerUpEvent ev)
    {
        if (ev.button != (int)MouseButton.LeftMouse)
        {
            return;
        }
        if (this.HasPointerCapture(ev.pointerId))
        {
            this.ReleasePointer(ev.pointerId);
        }
        // runs even if the capture was already broken: a press whose release
        // was dropped would leave the button stuck and the stick deflected
        ReleaseActive();
        SetHover(HitTest(ToGrid(ev.localPosition)));
        ev.StopPropagation();
    }

    /// <summary>Releases the active part: recenters the stick and clears its
    /// press bit. Idempotent.</summary>
    private void ReleaseActive()
    {
        if (active == Part.None)
        {
            return;
        }
        var released = active;
        // Cleared before any event fires, so a handler that calls back into ReleaseActive returns
        // early.
        active = Part.None;
        if (released == Part.Stick)
        {
            localStick = Vector2.zero;
            TrackpadMoved?.Invoke(localStick);
        }
        SetDown(BitOf(released), false);
        MarkDirtyRepaint();
    }

    /// <summary>Pointer position to stick deflection, inverted from
    /// StickOffset.</summary>
    private void MoveStick(Vector2 local)
    {
        var cap = IndexControllerShapes.StickCap;
        var g = ToGrid(local);
        localStick = StickFromOffset(g - new Vector2(cap[0], cap[1]));
        TrackpadMoved?.Invoke(localStick);
        MarkDirtyRepaint();
    }

    private void SetHover(Part part)
    {
        if (part == hover)
        {
            return;
        }
        hover = part;
        MarkDirtyRepaint();
    }

    private void SetDown(uint bit, bool down)
    {
        // Part.None maps to 0 and is ignored here.
        if (bit == 0)
        {
            return;
        }
        uint next = down ? localDown | bit : localDown & ~bit;
        // A repeated press or release raises no event, so listeners only see real transitions.
        if (next == localDown)
        {
            return;
        }
        localDown = next;
        ButtonChanged?.Invoke(bit, down);
        // Only presses update the shown bits right away; a released bit stays lit until the next
        // Refresh recomputes it from localDown and the host bits.
        if (down)
        {
            shownDown |= bit;
            MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// The active part counts as down even if the host has not reported it.
    /// </summary>
    private bool IsDown(Part part) => (shownDown & BitOf(part)) != 0 || active == part;

    private Color FillOf(Part part) =>
        IsDown(part) ? PartDownFill : hover == part ? PartHoverFill : PartFill;

    /// <summary>Hover recolors rather than re-weights so the outline never
    /// reflows.</summary>
    private Color LineOf(Part part) => IsDown(part) || hover == part ? HoverLineColor : ThickLineColor;

    private void Draw(MeshGenerationContext context)
    {
        if (contentRect.width <= 0 || contentRect.height <= 0)
        {
            return;
        }

        var p = context.painter2D;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;

        // The grip is filled only when highlighted; otherwise it stays unfilled.
        if (hover == Part.Grip || IsDown(Part.Grip))
        {
            Polygon(p, IndexControllerShapes.Grip, true);
            p.fillColor = FillOf(Part.Grip);
            p.Fill();
        }

        // Fills go first so the outline strokes drawn next lie on top of them.
        Polygon(p, IndexControllerShapes.Trigger, true);
        p.fillColor = FillOf(Part.Trigger);
        p.Fill();
        Polygon(p, IndexControllerShapes.Trackpad, true);
        p.fillColor = FillOf(Part.Pad);
        p.Fill();

        // outline strokes: the wide ones in the heavier color
        var widths = IndexControllerShapes.StrokeWidths;
        var strokes = IndexControllerShapes.Strokes;
        for (int i = 0; i < strokes.Length; i++)
        {
            // Strokes 5.4 units or wider get the heavier color.
            p.strokeColor = widths[i] >= 5.4f ? ThickLineColor : LineColor;
            p.lineWidth = widths[i] * Scale;
            Polygon(p, strokes[i], false);
            p.Stroke();
        }

        // The trigger outline is stroked again after the shared strokes, so its hover or press
        // color sits above them.
        p.lineWidth = 5.4f * Scale;
        p.strokeColor = LineOf(Part.Trigger);
        Polygon(p, IndexControllerShapes.Trigger, true);
        p.Stroke();

        DrawStick(p);
        DrawButton(p, IndexControllerShapes.ButtonA, IndexControllerShapes.ButtonADepth,
            IndexControllerShapes.ButtonASides, FillOf(Part.ButtonA), LineOf(Part.ButtonA));
        DrawButton(p, IndexControllerShapes.ButtonB, IndexControllerShapes.ButtonBDepth,
            IndexControllerShapes.ButtonBSides, FillOf(Part.ButtonB), LineOf(Part.ButtonB));
        Ellipse(p, IndexControllerShapes.SystemButton, Vector2.zero);
        p.fillColor = FillOf(Part.System);
        p.Fill();
        p.lineWidth = 5.4f * Scale;
        p.strokeColor = LineOf(Part.System);
        p.Stroke();

        // Letters come pre-mirrored per hand, so they are placed without Px.
        // Odd-even fill leaves the letters' holes open.
        var letters = userRight ? IndexControllerShapes.LettersRight : IndexControllerShapes.LettersLeft;
        p.fillColor = LineColor;
        p.BeginPath();
        foreach (var l in letters)
        {
            // Coordinates are scaled directly, with no mirroring.
            p.MoveTo(new Vector2(l[0], l[1]) * Scale);
            for (int i = 2; i + 1 < l.Length; i += 2)
            {
                p.LineTo(new Vector2(l[i], l[i + 1]) * Scale);
            }
            p.ClosePath();
        }
        p.Fill(FillRule.OddEven);
    }

    private void DrawStick(Painter2D p)
    {
        var cap = IndexControllerShapes.StickCap;
        var off = StickOffset(ShownStick);
        var fill = FillOf(Part.Stick);
        var line = LineOf(Part.Stick);
        const float CapStroke = 5.4f * Scale;

        Ellipse(p, IndexControllerShapes.StickBase, Vector2.zero);
        // The base never takes hover or press fill; only the cap shows state.
        p.fillColor = PartFill;
        p.Fill();
        p.lineWidth = CapStroke;
        p.strokeColor = ThickLineColor;
        p.Stroke();
        // The stem moves half as far as the cap, so it sits between the base and the cap.
        Ellipse(p, IndexControllerShapes.StickStem, off * 0.5f);
        p.fillColor = PartFill;
        p.Fill();
        p.lineWidth = 4.3f * Scale;
        p.strokeColor = LineColor;
        p.Stroke();

        // Cap side wall: the lower ellipse and the band between the two side
        // points, filled before the top face is drawn over them.
        var capDepth = IndexControllerShapes.StickCapDepth;
        var end = new Vector2(cap[0], cap[1]) + off;
        var sides = IndexControllerShapes.StickCapSides;
        // Draw order matters: wall ellipse, then side band, then their outline, then the top face
        // filled and stroked over them.
        Ellipse(p, cap, off + capDepth);
        p.fillColor = fill;
        p.Fill();
        p.BeginPath();
        p.MoveTo(Px(end + sides[0]));
        p.LineTo(Px(end + sides[1]));
        p.LineTo(Px(end + sides[1] + capDepth));
        p.LineTo(Px(end + sides[0] + capDepth));
        p.ClosePath();
        p.Fill();

        Ellipse(p, cap, off + capDepth);
        p.lineWidth = CapStroke;
        p.strokeColor = line;
        p.Stroke();
        Ellipse(p, cap, off);
        p.fillColor = fill;
        p.Fill();
        p.Stroke();
        foreach (var s in sides)
        {
            p.BeginPath();
            p.MoveTo(Px(end + s));
            p.LineTo(Px(end + s + capDepth));
            p.Stroke();
        }
    }

    /// <summary>Raised face button: the lower ellipse and side band as the
    /// wall, then the top face over them, with the side edges stroked
    /// last.</summary>
    private void DrawButton(Painter2D p, float[] top, Vector2 depth, Vector2[] sides, Color fill, Color line)
    {
        var center = new Vector2(top[0], top[1]);
        float width = 5.4f * Scale;

        Ellipse(p, top, depth);
        p.fillColor = fill;
        p.Fill();
        // The band needs two side points; any other count skips it, but the edges below are
        // stroked for each point.
        if (sides.Length >= 2)
        {
            p.BeginPath();
            p.MoveTo(Px(center + sides[0]));
            p.LineTo(Px(center + sides[1]));
            p.LineTo(Px(center + sides[1] + depth));
            p.LineTo(Px(center + sides[0] + depth));
            p.ClosePath();
            p.Fill();
        }

        Ellipse(p, top, depth);
        p.lineWidth = width;
        p.strokeColor = line;
        p.Stroke();

        Ellipse(p, top, Vector2.zero);
        p.Fill();
        p.Stroke();
        foreach (var s in sides)
        {
            p.BeginPath();
            p.MoveTo(Px(center + s));
            p.LineTo(Px(center + s + depth));
            p.Stroke();
        }
    }

    private void Polygon(Painter2D p, float[] xy, bool closed)
    {
        p.BeginPath();
        // xy holds x, y pairs and needs at least one pair; an odd last value is dropped.
        p.MoveTo(Px(xy[0], xy[1]));
        for (int i = 2; i + 1 < xy.Length; i += 2)
        {
            p.LineTo(Px(xy[i], xy[i + 1]));
        }
        if (closed)
        {
            p.ClosePath();
        }
    }

    /// <summary>A segmented rotated ellipse as a closed path, with an offset
    /// applied in grid space.</summary>
    private void Ellipse(Painter2D p, float[] e, Vector2 offset)
    {
        // The layout of e is [center x, center y, radius x, radius y, rotation in degrees]. With
        // 64 segments, each step is 5.625°. The offset is added after rotation and before
        // mirroring.
        float phi = e[4] * Mathf.Deg2Rad;
        float co = Mathf.Cos(phi);
        float si = Mathf.Sin(phi);
        p.BeginPath();
        for (int i = 0; i < EllipseSegments; i++)
        {
            float t = i * 2 * Mathf.PI / EllipseSegments;
            float lx = e[2] * Mathf.Cos(t);
            float ly = e[3] * Mathf.Sin(t);
            var grid = new Vector2(e[0] + lx * co - ly * si, e[1] + lx * si + ly * co) + offset;
            if (i == 0)
            {
                p.MoveTo(Px(grid));
            }
            else
            {
                p.LineTo(Px(grid));
            }
        }
        p.ClosePath();
    }

    /// <summary>Point in the offset rotated ellipse, for hit tests.</summary>
    private static bool InEllipse(Vector2 g, float[] e, Vector2 offset)
    {
        float phi = e[4] * Mathf.Deg2Rad;
        float co = Mathf.Cos(phi);
        float si = Mathf.Sin(phi);
        var q = g - new Vector2(e[0], e[1]) - offset;
        float lx = q.x * co + q.y * si;
        float ly = -q.x * si + q.y * co;
        // Points on the boundary count as inside.
        return (lx * lx) / (e[2] * e[2]) + (ly * ly) / (e[3] * e[3]) <= 1;
    }

    /// <summary>Even-odd point-in-polygon test.</summary>
    private static bool InPolygon(Vector2 g, float[] xy)
    {
        bool inside = false;
        int n = xy.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = xy[2 * i], yi = xy[2 * i + 1];
            float xj = xy[2 * j], yj = xy[2 * j + 1];
            // Horizontal edges never pass the first test, so the division never runs with yj equal
            // to yi. A trailing odd value in xy is ignored.
            if ((yi > g.y) != (yj > g.y) && g.x < (xj - xi) * (g.y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
