// Stand-in for Unity UI's UnityEngine.UI.MaskableGraphic: a graphic that a mask may clip. No mask clips here.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
