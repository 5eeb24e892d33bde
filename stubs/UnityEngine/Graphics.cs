// Stand-in for Unity's UnityEngine.Graphics: the game only names the type (in a RequireComponent, which needs a component and so adds nothing).
namespace UnityEngine
{
    public class Graphics
    {
    }
}
