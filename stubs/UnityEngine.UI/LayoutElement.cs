// Stand-in for Unity UI's UnityEngine.UI.LayoutElement: the sizes a layout group would read (-1 when unset). No layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private float m_PreferredHeight = -1f;

        [SerializeField] private float m_FlexibleWidth = -1f;

        public virtual float preferredHeight
        {
            get { return m_PreferredHeight; }
            set { m_PreferredHeight = value; }
        }

        public virtual float flexibleWidth
        {
            get { return m_FlexibleWidth; }
            set { m_FlexibleWidth = value; }
        }
    }
}
