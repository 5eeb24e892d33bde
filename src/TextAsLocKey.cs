/*
 * Treats the text a TextMeshProUGUI starts with as a localization key and passes it, with the
 * sibling LocalizeStringEvent, to LocUtility each time the object is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Patterns;

[RequireComponent(typeof(TextMeshProUGUI))]
[RequireComponent(typeof(LocalizeStringEvent))]
public class TextAsLocKey : MonoBehaviour
{
    private TextMeshProUGUI _tm;
    private LocalizeStringEvent _ls;
    private string _key;

    private void OnEnable()
    {
        // The components and key are cached on the first enable only, so later text changes never
        // replace the key.
        if(_tm == null)
        {
            _tm = GetComponent<TextMeshProUGUI>();
            _ls = GetComponent<LocalizeStringEvent>();
            _key = _tm.text;
        }

        Singleton<LocUtility>.Instance.UpdateLocKey(_ls, _key);
    }
}
