// Stand-in for Unity UI's UnityEngine.UI.LayoutRebuilder. There is no layout engine here: a rebuild changes nothing.
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        /// <summary>Unity lays out the element and its children at once; here positions and sizes stay as set.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
