// Stand-in for Unity UI's UnityEngine.UI.Selectable: the base of the controls a pointer can use, and whether they can be used now.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        /// <summary>Whether the control accepts input, before its canvas groups are taken into account.</summary>
        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        /// <summary>
        /// True when the control is interactable and no CanvasGroup on its object or its parents forbids it
        /// (a group with ignoreParentGroups stops the search).
        /// </summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
                return false;

            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled)
                    continue;
                if (!group.interactable)
                    return false;
                if (group.ignoreParentGroups)
                    break;
            }
            return true;
        }

        /// <summary>Makes this control the event system's selected object.</summary>
        public virtual void Select()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
                eventSystem.SetSelectedGameObject(gameObject);
        }
    }
}
