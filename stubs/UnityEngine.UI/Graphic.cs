// Stand-in for Unity UI's UnityEngine.UI.Graphic: a UI element's color, material and raycast target. Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultMaterial;

        [SerializeField] protected Material m_Material;

        [SerializeField] private Color m_Color = Color.white;

        [SerializeField] private bool m_RaycastTarget = true;

        private RectTransform m_RectTransform;

        // The material every graphic without its own uses.
        private static Material DefaultMaterial
        {
            get
            {
                if (s_DefaultMaterial == null)
                    s_DefaultMaterial = new Material(Shader.Find("UI/Default"));
                return s_DefaultMaterial;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        /// <summary>Whether the graphic can be hit by a GraphicRaycaster.</summary>
        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : DefaultMaterial; }
            set { m_Material = value; }
        }

        /// <summary>The material the graphic is drawn with: its own material, as no modifier changes it here.</summary>
        public virtual Material materialForRendering => material;

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        /// <summary>The canvas the graphic is in: the nearest one among its object and its parents.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>Marks the graphic to be built again. Nothing is drawn, so nothing more happens here.</summary>
        public virtual void SetAllDirty()
        {
        }
    }
}
