// Stands in for the Unity player's side of UI Toolkit: feeding pointer input to panels and their per-frame layout/repaint (host API).
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class PanelInput
    {
        // Unity's mouse pointer id.
        const int Mouse = 0;

        // The element the pointer was last over.
        static VisualElement over;

        public static void Click(VisualElement target)
        {
            var r = target.contentRect;
            var centre = new Vector2(r.width / 2f, r.height / 2f);
            PointerDown(target, centre);
            PointerUp(target, centre);
            Send(target, new ClickEvent(), centre, 0, false);
        }

        public static void PointerDown(VisualElement target, Vector2 local, int button = 0) =>
            Send(target, new PointerDownEvent(), local, button, false);

        public static void PointerMove(VisualElement target, Vector2 local, int button = 0) =>
            Send(target, new PointerMoveEvent(), local, button, true);

        public static void PointerUp(VisualElement target, Vector2 local, int button = 0) =>
            Send(target, new PointerUpEvent(), local, button, true);

        public static void Wheel(VisualElement target, Vector2 delta) =>
            target.SendEvent(new WheelEvent { delta = new Vector3(delta.x, delta.y, 0f) });

        public static void Type(TextField field, string text) => field.value = text;

        static void Send<T>(VisualElement target, T e, Vector2 local, int button, bool capturable) where T : PointerEventBase<T>, new()
        {
            var o = target.worldBound;
            e.position = new Vector3(o.x + local.x, o.y + local.y, 0f);
            e.button = button;
            e.pointerId = Mouse;
            // Leaving: the last element and its ancestors that do not hold the new one.
            var left = over;
            // Only leave events are sent here. Unity also sends PointerEnterEvent to the element
            // entered and to its ancestors that did not hold the old one.
            over = target;
            for (var l = left; l != null && !Holds(l, target); l = l.parent)
                l.SendEvent(new PointerLeaveEvent { position = e.position, pointerId = Mouse });
            // A captured pointer's moves and releases go to the captor wherever they happen.
            if (capturable && PointerCaptureHelper.Captured.TryGetValue(Mouse, out var captor)) target = captor;
            target.SendEvent(e);
        }

        static bool Holds(VisualElement ancestor, VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e == ancestor) return true;
            return false;
        }

        // The panels' frame: a layout check (GeometryChangedEvent on change and after attaching),
        // then generateVisualContent for every element marked dirty.
        public static void RepaintAll()
        {
            foreach (var p in Panel.All.ToArray())
            {
                var all = p.visualTree.Descendants().ToList();
                foreach (var e in all) e.CheckGeometry();
                foreach (var e in all)
                {
                    if (!e.dirty) continue;
                    e.dirty = false;
                    e.generateVisualContent?.Invoke(new MeshGenerationContext(e));
                }
            }
        }

        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            Dump(root, 0, sb);
            return sb.ToString();
        }

        static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            string text = e is TextElement t ? t.text : e is TextField f ? f.value : null;
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
            if (!e.enabledSelf) sb.Append(" disabled");
            if (e.resolvedStyle.display == DisplayStyle.None) sb.Append(" display:none");
            var width = e.style.width;
            if (width.set) sb.Append(" width:").Append(width.value.value.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(width.value.unit == LengthUnit.Percent ? "%" : "px");
            sb.Append('\n');
            foreach (var c in e.Children()) Dump(c, depth + 1, sb);
        }
    }
}
