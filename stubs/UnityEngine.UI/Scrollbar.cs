// Stand-in for Unity UI's UnityEngine.UI.Scrollbar: a Selectable whose interactable state the game sets. Nothing scrolls.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
    }
}
