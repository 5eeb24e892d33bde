// Stand-in for Unity UI's UnityEngine.EventSystems.UIBehaviour: the base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }

        protected virtual void OnEnable() { }

        protected virtual void Start() { }

        protected virtual void OnDisable() { }

        protected virtual void OnDestroy() { }

        /// <summary>True while the component is enabled and its object is active in the hierarchy.</summary>
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }
}
