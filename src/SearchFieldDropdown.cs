/*
 * Filters a TMP dropdown by the text in a TMP input field. UpdateData stores the full option list
 * and shows it, and OnFilterTextChanged replaces the shown options with the entries that contain
 * the typed text. UpdateData must run, directly or from Start, before any filtering, since the
 * filter reads _unfilteredOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Mitevel.Collections;

public class SearchFieldDropdown : MonoBehaviour
{
    [SerializeField] private TMP_InputField _inputField;
    [SerializeField] private TMP_Dropdown _dropdown;
    [SerializeField] private bool _initializeDataOnStart;

    private List<string> _unfilteredOptions;

    private void Start()
    {
        if (_initializeDataOnStart)
        {
            List<string> initialOptions = new List<string>();
            foreach(var option in _dropdown.options)
            {
                initialOptions.Add(option.text);
            }
            UpdateData(initialOptions);
        }
    }

    public void UpdateData(List<string> options)
    {
        if(options == null)
        {
            return;
        }
        UpdateOptions(options);
        // The list is kept by reference, so later changes by the caller show up in the next
        // filter.
        _unfilteredOptions = options;

        if (options.Count > 0)
        {
            _dropdown.SetValueWithoutNotify(0);
        }
    }

    public void OnFilterTextChanged()
    {
        // Empty text, a single space or "all" restore every option.
        if(string.IsNullOrEmpty(_inputField.text) || _inputField.text == " " || _inputField.text == "all")
        {
            UpdateOptions(_unfilteredOptions);
            return;
        }

        var filteredOptions = _unfilteredOptions.Where(x => x.Contains(_inputField.text, StringComparison.OrdinalIgnoreCase)).ToList();
        UpdateOptions(filteredOptions);
        if (filteredOptions.Count > 0)
        {
            // onValueChanged is invoked directly so listeners also hear of the first match when
            // the index was already 0; UpdateData uses SetValueWithoutNotify and raises nothing.
            _dropdown.value = 0;
            _dropdown.onValueChanged.Invoke(0);
        }
        
    }

    public string GetSelectedStringValue()
    {
        // A filter that matched no option leaves none selected.
        return _dropdown.options.Count > 0 ? _dropdown.options[_dropdown.value].text : null;
    }

    private void UpdateOptions(List<string> options)
    {
        _dropdown.ClearOptions();
        _dropdown.AddOptions(options);
    }
}
