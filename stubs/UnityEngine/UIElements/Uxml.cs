// Stands in for Unity's UI Toolkit UXML import (UxmlLoader is the host's way in), UxmlElement/UxmlAttribute, and USS display rules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public string name { get; set; }

        public UxmlAttributeAttribute(string name = null) => this.name = name;
    }

    public sealed class VisualTreeAsset
    {
        readonly XElement top;

        internal VisualTreeAsset(XElement top) => this.top = top;

        public void CloneTree(VisualElement target)
        {
            foreach (var x in top.Elements()) UxmlLoader.Build(x, target);
        }
    }

    public static class UxmlLoader
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static VisualTreeAsset Load(string uxmlPath)
        {
            var doc = XDocument.Load(uxmlPath);
            // Sheets are read now, relative to the UXML, and kept on their <Style> nodes.
            foreach (var s in doc.Root.Descendants().Where(x => x.Name.LocalName == "Style"))
                s.AddAnnotation(UssRule.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(uxmlPath)), (string)s.Attribute("src")))));
            return new VisualTreeAsset(doc.Root);
        }

        internal static void Build(XElement x, VisualElement parent)
        {
            if (x.Name.LocalName == "Style")
            {
                (parent.sheet ??= new List<UssRule>()).AddRange(x.Annotation<List<UssRule>>());
                return;
            }
            var e = (VisualElement)Activator.CreateInstance(TypeOf(x));
            foreach (var a in x.Attributes())
                if (!a.IsNamespaceDeclaration) Set(e, a.Name.LocalName, a.Value);
            parent.Add(e);
            foreach (var c in x.Elements()) Build(c, e);
        }

        static Type TypeOf(XElement x)
        {
            string prefix = x.GetPrefixOfNamespace(x.Name.Namespace);
            string ns = prefix == "ui" || prefix == "engine" ? "UnityEngine.UIElements" : x.Name.NamespaceName;
            string full = ns.Length == 0 ? x.Name.LocalName : ns + "." + x.Name.LocalName;
            var t = Find(full);
            if (t == null)
            {
                // The project's assembly may not be loaded yet when the layout is; its referrers are.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    foreach (var r in asm.GetReferencedAssemblies())
                        try { Assembly.Load(r); } catch (IOException) { }
                t = Find(full);
            }
            return t ?? throw new InvalidDataException("UXML: no element type " + full);
        }

        // Outside this assembly only [UxmlElement] classes are elements UXML may name.
        static Type Find(string full) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(full))
            .FirstOrDefault(t => t != null && typeof(VisualElement).IsAssignableFrom(t)
                && (t.Assembly == typeof(VisualElement).Assembly || t.IsDefined(typeof(UxmlElementAttribute), false)));

        static void Set(VisualElement e, string attr, string v)
        {
            switch (attr)
            {
                case "name": e.name = v; return;
                case "class":
                    foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style": SetInline(e.inline, v); return;
                case "text" when e is TextElement t: t.text = v; return;
                case "value" when e is TextField f: f.SetValueWithoutNotify(v); return;
            }
            foreach (var p in e.GetType().GetProperties())
            {
                var ua = p.GetCustomAttribute<UxmlAttributeAttribute>();
                if (ua == null || (ua.name ?? Regex.Replace(p.Name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant()) != attr) continue;
                var type = p.PropertyType;
                p.SetValue(e, type.IsEnum ? Enum.Parse(type, v, true) : Convert.ChangeType(v, type, Inv));
                return;
            }
            // Other UXML attributes (picking-mode, focusable...) have no stand-in meaning.
        }

        static void SetInline(InlineStyle s, string css)
        {
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                string v = decl.Substring(colon + 1).Trim();
                // Only width, height, left, top and display are read from an inline style here;
                // any other declaration is dropped without error, whereas Unity's UXML style
                // attribute accepts all of its supported USS properties.
                switch (decl.Substring(0, colon).Trim())
                {
                    case "width": s.width = ParseLength(v); break;
                    case "height": s.height = ParseLength(v); break;
                    case "left": s.left = ParseLength(v); break;
                    case "top": s.top = ParseLength(v); break;
                    case "display": s.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                }
            }
        }

        static StyleLength ParseLength(string v) =>
            v == "auto" ? default
            : v.EndsWith("%") ? new Length(float.Parse(v.TrimEnd('%'), Inv), LengthUnit.Percent)
            : new Length(float.Parse(v.EndsWith("px") ? v.Substring(0, v.Length - 2) : v, Inv));
    }

    // One selector of a USS rule that sets display; only plain compounds and descendant combinators.
    internal sealed class UssRule
    {
        static int counter;

        // Compounds left to right, each a list of (kind '.', '#' or ' ' for a type, value).
        (char kind, string value)[][] parts;
        int specificity, order;
        DisplayStyle display;

        internal static List<UssRule> Parse(string text)
        {
            var rules = new List<UssRule>();
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                var d = Regex.Match(m.Groups[2].Value, @"(?:^|;)\s*display\s*:\s*([\w-]+)");
                // A rule with no display declaration is dropped whole, so other sheet properties
                // such as width or color never take effect here, unlike in Unity.
                if (!d.Success) continue;
                foreach (var sel in m.Groups[1].Value.Split(','))
                {
                    // Pseudo-classes, child and universal selectors are left out rather than half-matched.
                    if (!Regex.IsMatch(sel, @"^[\w\s.#-]+$")) continue;
                    var parts = sel.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => Regex.Matches(c, @"([.#]?)([\w-]+)")
                            .Select(t => (kind: t.Groups[1].Value.Length == 0 ? ' ' : t.Groups[1].Value[0], value: t.Groups[2].Value)).ToArray())
                        .ToArray();
                    rules.Add(new UssRule
                    {
                        parts = parts,
                        specificity = parts.SelectMany(c => c).Sum(t => t.kind == '#' ? 10000 : t.kind == '.' ? 100 : 1),
                        order = counter++,
                        display = d.Groups[1].Value == "none" ? DisplayStyle.None : DisplayStyle.Flex,
                    });
                }
            }
            return rules;
        }

        static bool Matches(VisualElement e, (char kind, string value)[] compound) => compound.All(t =>
            t.kind == '.' ? e.ClassListContains(t.value) : t.kind == '#' ? e.name == t.value : e.GetType().Name == t.value);

        bool Matches(VisualElement e)
        {
            if (!Matches(e, parts[parts.Length - 1])) return false;
            int i = parts.Length - 2;
            for (var a = e.parent; a != null && i >= 0; a = a.parent)
                if (Matches(a, parts[i])) i--;
            return i < 0;
        }

        // The most specific matching rule of the sheets on the element and its ancestors, the later on a tie.
        internal static DisplayStyle Display(VisualElement e)
        {
            UssRule best = null;
            for (var a = e; a != null; a = a.parent)
                if (a.sheet != null)
                    foreach (var r in a.sheet)
                        if ((best == null || r.specificity > best.specificity || r.specificity == best.specificity && r.order > best.order) && r.Matches(e))
                            best = r;
            return best?.display ?? DisplayStyle.Flex;
        }
    }
}
