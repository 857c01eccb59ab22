// Stand-in for the Unity engine: UI Toolkit style values (Length, StyleLength, StyleFloat, StyleColor, StyleEnum<T>, ...).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);

        /// Pixels for this length against the size of the parent (percent lengths).
        internal float Resolve(float parentSize) => unit == LengthUnit.Percent ? parentSize * value / 100f : value;

        public static bool operator ==(Length a, Length b) => a.value == b.value && a.unit == b.unit;
        public static bool operator !=(Length a, Length b) => !(a == b);
        public bool Equals(Length other) => this == other;
        public override bool Equals(object obj) => obj is Length l && this == l;
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value;
        public StyleKeyword keyword;

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        /// True when an inline pixel or percent value is set (not a keyword such as Auto or Null).
        internal bool IsSet => keyword == StyleKeyword.Undefined;

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);

        public static bool operator ==(StyleLength a, StyleLength b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public bool Equals(StyleLength other) => this == other;
        public override bool Equals(object obj) => obj is StyleLength s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value;
        public StyleKeyword keyword;

        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        internal bool IsSet => keyword == StyleKeyword.Undefined;

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);

        public static bool operator ==(StyleFloat a, StyleFloat b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public bool Equals(StyleFloat other) => this == other;
        public override bool Equals(object obj) => obj is StyleFloat s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value;
        public StyleKeyword keyword;

        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleColor(StyleKeyword keyword)
        {
            value = Color.clear;
            this.keyword = keyword;
        }

        internal bool IsSet => keyword == StyleKeyword.Undefined;

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);

        public static bool operator ==(StyleColor a, StyleColor b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public bool Equals(StyleColor other) => this == other;
        public override bool Equals(object obj) => obj is StyleColor s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;

        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        internal bool IsSet => keyword == StyleKeyword.Undefined;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);

        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) =>
            a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public bool Equals(StyleEnum<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && this == s;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct Background
    {
        public Texture2D texture;
        public RenderTexture renderTexture;

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType;

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            this.sizeType = sizeType;
        }
    }

    public struct StyleBackgroundSize
    {
        public BackgroundSize value;
        public StyleKeyword keyword;

        public StyleBackgroundSize(BackgroundSize v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleBackgroundSize(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
    }

    /// An angle in degrees.
    public struct Angle
    {
        /// <summary>
        /// Only a degree count is held, with no unit, so every value reads back as degrees; Unity's
        /// Angle also keeps a unit (gradian, radian or turn) and converts between them.
        /// </summary>
        float degrees;

        public Angle(float value)
        {
            degrees = value;
        }

        public float value => degrees;

        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Rotate
    {
        public Angle angle;

        public Rotate(Angle angle)
        {
            this.angle = angle;
        }
    }

    public struct StyleRotate
    {
        public Rotate value;
        public StyleKeyword keyword;

        public StyleRotate(Angle v) : this(new Rotate(v)) { }
        public StyleRotate(Rotate v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleRotate(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
    }

    public struct Scale
    {
        public Vector3 value;

        public Scale(Vector3 scale)
        {
            value = scale;
        }
    }

    public struct StyleScale
    {
        public Scale value;
        public StyleKeyword keyword;

        public StyleScale(Scale v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleScale(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
    }

    public struct TextShadow
    {
        /// <summary>
        /// Only the colour is held; Unity's TextShadow also carries an offset and a blur radius,
        /// which this stub has no fields for.
        /// </summary>
        public Color color;
    }

    public struct StyleTextShadow
    {
        public TextShadow value;
        public StyleKeyword keyword;

        public StyleTextShadow(TextShadow v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleTextShadow(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
    }

    /// A duration in seconds.
    public struct TimeValue
    {
        /// <summary>
        /// No unit is kept, so the number is always taken as seconds; Unity's TimeValue also
        /// carries a unit and can hold milliseconds.
        /// </summary>
        public float value;

        public TimeValue(float value)
        {
            this.value = value;
        }
    }

    public struct StylePropertyName
    {
        readonly string name;

        public StylePropertyName(string name)
        {
            this.name = name;
        }

        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);

        public override string ToString() => name;
    }

    public struct StyleList<T>
    {
        public List<T> value;
        public StyleKeyword keyword;

        public StyleList(List<T> v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }
        public StyleList(StyleKeyword keyword)
        {
            value = null;
            this.keyword = keyword;
        }

        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
    }
}
