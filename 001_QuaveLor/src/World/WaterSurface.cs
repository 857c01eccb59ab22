/*
 * Scrolls the base texture of its renderer's material slowly with a slight wobble and blends the
 * color toward a dark blue by night. IsWater counts a position as water when the ground there lies
 * less than a margin above the fixed level.
 */
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Die Wasserfläche liegt auf fester Höhe; das Terrain reicht nur im Gewässerbett darunter.
    /// Die Textur fließt langsam, nachts wird das Wasser dunkler.
    /// </summary>
    public class WaterSurface : MonoBehaviour 
    {
        public const float Level = 0f;

        [SerializeField] private Vector2 flow = new Vector2(0.006f, 0.0035f);

        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private Material material;
        private Color dayColor;

        /// <summary>
        /// Example: ground at 0.3 is below 0 + 0.4, so it counts as water.
        /// </summary>
        public static bool IsWater(Vector3 position, float margin = 0.4f) => RoadCurve.Ground(position) < Level + margin;

        private void Start()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null) return;
            // Renderer.material gives this renderer its own material instance, so the changes do
            // not affect other objects.
            material = renderer.material;
            // The color at start is the day color that the night blend starts from.
            dayColor = material.GetColor(BaseColor);
        }

        private void Update()
        {
            if (material == null) return;
            float t = Time.time;
            // Steady drift plus a wobble of at most 0.02 in each axis.
            Vector2 offset = flow * t + new Vector2(Mathf.Sin(t * 0.05f), Mathf.Cos(t * 0.043f)) * 0.02f;
            material.SetTextureOffset(BaseMap, offset);
            Color night = new Color(0.03f, 0.06f, 0.1f, dayColor.a);
            // At full night the blend reaches 0.8 toward the dark tone, so some of the day color
            // stays.
            material.SetColor(BaseColor, Color.Lerp(dayColor, night, DayNightCycle.Night * 0.8f));
        }
    }
}
