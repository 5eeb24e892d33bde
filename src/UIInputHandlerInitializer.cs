/*
 * On Awake, finds the HoverTooltip and AudioManager, inactive ones included, and hands them to
 * every UIInputHandler found, inactive handlers too.
 */
using UnityEngine;

public class UIInputHandlerInitializer : MonoBehaviour
{
    private void Awake()
    {
        var hoverTooltip = FindObjectOfType<HoverTooltip>(true);
        var audioManager = FindObjectOfType<AudioManager>(true);

        var uiInputHandlers = FindObjectsOfType<UIInputHandler>(true);
        foreach (var handler in uiInputHandlers)
        {
            handler.Initialize(hoverTooltip, audioManager);
        }
    }
}
