/*
 * Shows a popup listing the input hints currently requested, one localized line per hint, in the
 * order they were added. AddInput and RemoveInput change the list and then rebuild the text from
 * scratch. The popup is shown whenever that text is non-empty and hidden otherwise. The list is
 * created lazily by the first add or remove call.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class TooltipInputPopup : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI _tm;
    [SerializeField] RectTransform _rt;

    List<Input> _displayedInputs;

    private bool _initialized;

    private void LazyInitialize()
    {
        _displayedInputs = new List<Input>();
        _initialized = true;
    }

    public void Toggle(bool isOn)
        => _rt.gameObject.SetActive(isOn);

    public void AddInput(Input input)
    {
        if (!_initialized)
            LazyInitialize();

        // Repeated hints are ignored, so each appears at most once.
        if (_displayedInputs.Contains(input))
            return;

        _displayedInputs.Add(input);

        UpdateText();
    }

    public void RemoveInput(Input input)
    {
        if (!_initialized)
            LazyInitialize();

        // Removing a hint that is not in the list does nothing, leaving the text and visibility
        // unchanged.
        if (!_displayedInputs.Contains(input))
            return;

        _displayedInputs.Remove(input);

        UpdateText();
    }

    public void RemoveAllInputs()
    {
        if (!_initialized)
            LazyInitialize();

        // The displayed text, not the list, decides whether there is anything to clear; with empty
        // text the list is left as it is.
        if (string.IsNullOrEmpty(_tm.text))
            return;

        _displayedInputs.Clear();

        UpdateText();   
    }

    private void UpdateText()
    {
        // The text is rebuilt on each change. With Equip then Sell added, it becomes the equip
        // line, "<br>", then the sell line; the separator goes only between entries.
        _tm.text = "";

        foreach (Input displayedInput in _displayedInputs)
        {
            if (!string.IsNullOrEmpty(_tm.text))
                _tm.text += "<br>";

            // Each hint maps to its own localization key, resolved through the input-aware lookup.
            switch (displayedInput)
            {
                case Input.Equip:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_equip");
                    break;
                case Input.Slot:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_slot");
                    break;
                case Input.Sell:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_sell");
                    break;
                case Input.ReforgeSkill:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_reforgeSkill");
                    break;
                case Input.EditSkill:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_editSkill");
                    break;
                case Input.DismantleSkill:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_dismantleSkill");
                    break;
                case Input.ShowCollection:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_showCollection");
                    break;
                case Input.ClickReforgeSkill:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_clickReforgeSkill");
                    break;
                case Input.Glossary:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_glossary");
                    break;
                case Input.AltInfo:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_altInfo");
                    break;
                case Input.CtrlInfo:
                    _tm.text += LocUtility.Instance.GetLocStringTextWithInput("tooltipInput_ctrlInfo");
                    break;
            }
        }

        // Hides the popup once the last hint is removed.
        Toggle(!string.IsNullOrEmpty(_tm.text));
    }


    public enum Input
    {
        Equip,
        Slot,
        Sell,
        ReforgeSkill,
        EditSkill,
        DismantleSkill,
        ShowCollection,
        ClickReforgeSkill,
        Glossary,
        AltInfo,
        CtrlInfo,
    }
}
