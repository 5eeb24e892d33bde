// Stand-in for Unity's Input System PlayerInput component (UnityEngine.InputSystem): a player's actions (by default the project-wide InputSystem.actions), enabled while the component is.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        static readonly List<PlayerInput> all = new List<PlayerInput>();

        [SerializeField] InputActionAsset m_Actions;

        public InputActionAsset actions
        {
            get => m_Actions ??= InputSystem.actions;
            set => m_Actions = value;
        }

        public int playerIndex => all.IndexOf(this);

        public static PlayerInput GetPlayerByIndex(int playerIndex)
            => playerIndex >= 0 && playerIndex < all.Count ? all[playerIndex] : null;

        void OnEnable()
        {
            all.Add(this);
            actions.Enable();
        }

        void OnDisable() => all.Remove(this);
    }
}
