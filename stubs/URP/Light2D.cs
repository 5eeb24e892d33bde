// Stand-in for URP 2D's Light2D (UnityEngine.Experimental.Rendering.Universal): a 2D light's type, color and intensity, kept; nothing is lit.
namespace UnityEngine.Experimental.Rendering.Universal
{
    public class Light2D : MonoBehaviour
    {
        public enum LightType
        {
            Parametric,
            Freeform,
            Sprite,
            Point,
            Global
        }

        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }
    }
}
