// Stand-in for Unity UI's UnityEngine.UI.BaseMeshEffect: the base of components that change a graphic's mesh. No mesh is built here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
        private Graphic m_Graphic;

        /// <summary>The graphic on the same object.</summary>
        protected Graphic graphic
        {
            get
            {
                if (m_Graphic == null)
                    m_Graphic = GetComponent<Graphic>();
                return m_Graphic;
            }
        }
    }
}
