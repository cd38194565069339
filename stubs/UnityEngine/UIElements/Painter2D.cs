// Stands in for Unity's UI Toolkit vector drawing (Painter2D, MeshGenerationContext): nothing is rendered, the calls are recorded.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Each call appends a text line to calls, Stroke and Fill noting current settings, where Unity
    /// tessellates paths into the element's mesh.
    /// </summary>
    public enum LineCap { Butt, Round }

    public enum LineJoin { Miter, Bevel, Round }

    public enum FillRule { NonZero, OddEven }

    public class Painter2D
    {
        internal readonly List<string> calls = new List<string>();

        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Color fillColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() => calls.Add("BeginPath");
        public void MoveTo(Vector2 pos) => calls.Add($"MoveTo {pos.x} {pos.y}");
        public void LineTo(Vector2 pos) => calls.Add($"LineTo {pos.x} {pos.y}");
        public void ClosePath() => calls.Add("ClosePath");
        public void Stroke() => calls.Add($"Stroke {strokeColor} {lineWidth} {lineCap} {lineJoin}");
        public void Fill(FillRule fillRule = FillRule.NonZero) => calls.Add($"Fill {fillColor} {fillRule}");
    }

    public class MeshGenerationContext
    {
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }

        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }
    }
}
