// Stand-in for Unity UI's UnityEngine.UI.CanvasScaler: keeps the reference resolution. The canvas's scale factor is not computed from it.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);

        public Vector2 referenceResolution
        {
            get { return m_ReferenceResolution; }
            set { m_ReferenceResolution = value; }
        }
    }
}
