/*
 * Shows or hides this object and all its children by toggling its active state.
 */
using UnityEngine;

public class ChildRendererFader : MonoBehaviour
{
    public void ToggleRenderers(bool state)
    {
        gameObject.SetActive(state);
    }
}
