// Stands in for Unity's UI Toolkit element tree: names, class lists, enabled state, queries, panels and a plain (non-flexbox) layout.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
    }

    // One per UIDocument, always the project's fixed layout size.
    internal sealed class Panel : IPanel
    {
        internal const float Width = 480f, Height = 720f;
        internal static readonly List<Panel> All = new List<Panel>();

        public VisualElement visualTree { get; }

        internal Panel()
        {
            visualTree = new VisualElement { owner = this };
            All.Add(this);
        }
    }

    public partial class VisualElement : IResolvedStyle
    {
        static readonly Rect Unlaid = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        readonly List<string> classes = new List<string>();
        readonly List<VisualElement> kids = new List<VisualElement>();
        internal readonly InlineStyle inline = new InlineStyle();
        // Set on a panel's own root only; everything else finds its panel through its parents.
        internal Panel owner;
        // Rules of the style sheets attached here; they apply to this element and its subtree.
        internal List<UssRule> sheet;
        internal bool dirty = true;
        bool laidOut;
        Rect lastLayout;
        bool enabled = true;

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => this;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        DisplayStyle IResolvedStyle.display => inline.display.set ? inline.display.value : UssRule.Display(this);

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);

        public IEnumerable<string> GetClasses() => classes;

        public bool enabledSelf => enabled;
        public bool enabledInHierarchy => enabled && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabled = value;

        public void Add(VisualElement child)
        {
            child.parent?.kids.Remove(child);
            child.parent = this;
            kids.Add(child);
            // A (re)attached subtree reports its geometry and paints again on the next repaint.
            foreach (var e in child.Descendants())
            {
                e.laidOut = false;
                e.dirty = true;
            }
        }

        public void Clear()
        {
            foreach (var k in kids) k.parent = null;
            kids.Clear();
        }

        public IEnumerable<VisualElement> Children() => kids;

        // Pre-order, the element itself first: the order Q finds its first match in.
        internal IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (var k in kids)
                foreach (var d in k.Descendants())
                    yield return d;
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            foreach (var e in Descendants())
                if (e is T t && (name == null || e.name == name) && (className == null || e.classes.Contains(className)))
                    return t;
            return null;
        }

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e.owner;
            }
        }

        // Computed from the styles on each read, so it is never stale; NaN outside a panel, as
        // before Unity's first layout pass.
        public Rect layout
        {
            get
            {
                if (parent == null) return owner != null ? new Rect(0f, 0f, Panel.Width, Panel.Height) : Unlaid;
                var p = parent.layout;
                if (float.IsNaN(p.width)) return Unlaid;
                return new Rect(Resolve(inline.left, p.width, 0f), Resolve(inline.top, p.height, 0f),
                                Resolve(inline.width, p.width, p.width), Resolve(inline.height, p.height, p.height));
            }
        }

        static float Resolve(StyleLength s, float parentSize, float otherwise) =>
            !s.set ? otherwise
            : s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f
            : s.value.value;

        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (parent == null) return l;
                var p = parent.worldBound;
                return new Rect(p.x + l.x, p.y + l.y, l.width, l.height);
            }
        }

        public Rect contentRect
        {
            get
            {
                var l = layout;
                return new Rect(0f, 0f, l.width, l.height);
            }
        }

        public void MarkDirtyRepaint() => dirty = true;

        // The panel's layout pass: a changed rect is reported and repainted.
        internal void CheckGeometry()
        {
            var now = layout;
            if (laidOut && now.Equals(lastLayout)) return;
            var old = laidOut ? lastLayout : default(Rect);
            laidOut = true;
            lastLayout = now;
            dirty = true;
            SendEvent(new GeometryChangedEvent { oldRect = old, newRect = now });
        }
    }
}
