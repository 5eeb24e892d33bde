// Stand-in for TextMeshPro's TMPro.TMP_Asset: the base of TextMeshPro's assets.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
    }
}
