// Stand-in for the render pipelines' post-processing volumes (UnityEngine.Rendering): Volume (its profile and weight) and VolumeProfile, kept; nothing is rendered.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile;

        [Range(0f, 1f)]
        public float weight = 1f;
    }
}
