// Stand-in for Unity UI's UnityEngine.EventSystems.BaseRaycaster: finds the objects under a screen position.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        /// <summary>Adds to resultAppendList the objects under eventData.position, topmost first.</summary>
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        /// <summary>The camera that the raycaster's screen positions refer to; null for screen space.</summary>
        public abstract Camera eventCamera { get; }
    }
}
