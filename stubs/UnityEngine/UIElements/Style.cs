// Stands in for Unity's UI Toolkit inline style values (IStyle, StyleLength, StyleEnum, StyleBackground).
namespace UnityEngine.UIElements
{
    public enum LengthUnit { Pixel, Percent }

    public enum DisplayStyle { Flex, None }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }
    }

    // default(...) of the style structs means "not set in the inline style".
    public struct StyleLength
    {
        /// <summary>
        /// Unity's StyleLength carries a StyleKeyword, such as Auto, None or Initial, beside its
        /// value. Here only this flag says whether a value was given.
        /// </summary>
        internal readonly bool set;
        public Length value { get; }

        public StyleLength(float v) : this(new Length(v)) { }

        public StyleLength(Length v)
        {
            value = v;
            set = true;
        }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleEnum<T> where T : struct
    {
        internal readonly bool set;
        public T value { get; }

        public StyleEnum(T v)
        {
            value = v;
            set = true;
        }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct Background
    {
        public RenderTexture renderTexture { get; set; }

        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    public struct StyleBackground
    {
        public Background value { get; }

        public StyleBackground(Background v) => value = v;
    }

    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleBackground backgroundImage { get; set; }
    }
}
