// Stand-in for the Unity engine: TextMesh, Font and the immediate-mode GUI (GUI, GUISkin, GUIStyle), keeping values only.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public class Font : Object
    {
        private Material fontMaterial;

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public Material material
        {
            get
            {
                if (fontMaterial == null) fontMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return fontMaterial;
            }
            set { fontMaterial = value; }
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            // The same RectOffset is shared, so editing padding on one style changes the other;
            // Unity's copy gets its own padding.
            padding = other.padding;
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public class GUI
    {
        private static GUISkin defaultSkin;

        public static GUISkin skin
        {
            get
            {
                if (defaultSkin == null) defaultSkin = new GUISkin();
                return defaultSkin;
            }
        }

        /// <summary>Draws nothing.</summary>
        public static void Box(Rect position, string text, GUIStyle style)
        {
        }
    }
}
