// Stand-in for the Unity UI Extensions package (UnityEngine.UI.Extensions): Gradient2 (a gradient mesh effect: its gradient and offset) and UILineRenderer (a UI line through points); kept, nothing is drawn.
namespace UnityEngine.UI.Extensions
{
    public class Gradient2 : BaseMeshEffect
    {
        [SerializeField] Gradient _effectGradient = new Gradient();
        [SerializeField] [Range(-1f, 1f)] float _offset;

        public Gradient EffectGradient
        {
            get => _effectGradient;
            set => _effectGradient = value;
        }

        public float Offset
        {
            get => _offset;
            set => _offset = value;
        }
    }

    public class UILineRenderer : MaskableGraphic
    {
        [SerializeField] Vector2[] m_points;

        public Vector2[] Points
        {
            get => m_points;
            set
            {
                m_points = value;
                SetAllDirty();
            }
        }
    }
}
