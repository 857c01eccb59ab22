// Stand-in for the Unity engine: Light, its enums and RenderSettings, keeping values only (nothing is lit).
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public Texture cookie { get; set; }
    }

    public static class RenderSettings
    {
        private static Material s_Skybox;

        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Light sun { get; set; }

        /// <summary>The scene's sky: a procedural-sky material, as a new Unity scene has.</summary>
        public static Material skybox
        {
            get
            {
                // A skybox set to null is rebuilt as a fresh procedural material on the next read;
                // in Unity a null skybox stays null.
                if (s_Skybox == null)
                    s_Skybox = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" };
                return s_Skybox;
            }
            set { s_Skybox = value; }
        }
    }
}
