using UnityEngine;

/// <summary>
/// The geometry IndexControllerView hit-tests and draws, in grid units: 497.6 wide and about
/// 1139 high (the view's 440 px at its scale), y down, drawn for the left hand (the view mirrors
/// x for the right). Seen from above: the trigger at the front, the head with the stick, the two
/// face buttons beside the trackpad (overlapping its edge, where the view's hit order gives them
/// the click) and the system button below it, then the grip.
/// </summary>
public static class IndexControllerShapes
{
    /// <summary>Stick deflection basis to grid offset, row-major; y is foreshortened because the
    /// stick plane leans away from the viewer.</summary>
    public static readonly float[] Plane = { 1f, 0f, 0f, 0.85f };

    // Ellipses: centre x, centre y, radius x, radius y, degrees.
    public static readonly float[] StickBase = { 248.8f, 250f, 66f, 60f, 0f };
    public static readonly float[] StickStem = { 248.8f, 250f, 28f, 26f, 0f };
    public static readonly float[] StickCap = { 248.8f, 242f, 46f, 42f, 0f };
    public static readonly float[] ButtonB = { 175f, 450f, 34f, 28f, 0f };
    public static readonly float[] ButtonA = { 175f, 540f, 34f, 28f, 0f };
    public static readonly float[] SystemButton = { 248.8f, 810f, 20f, 20f, 0f };

    // The lower rim of each raised part, and the two points (from its centre) where the side
    // walls run down to it.
    public static readonly Vector2 StickCapDepth = new Vector2(0f, 14f);
    public static readonly Vector2 ButtonBDepth = new Vector2(0f, 10f);
    public static readonly Vector2 ButtonADepth = new Vector2(0f, 10f);
    public static readonly Vector2[] StickCapSides = { new Vector2(-46f, 0f), new Vector2(46f, 0f) };
    public static readonly Vector2[] ButtonBSides = { new Vector2(-34f, 0f), new Vector2(34f, 0f) };
    public static readonly Vector2[] ButtonASides = { new Vector2(-34f, 0f), new Vector2(34f, 0f) };

    // Polygons: x, y pairs.
    public static readonly float[] Trigger = { 200f, 40f, 298f, 40f, 320f, 120f, 178f, 120f };
    public static readonly float[] Trackpad =
    {
        215f, 400f, 283f, 400f, 298f, 415f, 298f, 745f, 283f, 760f, 215f, 760f, 200f, 745f, 200f, 415f,
    };
    public static readonly float[] Grip = { 170f, 880f, 328f, 880f, 340f, 1000f, 320f, 1110f, 178f, 1110f, 158f, 1000f };

    /// <summary>Outline polylines: the head, the grip and the trackpad's rim.</summary>
    public static readonly float[][] Strokes =
    {
        new float[]
        {
            248.8f, 130f, 330f, 140f, 380f, 200f, 400f, 320f, 395f, 600f, 370f, 800f, 328f, 880f,
            170f, 880f, 127f, 800f, 102f, 600f, 98f, 320f, 118f, 200f, 168f, 140f, 248.8f, 130f,
        },
        new float[] { 170f, 880f, 158f, 1000f, 178f, 1110f, 320f, 1110f, 340f, 1000f, 328f, 880f },
        new float[]
        {
            215f, 400f, 283f, 400f, 298f, 415f, 298f, 745f, 283f, 760f, 215f, 760f, 200f, 745f, 200f, 415f,
            215f, 400f,
        },
    };
    public static readonly float[] StrokeWidths = { 5.4f, 5.4f, 3.2f };

    // The letter glyphs are art; left blank.
    public static readonly float[][] LettersLeft = new float[0][];
    public static readonly float[][] LettersRight = new float[0][];
}
