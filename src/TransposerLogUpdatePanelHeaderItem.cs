/*
 * Header row of the update panel: it sets the text and uses the same sprite for both the portrait
 * and its shadow.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TransposerLogUpdatePanelHeaderItem : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _tm;
    [SerializeField] private Image _portraitImg;
    [SerializeField] private Image _portraitShadowImg;


    public void Display(string text, Sprite sprite)
    {
        _tm.text = text;
        _portraitImg.sprite = sprite;
        _portraitShadowImg.sprite = sprite;
    }

}
