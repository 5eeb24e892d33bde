/*
 * Shows one combined tooltip that describes every link found in a set of TextMeshPro texts,
 * including links nested inside the linked descriptions. The tooltip appears on pointer enter and
 * hides on pointer exit. When hoverBehavior is off, Update also shows or hides it whenever
 * DescriptionParser.ShowAltInfos changes. Both paths use ExtractLinkIdFromText to collect
 * label-to-localization-key pairs, resolve each key through LocUtility, and hand the joined text
 * to the shared TextLinkTooltip singleton at the screen position of _tooltipOrigin.
 */
using System.Collections.Generic;
using Mitevel.Patterns;
using Generals;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TextLinkDetailsHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    [SerializeField] private TextMeshProUGUI[] _textMeshProComponent;
    [SerializeField] private RectTransform _tooltipOrigin;

    /// <summary>
    /// Built once in Awake from the two public axis values, so changing those fields later does not
    /// change an existing instance's alignment.
    /// </summary>
    private UIUtility.AlignementAxisGroup _alignement;
    public UIUtility.AlignementAxis.Horizontal horizontalAlignement;
    public UIUtility.AlignementAxis.Vertical verticalAlignement;
    public bool hoverBehavior = false;
    public Vector2 displayOffset = Vector2.zero;

    /// <summary>
    /// Holds the last ShowAltInfos value that Update acted on. Update reacts only when the flag
    /// differs from it, so the tooltip is built once per change rather than every frame.
    /// </summary>
    private bool isTooltipUp = false;

    private void Awake()
    {
        _alignement = new UIUtility.AlignementAxisGroup(horizontalAlignement, verticalAlignement);
    }

    private void Update()
    {
        if(hoverBehavior)
            return;
        if(DescriptionParser.ShowAltInfos != isTooltipUp)
        {
            isTooltipUp = DescriptionParser.ShowAltInfos;
            if(isTooltipUp)
            {
                Dictionary<string, string> locKeys = new Dictionary<string, string>();
                foreach(TextMeshProUGUI tmp in _textMeshProComponent)
                {
                    string text = tmp.text;
                    ExtractLinkIdFromText(text, locKeys);
                }

                // None of the texts contains a link, so the tooltip is hidden instead of being
                // displayed empty.
                if(locKeys.Count == 0)
                {
                    Singleton<TextLinkTooltip>.Instance.Hide();
                    return;
                }
                string totalText = "";
                foreach(string id in locKeys.Keys)
                {
                    string fromLocKey = Singleton<LocUtility>.Instance.GetLocStringText(locKeys[id]);
                    // An entry is skipped when its description already appears in the text, so two
                    // labels that resolve to the same description show it only once, under the
                    // first label.
                    if(!totalText.Contains(fromLocKey))
                    {
                        totalText += $"<u>{id}</u><br>{fromLocKey}<br><br>";
                    }
                }
                // Strips the trailing <br><br> (8 characters) that follows the last appended
                // entry.
                totalText = totalText.Remove(totalText.Length - 8);
                // Converts the origin's world position to screen space through the main camera,
                // and Display uses that point as its anchor.
                Vector2 screenPos = Camera.main.WorldToScreenPoint(_tooltipOrigin.position);
                Singleton<TextLinkTooltip>.Instance.Display(screenPos, totalText, _alignement, displayOffset, true);
            }
            else
            {
                Singleton<TextLinkTooltip>.Instance.Hide();
            }
        }
    }

    /// <summary>
    /// Walks every &lt;link="key"&gt;label&lt;/link&gt; in text and adds label → key to locKeys. It
    /// then recurses into the localized text of each newly seen label, so nested links are gathered
    /// too. Trace for the text see &lt;link="K"&gt;Burn&lt;/link&gt;: skipping the 7 characters of
    /// &lt;link=" leaves K"&gt;Burn&lt;/link&gt;. The part after &gt; up to &lt;/link&gt; gives the
    /// label Burn, and the part before the quote gives the key K.
    /// </summary>
    private void ExtractLinkIdFromText(string text, Dictionary<string, string> locKeys)
    {
        while(text.Contains("<link="))
        {
            string temp = text.Substring(text.IndexOf("<link=") + 7);
            string locDescKey = temp.Substring(temp.IndexOf(">") + 1);
            locDescKey = locDescKey.Substring(0, locDescKey.IndexOf("</link>"));
            temp = temp.Substring(0, temp.IndexOf("\""));
            // A label that is already present is neither re-added nor re-expanded, which also ends
            // the recursion when descriptions link back to one another.
            if(!locKeys.ContainsKey(locDescKey))
            {
                locKeys.Add(locDescKey, temp);
                string innerText = Singleton<LocUtility>.Instance.GetLocStringText(temp);

                ExtractLinkIdFromText(innerText, locKeys);
            }
            // Jumps past <link="key">, which is 7 characters, then the key, then 2 for ">. For key
            // K that is 10 characters from the tag start, which leaves Burn</link>, a string with
            // no further link tag.
            text = text.Substring(text.IndexOf($"<link=\"{temp}\">") + 9 + temp.Length);
        }
    }

    private void OnDisable()
    {
        if(Singleton<TextLinkTooltip>.Instance.IsUp)
            Singleton<TextLinkTooltip>.Instance?.Hide();
        // Reset so that, after re-enabling, Update shows the tooltip again if ShowAltInfos is
        // still set.
        isTooltipUp = false;
        StopAllCoroutines();
    }

    #region Pointer Events

    /// <summary>
    /// Builds the tooltip the same way Update does, whatever the value of hoverBehavior.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        Dictionary<string, string> locKeys = new Dictionary<string, string>();
        foreach(TextMeshProUGUI tmp in _textMeshProComponent)
        {
            string text = tmp.text;
            ExtractLinkIdFromText(text, locKeys);
        }

        if(locKeys.Count == 0)
        {
            Singleton<TextLinkTooltip>.Instance.Hide();
            return;
        }
        string totalText = "";
        foreach(string id in locKeys.Keys)
        {
            string fromLocKey = Singleton<LocUtility>.Instance.GetLocStringText(locKeys[id]);
            if(!totalText.Contains(fromLocKey))
            {
                totalText += $"<u>{id}</u><br>{fromLocKey}<br><br>";
            }
        }
        totalText = totalText.Remove(totalText.Length - 8);
        Vector2 screenPos = Camera.main.WorldToScreenPoint(_tooltipOrigin.position);
        Singleton<TextLinkTooltip>.Instance.Display(screenPos, totalText, _alignement, displayOffset, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Singleton<TextLinkTooltip>.Instance.Hide();
    }

    public void OnPointerDown(PointerEventData eventData) { }

    public void OnPointerUp(PointerEventData eventData) { }

    #endregion
}
