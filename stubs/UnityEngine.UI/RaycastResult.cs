// Stand-in for Unity UI's UnityEngine.EventSystems.RaycastResult: one object hit by a raycaster.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        /// <summary>The object that was hit.</summary>
        public GameObject gameObject { get; set; }

        /// <summary>The raycaster that found the hit.</summary>
        public BaseRaycaster module;

        /// <summary>The hit's order among the raycaster's results, 0 for the topmost.</summary>
        public int index;

        /// <summary>The hit's draw depth within its canvas: a greater depth is drawn on top.</summary>
        public int depth;
    }
}
