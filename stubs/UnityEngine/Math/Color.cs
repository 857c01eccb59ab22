// Stand-in for the Unity engine: UnityEngine.Color and Color32, RGBA colours with Unity's operators.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            Color rgb = Color.white;
            if (S == 0f)
            {
                rgb.r = V;
                rgb.g = V;
                rgb.b = V;
            }
            else if (V == 0f)
            {
                rgb.r = 0f;
                rgb.g = 0f;
                rgb.b = 0f;
            }
            else
            {
                float h = H * 6f;
                int sector = (int)Math.Floor(h);
                float f = h - sector;
                float p = V * (1f - S);
                float q = V * (1f - S * f);
                float t = V * (1f - S * (1f - f));
                switch (((sector % 6) + 6) % 6)
                {
                    case 0: rgb.r = V; rgb.g = t; rgb.b = p; break;
                    case 1: rgb.r = q; rgb.g = V; rgb.b = p; break;
                    case 2: rgb.r = p; rgb.g = V; rgb.b = t; break;
                    case 3: rgb.r = p; rgb.g = q; rgb.b = V; break;
                    case 4: rgb.r = t; rgb.g = p; rgb.b = V; break;
                    default: rgb.r = V; rgb.g = p; rgb.b = q; break;
                }
                if (!hdr)
                {
                    rgb.r = Mathf.Clamp01(rgb.r);
                    rgb.g = Mathf.Clamp01(rgb.g);
                    rgb.b = Mathf.Clamp01(rgb.b);
                }
            }
            return rgb;
        }

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float min = Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            float delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }
            float h;
            if (max == rgbColor.r) h = (rgbColor.g - rgbColor.b) / delta;
            else if (max == rgbColor.g) h = 2f + (rgbColor.b - rgbColor.r) / delta;
            else h = 4f + (rgbColor.r - rgbColor.g) / delta;
            h /= 6f;
            if (h < 0f) h += 1f;
            H = h;
        }

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator *(float b, Color a) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);

        public static bool operator ==(Color lhs, Color rhs)
        {
            float dr = lhs.r - rhs.r, dg = lhs.g - rhs.g, db = lhs.b - rhs.b, da = lhs.a - rhs.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944e-11f;
        }

        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public override bool Equals(object other) => other is Color c && Equals(c);
        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override int GetHashCode() => ((Vector4)this).GetHashCode();

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString("F3", c) + ", " + g.ToString("F3", c) + ", " + b.ToString("F3", c) + ", " + a.ToString("F3", c) + ")";
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#') return TryNamed(s.ToLowerInvariant(), out color);
            string hex = s.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                // #RGB and #RGBA double each digit.
                var expanded = new System.Text.StringBuilder();
                foreach (char ch in hex) expanded.Append(ch).Append(ch);
                hex = expanded.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        private static bool TryNamed(string name, out Color color)
        {
            Color32 c;
            switch (name)
            {
                case "red": c = new Color32(255, 0, 0, 255); break;
                case "cyan": c = new Color32(0, 255, 255, 255); break;
                case "blue": c = new Color32(0, 0, 255, 255); break;
                case "darkblue": c = new Color32(0, 0, 160, 255); break;
                case "lightblue": c = new Color32(173, 216, 230, 255); break;
                case "purple": c = new Color32(128, 0, 128, 255); break;
                case "yellow": c = new Color32(255, 255, 0, 255); break;
                case "lime": c = new Color32(0, 255, 0, 255); break;
                case "fuchsia": c = new Color32(255, 0, 255, 255); break;
                case "white": c = new Color32(255, 255, 255, 255); break;
                case "silver": c = new Color32(192, 192, 192, 255); break;
                case "grey":
                case "gray": c = new Color32(128, 128, 128, 255); break;
                case "black": c = new Color32(0, 0, 0, 255); break;
                case "orange": c = new Color32(255, 165, 0, 255); break;
                case "brown": c = new Color32(165, 42, 42, 255); break;
                case "maroon": c = new Color32(128, 0, 0, 255); break;
                case "green": c = new Color32(0, 128, 0, 255); break;
                case "olive": c = new Color32(128, 128, 0, 255); break;
                case "navy": c = new Color32(0, 0, 128, 255); break;
                case "teal": c = new Color32(0, 128, 128, 255); break;
                case "aqua": c = new Color32(0, 255, 255, 255); break;
                case "magenta": c = new Color32(255, 0, 255, 255); break;
                default: color = new Color(1f, 1f, 1f, 1f); return false;
            }
            color = c;
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
