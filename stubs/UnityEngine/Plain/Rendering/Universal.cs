// Stand-in for Unity's Universal Render Pipeline package: the extra light data, keeping values only.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public Vector2 lightCookieSize { get; set; } = new Vector2(1f, 1f);
        public Vector2 lightCookieOffset { get; set; }
    }
}
